/*
 * Drives BaseSqlServerDapperUpdater subclasses through ShopUpgrader against fresh databases.
 * Results are checked in the data, in the version properties and in the captured log. Versions()
 * assigns versions 1, 2 and 3 to the updater types in argument order. An Upgrade() call applies
 * only the versions above the database's current one, so tests call it again with longer lists to
 * move one version at a time. Each updater queues its commands, which run together in one
 * transaction followed by the version stamp and compaction; additional commands run after the
 * commit. ShopV1 to ShopV3 build on each other, and Broken fails on its last statement so the
 * whole update is rolled back.
 */
using System.Globalization;

using Dapper;

using GallaTor.Data.Common;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.SqlServer.Tests;

/// <summary>Version 1: tables, key, indexes, description, modules, a row and a command after the commit.</summary>
public sealed class ShopV1(DBId dbUid, IServiceProvider serviceProvider) : BaseSqlServerDapperUpdater(dbUid, serviceProvider)
{
	/// <summary>
	/// The table must exist before its key, indexes, description and row are added. GetItems,
	/// ItemNames and Twice are later logged as recompiled. Bracketed gets a warning instead, and
	/// the schema-bound BoundNames appears in neither log.
	/// </summary>
	protected override void EnqueueCommands()
	{
		EnqueueWithInfo("CREATE TABLE dbo.Items (Id int NOT NULL, Name nvarchar(50) NULL, Price decimal(10,2) NULL, Added datetime NULL);");
		EnqueueCreatePrimaryKey("dbo", "Items", "PK_Items", "Id");
		EnqueueCreateIndex("dbo", "Items", "IX_Items_Name", "Name");
		EnqueueCreateIndex("dbo", "Items", "IX_Items_Price", "Price");
		EnqueueAddTableDescription("dbo", "Items", "Articles de l'épicerie");
		// SqlFormat turns each value into a T-SQL literal: the string is quoted with its
		// apostrophe doubled and the decimal uses a dot. The DateTime is written so that reading
		// Added back gives the same value.
		Enqueue($"INSERT INTO dbo.Items (Id, Name, Price, Added) VALUES (1, {SqlFormat("l'eau")}, {SqlFormat(2.5m)}, {SqlFormat(new DateTime(2026, 1, 5, 8, 30, 0))});");
		Enqueue("CREATE PROCEDURE dbo.GetItems AS SELECT Id, Name FROM dbo.Items;");
		Enqueue("CREATE VIEW dbo.ItemNames AS SELECT Name FROM dbo.Items;");
		Enqueue("CREATE FUNCTION dbo.Twice(@x int) RETURNS int AS BEGIN RETURN @x * 2 END;");
		Enqueue("CREATE PROCEDURE [dbo].[Bracketed] AS SELECT 1;");
		Enqueue("CREATE VIEW dbo.BoundNames WITH SCHEMABINDING AS SELECT Name FROM dbo.Items;");
		// Kept outside the queued transaction and run after the commit. The first test reads row
		// 99 back.
		EnqueueAdditionnalCommand("INSERT INTO dbo.Items (Id, Name) VALUES (99, N'après commit');");
	}

	/// <summary>
	/// A public wrapper so that the literal test can call the protected SqlFormat.
	/// </summary>
	public string Format(object? data) => SqlFormat(data);
}

/// <summary>Version 2: a NOT NULL column with its fill value, a bulk copy entry, the indexes disabled.</summary>
public sealed class ShopV2(DBId dbUid, IServiceProvider serviceProvider) : BaseSqlServerDapperUpdater(dbUid, serviceProvider, DatabaseShrinkMode.ShirnkFileRecoveryMode)
{
	/// <summary>
	/// Runs on a database already at version 1. Its ShirnkFileRecoveryMode is what logs the
	/// log-file compaction at step 2 of 3.
	/// </summary>
	protected override void EnqueueCommands()
	{
		// After this, row 1 reads 'FR' and an insert that omits Country is refused, so the
		// arguments give a non-nullable column with 'FR' for the existing rows.
		EnqueueCreateColumn("dbo", "Items", "Country", "nvarchar(2)", true, false, "FR");
		Enqueue("CREATE TABLE dbo.Archive (Code int NOT NULL, Label nvarchar(50) NULL);");
		// Copies from this same database inside the update. The count query gives the total, and
		// the mappings send Id to Code and Name to Label, so rows 1 and 99 both arrive in Archive.
		EnqueueBulkCopy(new SqlServerQueryBulkCopyParams
		{
			SourceDBId = DbUid,
			SourceSqlCountCommand = "SELECT COUNT(*) FROM dbo.Items",
			SourceSqlReaderCommand = "SELECT Id, Name FROM dbo.Items",
			DestinationTableName = "dbo.Archive",
			Mappings = [new SqlBulkCopyColumnMapping("Id", "Code"), new SqlBulkCopyColumnMapping("Name", "Label")],
		});
		// Disables the two non-clustered indexes made by V1. sys.indexes then shows 2 disabled.
		EnqueueTableDisableAllNonClusteredIndex("dbo", "Items");
	}
}

/// <summary>Version 3: the disabled indexes rebuilt, the existing Country column asked for again.</summary>
public sealed class ShopV3(DBId dbUid, IServiceProvider serviceProvider) : BaseSqlServerDapperUpdater(dbUid, serviceProvider, DatabaseShrinkMode.None)
{
	protected override void EnqueueCommands()
	{
		// Rebuilds the indexes that V2 disabled, so the count of disabled non-clustered indexes
		// drops back to 0.
		EnqueueTableRebuildAllNonClusteredIndex("dbo", "Items");
		// The same request as in V2, made against a column that now exists. The first test checks
		// that its values survive.
		EnqueueCreateColumn("dbo", "Items", "Country", "nvarchar(2)", true, false, "FR");
	}
}

/// <summary>A version whose last command fails, after a table and a bulk copy.</summary>
public sealed class Broken(DBId dbUid, IServiceProvider serviceProvider) : BaseSqlServerDapperUpdater(dbUid, serviceProvider, DatabaseShrinkMode.None)
{
	protected override void EnqueueCommands()
	{
		// The table and the bulk copy succeed inside the transaction, then the insert into a
		// missing table throws. The version therefore stays 1 and dbo.Copy is gone after the
		// rollback.
		Enqueue("CREATE TABLE dbo.Copy (Id int NOT NULL, Name nvarchar(50) NULL);");
		EnqueueBulkCopy(new SqlServerQueryBulkCopyParams
		{
			SourceDBId = DbUid,
			SourceSqlCountCommand = "SELECT COUNT(*) FROM dbo.Items",
			SourceSqlReaderCommand = "SELECT Id, Name FROM dbo.Items",
			DestinationTableName = "dbo.Copy",
		});
		Enqueue("INSERT INTO dbo.NoSuchTable (Id) VALUES (1);");
	}
}

/// <summary>
/// Concrete upgrader over AppWorker. The versions dictionary decides which updater type runs for
/// each version.
/// </summary>
public sealed class ShopUpgrader(DBId dbUid, IServiceProvider serviceProvider, VersionDbDictionary versions)
	: BaseSqlServerDapperUpgrader<AppWorker, BaseSqlServerDapperUpdater>(dbUid, serviceProvider, 30, versions);

/// <summary>Updaters and an upgrader of the application against the stand-in.</summary>
public class UpdateTests(StandIn server) : IClassFixture<StandIn>
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own TestApp and log, while
	/// the class fixture shares one server.
	/// </summary>
	private readonly TestApp _app = new(server);

	private static VersionDbDictionary Versions(params Type[] updaters)
	{
		VersionDbDictionary versions = [];
		// Versions start at 1: Versions(typeof(ShopV1), typeof(ShopV2)) gives {1: ShopV1, 2:
		// ShopV2}.
		for (int i = 0; i < updaters.Length; i++)
		{
			versions[new VersionDb(i + 1)] = updaters[i];
		}

		return versions;
	}

	/// <summary>
	/// Counts the log lines that announce a version update, one per version applied. Tests compare
	/// the count with a value taken before.
	/// </summary>
	private int Updates() => _app.Logs.Count("Mise à jour de la base");

	[Fact]
	public void QueuedCommandsRunInOneTransactionThenTheVersionAndCompaction()
	{
		(DBId id, AppWorker worker) = _app.Database();

		// The database starts with no version, so ShopV1 runs.
		Assert.True(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1))).Upgrade());

		Assert.Equal(new VersionDb(1), worker.DatabaseVersion);
		Assert.NotEqual(default, worker.DatabaseUpdateDate);
		dynamic row = worker.Query("SELECT Name, Price, Added FROM dbo.Items WHERE Id = 1;").Single();
		Assert.Equal(("l'eau", 2.5m, new DateTime(2026, 1, 5, 8, 30, 0)), ((string)row.Name, (decimal)row.Price, (DateTime)row.Added));
		Assert.Equal("après commit", worker.ExecuteScalar<string>("SELECT Name FROM dbo.Items WHERE Id = 99;"));
		// A '[4/4]' step is logged after ShopV1, which is built with the constructor that takes no
		// shrink mode.
		Assert.True(_app.Logs.Has(LogLevel.Information, "[4/4]"));

		// Only version 2 runs, because version 1 is already applied.
		Assert.True(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1), typeof(ShopV2))).Upgrade());

		Assert.Equal(new VersionDb(2), worker.DatabaseVersion);
		Assert.Equal("FR", worker.ExecuteScalar<string>("SELECT Country FROM dbo.Items WHERE Id = 1;"));
		// Country is NOT NULL now, so the server rejects a row without it.
		Assert.ThrowsAny<SqlException>(() => worker.Execute(new CommandDefinition("INSERT INTO dbo.Items (Id) VALUES (5);")));
		Assert.True(_app.Logs.Has(LogLevel.Information, "[2/3] : exécution du compatactage du fichier de log"));

		// The column asked for again keeps its values; only nulls would get the fill value.
		worker.Execute(new CommandDefinition("UPDATE dbo.Items SET Country = 'BE' WHERE Id = 1;"));
		// Only ShopV3 runs: it rebuilds the indexes and repeats the Country request.
		Assert.True(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1), typeof(ShopV2), typeof(ShopV3))).Upgrade());
		Assert.Equal("BE", worker.ExecuteScalar<string>("SELECT Country FROM dbo.Items WHERE Id = 1;"));
	}

	[Fact]
	public void FailingCommandRollsTheWholeUpdateBack()
	{
		(DBId id, AppWorker worker) = _app.Database();
		Assert.True(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1))).Upgrade());

		// The failure is reported as false rather than thrown.
		Assert.False(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1), typeof(Broken))).Upgrade());

		Assert.Equal(new VersionDb(1), worker.DatabaseVersion);
		// dbo.Copy was created inside the failed transaction, so the rollback leaves no columns
		// for it.
		Assert.Equal(0, worker.ExecuteScalar<int>("SELECT COUNT(*) FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_NAME = 'Copy';"));
		Assert.True(_app.Logs.Has(LogLevel.Error, "a échoué et a été annulée"));
	}

	[Fact]
	public void SqlFormatWritesTSqlLiterals()
	{
		// Only the formatting method is used, so no database named 'none' is needed.
		ShopV1 updater = new(new DBId("none"), _app.Services);
		CultureInfo culture = CultureInfo.CurrentCulture;
		try
		{
			// fr-FR uses a decimal comma, yet the literal must use a dot, so decimal formatting
			// doesn't follow the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
			Assert.Equal("12.5", updater.Format(12.5m));
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}

		Assert.Equal("'l''eau'", updater.Format("l'eau"));
		Assert.Equal(("1", "0"), (updater.Format(true), updater.Format(false)));
		Assert.Equal(("NULL", "NULL"), (updater.Format(null), updater.Format(DBNull.Value)));
		// double is refused with InvalidOperationException, while decimal is accepted.
		Assert.Throws<InvalidOperationException>(() => updater.Format(1.5d));
	}

	[Fact]
	public void BulkCopyEntryRunsInsideTheUpdate()
	{
		(DBId id, AppWorker worker) = _app.Database();

		Assert.True(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1), typeof(ShopV2))).Upgrade());

		// Archive holds rows 1 and 99 from Items, with Name landing in Label through the mappings.
		Assert.Equal("l'eau", worker.ExecuteScalar<string>("SELECT Label FROM dbo.Archive WHERE Code = 1;"));
		Assert.Equal(2, worker.ExecuteScalar<int>("SELECT COUNT(*) FROM dbo.Archive;"));
		Assert.True(_app.Logs.Has(LogLevel.Information, "BulkCopy() vers dbo.Archive"));
	}

	[Fact]
	public void NonClusteredIndexesAreDisabledThenRebuilt()
	{
		(DBId id, AppWorker worker) = _app.Database();
		// Counts disabled non-clustered indexes across the whole database, where only the Items
		// indexes can match.
		const string disabled = "SELECT COUNT(*) FROM sys.indexes WHERE type_desc = 'NONCLUSTERED' AND is_disabled = 1;";

		Assert.True(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1), typeof(ShopV2))).Upgrade());
		Assert.Equal(2, worker.ExecuteScalar<int>(disabled));
		Assert.True(_app.Logs.Has(LogLevel.Information, "Début de désactivation des index (non cluster) de la table dbo.Items"));
		Assert.True(_app.Logs.Has(LogLevel.Information, "Fin de désactivation des index (non cluster) de la table dbo.Items"));

		// The database is at version 2, so only ShopV3 runs, and it rebuilds what V2 disabled.
		Assert.True(new ShopUpgrader(id, _app.Services, Versions(typeof(ShopV1), typeof(ShopV2), typeof(ShopV3))).Upgrade());
		Assert.Equal(0, worker.ExecuteScalar<int>(disabled));
		Assert.True(_app.Logs.Has(LogLevel.Information, "Fin de reconstruction des index (non cluster) de la table dbo.Items"));
	}

	[Fact]
	public void OnlyMissingVersionsRunInOrderThenModulesAreRecompiled()
	{
		(DBId id, AppWorker worker) = _app.Database();
		VersionDbDictionary versions = Versions(typeof(ShopV1), typeof(ShopV2));
		int before = Updates();

		Assert.True(new ShopUpgrader(id, _app.Services, versions).Upgrade());

		// A new database goes through both versions in one call, which logs two update lines.
		Assert.Equal(before + 2, Updates());
		List<string> order = _app.Logs.Entries.Select(e => e.Message).Where(m => m.StartsWith("Mise à jour de la base " + worker.DatabaseName, StringComparison.Ordinal)).ToList();
		// Each message is cut to the part from 'vers' onward, so the check compares the version
		// order whatever the database name.
		Assert.Equal(["vers la version 1.", "vers la version 2."], order.Select(m => m[m.IndexOf("vers", StringComparison.Ordinal)..]));
		Assert.True(_app.Logs.Has(LogLevel.Debug, "Le module dbo.GetItems (StoredProcedure) a été recompilé."));
		Assert.True(_app.Logs.Has(LogLevel.Debug, "Le module dbo.ItemNames (View) a été recompilé."));
		Assert.True(_app.Logs.Has(LogLevel.Debug, "Le module dbo.Twice (Function) a été recompilé."));
		// The bracketed name gives a warning instead of a recompile message.
		Assert.True(_app.Logs.Has(LogLevel.Warning, "La définition du module 'dbo.Bracketed' comporte des incohérences"));
		// The schema-bound view is neither recompiled nor warned about.
		Assert.Equal(0, _app.Logs.Count("module dbo.BoundNames") + _app.Logs.Count("'dbo.BoundNames'"));
		Assert.Equal(0, _app.Logs.Count("La recompilation du module"));

		// The same list again: the database is already at version 2, so nothing runs and the count
		// stays the same.
		Assert.True(new ShopUpgrader(id, _app.Services, versions).Upgrade());
		Assert.Equal(before + 2, Updates());

		// A database the application doesn't know can't be upgraded.
		Assert.False(new ShopUpgrader(new DBId("unknown"), _app.Services, versions).Upgrade());
	}
}
