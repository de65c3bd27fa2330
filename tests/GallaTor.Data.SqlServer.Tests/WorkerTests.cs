/*
 * Exercises the SqlServerDapperWorker behaviour through AppWorker against StandIn servers. The
 * areas covered are parameterised and async queries, creating the database on first use, retried
 * opens and pool clearing, date text that follows the server's date order, version properties,
 * bulk copies and compaction. Each test builds its own TestApp, and mostly a fresh database from
 * Database(), which the worker creates with its collation the first time it connects. Retries,
 * progress and compaction steps are checked in the captured log, where they are reported, as well
 * as in the data.
 */
using System.Data;
using System.Globalization;

using Dapper;

using GallaTor.Data.Common;
using GallaTor.Monitoring;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.SqlServer.Tests;

/// <summary>A worker of the application against the stand-in.</summary>
public class WorkerTests(StandIn server) : IClassFixture<StandIn>
{
	private readonly TestApp _app = new(server);

	/// <summary>
	/// An int primary key with nullable Name, Price and Added, so inserts may leave any of those
	/// out.
	/// </summary>
	private static void CreateItems(AppWorker worker) =>
		worker.Execute(new CommandDefinition("CREATE TABLE dbo.Items (Id int NOT NULL PRIMARY KEY, Name nvarchar(50) NULL, Price decimal(10,2) NULL, Added datetime NULL);"));

	[Fact]
	public void RowsWrittenWithParametersAreReadBack()
	{
		(_, AppWorker worker) = _app.Database();
		CreateItems(worker);

		worker.Execute(new CommandDefinition("INSERT INTO dbo.Items (Id, Name, Price) VALUES (@Id, @Name, @Price);", new { Id = 1, Name = "Pomme", Price = 1.25m }));
		// The casts are required because an anonymous type member can't be a bare null. Both
		// values read back as null.
		worker.Execute(new CommandDefinition("INSERT INTO dbo.Items (Id, Name, Price) VALUES (@Id, @Name, @Price);", new { Id = 2, Name = (string?)null, Price = (decimal?)null }));

		List<dynamic> rows = worker.Query("SELECT Id, Name, Price FROM dbo.Items WHERE Id >= @min ORDER BY Id;", new { min = 1 }).ToList();
		Assert.Equal(2, rows.Count);
		Assert.Equal(("Pomme", 1.25m), ((string)rows[0].Name, (decimal)rows[0].Price));
		Assert.Null(rows[1].Name);
		Assert.Null(rows[1].Price);
		Assert.Equal(2, worker.ExecuteScalar<int>("SELECT COUNT(*) FROM dbo.Items;"));

		using IDataReader reader = worker.ExecuteReader("SELECT Name FROM dbo.Items WHERE Id = 1;")!;
		Assert.True(reader.Read());
		Assert.Equal("Pomme", reader.GetString(0));
	}

	[Fact]
	public async Task AsyncQueryAndDynamicParametersRefused()
	{
		(_, AppWorker worker) = _app.Database();
		CreateItems(worker);
		await worker.ExecuteAsync(new CommandDefinition("INSERT INTO dbo.Items (Id, Name) VALUES (@Id, @Name);", new { Id = 3, Name = "Poire" }));

		Assert.Equal("Poire", (string)(await worker.QueryAsync("SELECT Name FROM dbo.Items;")).Single().Name);

		// The connection comes from the worker and goes back through FreeDbConnection. The finally
		// block makes sure it is returned even when an assertion fails.
		IDbConnection cnx = await worker.GetDbConnectionAsync();
		try
		{
			// DynamicParameters is refused with NotSupportedException, while the properties of an
			// anonymous object become command parameters.
			Assert.Throws<NotSupportedException>(() => worker.Command(cnx, new CommandDefinition("SELECT 1;", new DynamicParameters())));
			using var cmd = worker.Command(cnx, new CommandDefinition("SELECT Name FROM dbo.Items WHERE Id = @Id;", new { Id = 3 }));
			Assert.Equal("Poire", cmd.ExecuteScalar());
		}
		finally
		{
			worker.FreeDbConnection(cnx);
		}
	}

	[Fact]
	public void MissingDatabaseIsCreatedOnMasterWithTheCollation()
	{
		(_, AppWorker worker) = _app.Database();

		// The first command on a new database makes the worker create it on master, with the
		// collation AppWorker passes, before running.
		Assert.Equal(1, worker.ExecuteScalar<int>("SELECT 1;"));

		using SqlConnection master = new(new SqlServerConnectionString(server.Settings("master")).GetConnectionString());
		// Reads the collation from master through a separate connection rather than through the
		// worker.
		Assert.Equal("French_CI_AS", master.ExecuteScalar<string>("SELECT collation_name FROM sys.databases WHERE name = @name;", new { name = worker.DatabaseName }));
		Assert.True(_app.Logs.Has(LogLevel.Information, "a été créée"));

		// A second worker finds it and uses it as is.
		AppWorker again = new(new SqlServerConnectionString(server.Settings(worker.DatabaseName)), _app.Services);
		// A second worker on the same name finds the database, so there is still one creation
		// message, plus a Trace line saying it was found.
		Assert.Equal(1, again.ExecuteScalar<int>("SELECT 1;"));
		Assert.Equal(1, _app.Logs.Count("a été créée"));
		Assert.True(_app.Logs.Has(LogLevel.Trace, "a été trouvée"));

		// A name that is also part of another setting, as "Pool" is of "Pooling".
		(_, AppWorker pool) = _app.Database(tune: s => s.Database = "Pool");
		Assert.Equal(1, pool.ExecuteScalar<int>("SELECT 1;"));
	}

	[Fact]
	public async Task ServerErrorDuringTheCheckGivesFalse()
	{
		SqlServerDBSettings settings = server.Settings("bad_" + Guid.NewGuid().ToString("N")[..8]);
		// CREATE DATABASE fails on the unknown collation. Both check forms log that error, with
		// the collation name in its text, and return false.
		BadCollationWorker worker = new(new SqlServerConnectionString(settings), _app.Services);

		Assert.False(await worker.CheckAsync());
		Assert.False(worker.Check());
		Assert.True(_app.Logs.Has(LogLevel.Error, "No Such Collation"));
	}

	[Fact]
	public void FailedOpensClearThePoolAndLogEachAttempt()
	{
		(_, AppWorker worker) = _app.Database(tune: s => { s.Port = FreePort(); s.ConnectTimeout = 2; });

		// After the last attempt, the SqlException reaches the caller.
		Assert.ThrowsAny<SqlException>(() => worker.GetDbConnection());

		// Each failed attempt logs a warning numbered out of 3.
		Assert.True(_app.Logs.Has(LogLevel.Warning, "(tentative 1 sur 3)"));
		Assert.True(_app.Logs.Has(LogLevel.Warning, "(tentative 3 sur 3)"));
	}

	[Fact]
	public async Task PooledConnectionOfAServerThatWentAwayIsNotHandedOutAgain()
	{
		using StandIn own = new();
		TestApp app = new(own);
		(_, AppWorker worker) = app.Database();
		Assert.Equal(1, worker.ExecuteScalar<int>("SELECT 1;"));

		// Stops the server while the worker's pool still holds an open connection. The using
		// disposes it again at the end, and deleting the folder a second time raises an
		// IOException that Dispose ignores.
		own.Dispose();

		// The broken connection may fail one command; after that, only new opens are tried.
		await Assert.ThrowsAnyAsync<Exception>(() => worker.QueryAsync("SELECT 1;"));
		// The second call must go through fresh opens, ending with the third-attempt warning,
		// which shows the dead connection was not reused.
		await Assert.ThrowsAnyAsync<SqlException>(() => worker.QueryAsync("SELECT 1;"));
		Assert.True(app.Logs.Has(LogLevel.Warning, "(tentative 3 sur 3)"));
	}

	[Fact]
	public void ServerOptionsAndSqlDatesFollowTheServer()
	{
		// The same checks run against a month-first server and a day-first server, the day-first
		// one using Français.
		foreach (string order in new[] { "mdy", "dmy" })
		{
			using StandIn own = StandIn.With(order, order == "dmy" ? "Français" : "us_english");
			(_, AppWorker worker) = new TestApp(own).Database();

			Assert.Equal(order, worker.ServerDefaultDateFormat);
			Assert.Equal(order == "dmy" ? "Français" : "us_english", worker.ServerDefaultLanguage);
			// In both cases DBDateFormat puts day and month in the server's order, with a 4-digit
			// year and 24-hour time.
			Assert.Equal(order == "dmy" ? "dd-MM-yyyy HH:mm:ss" : "MM-dd-yyyy HH:mm:ss", worker.DBDateFormat);
			Assert.Equal(order == "dmy" ? "31-12-2026 23:59:58" : "12-31-2026 23:59:58", worker.FormatSqlDate(2026, 12, 31, 23, 59, 58));
			// The short overload fills the time with zeros, so 5 January becomes 05-01-2026 under
			// dmy and 01-05-2026 under mdy.
			Assert.Equal(order == "dmy" ? "05-01-2026 00:00:00" : "01-05-2026 00:00:00", worker.FormatSqlDate(2026, 1, 5));

			CreateItems(worker);
			// The text is sent as a plain literal, so the server's own date order has to read it
			// back as 8:30 on 5 January.
			worker.Execute(new CommandDefinition($"INSERT INTO dbo.Items (Id, Added) VALUES (1, '{worker.FormatSqlDate(new DateTime(2026, 1, 5, 8, 30, 0))}');"));
			Assert.Equal(new DateTime(2026, 1, 5, 8, 30, 0), worker.ExecuteScalar<DateTime>("SELECT Added FROM dbo.Items;"));
		}

		using StandIn ymd = StandIn.With("ymd");
		(_, AppWorker refused) = new TestApp(ymd).Database();
		// The server's 'ymd' order is refused: reading DBDateFormat throws
		// InvalidOperationException instead of giving a pattern.
		Assert.Throws<InvalidOperationException>(() => refused.DBDateFormat);
	}

	[Fact]
	public void VersionAndUpdateDateAreReadBack()
	{
		(_, AppWorker worker) = _app.Database();

		// A new database has no version properties, so it reads VersionDb.None and a default date.
		Assert.Equal(VersionDb.None, worker.DatabaseVersion);
		Assert.Equal(default, worker.DatabaseUpdateDate);

		// Sets the extended properties directly, under the names the worker reads. The month-first
		// text 12/14/2026 reads back as 14 December.
		worker.Execute(new CommandDefinition($"EXEC sys.sp_addextendedproperty @name='{worker.DatabaseVersionPropertyName}', @value='7';"));
		worker.Execute(new CommandDefinition($"EXEC sys.sp_addextendedproperty @name='{worker.DatabaseUpdateDatePropertyName}', @value='12/14/2026 10:20:30';"));

		Assert.Equal(new VersionDb(7), worker.DatabaseVersion);
		Assert.Equal(new DateTime(2026, 12, 14, 10, 20, 30), worker.DatabaseUpdateDate);
	}

	[Fact]
	public void UpdateDateWrittenUnderADayFirstCultureIsReadBack()
	{
		(DBId id, AppWorker worker) = _app.Database();
		CultureInfo culture = CultureInfo.CurrentCulture;
		DateTime before = DateTime.Now.AddSeconds(-1);
		try
		{
			// Under fr-FR, a culture-dependent write would put the day first. Reading the stamp
			// back between the two bounds shows that it doesn't depend on the current culture.
			CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
			Assert.True(new ShopUpgrader(id, _app.Services, new VersionDbDictionary { [new VersionDb(1)] = typeof(ShopV1) }).Upgrade());
			Assert.InRange(worker.DatabaseUpdateDate, before, DateTime.Now);
		}
		finally
		{
			CultureInfo.CurrentCulture = culture;
		}
	}

	[Fact]
	public async Task RowsOfASourceQueryLandWithProgress()
	{
		(DBId sourceId, AppWorker source) = _app.Database("src");
		CreateItems(source);
		// Ids 1 to 5 get prices 1.5, 3.0, 4.5, 6.0 and 7.5.
		for (int i = 1; i <= 5; i++)
		{
			source.Execute(new CommandDefinition("INSERT INTO dbo.Items (Id, Name, Price) VALUES (@i, @name, @price);", new { i, name = "n" + i, price = i * 1.5m }));
		}

		(_, AppWorker destination) = _app.Database("dst");
		CreateItems(destination);
		TickProgress progress = new();
		// With NotifyAfter 2 over 5 rows, at least two 'sur 5' progress log lines are expected.
		// The count query supplies that total of 5.
		SqlServerQueryBulkCopyParams copy = new()
		{
			SourceDBId = sourceId,
			SourceSqlCountCommand = "SELECT COUNT(*) FROM dbo.Items",
			SourceSqlReaderCommand = "SELECT Id, Name, Price, Added FROM dbo.Items",
			DestinationTableName = "dbo.Items",
			BatchSize = 2,
			NotifyAfter = 2,
		};

		// The result is the number of rows copied.
		Assert.Equal(5, await destination.BulkCopyAsync(copy, progress));
		Assert.Equal(5, destination.ExecuteScalar<int>("SELECT COUNT(*) FROM dbo.Items;"));
		Assert.Equal(7.5m, destination.ExecuteScalar<decimal>("SELECT Price FROM dbo.Items WHERE Id = 5;"));
		Assert.Equal(5, progress.Ticks);
		Assert.True(_app.Logs.Count("enregistrements copiées sur 5") >= 2);

		// Emptied first because Id is the primary key and the synchronous copy writes the same
		// five rows again.
		destination.Execute(new CommandDefinition("DELETE FROM dbo.Items;"));
		Assert.Equal(5, destination.BulkCopy(copy));

		// A DBId that isn't in the store makes both forms return -1 instead of throwing.
		copy.SourceDBId = new DBId("unknown");
		Assert.Equal(-1, destination.BulkCopy(copy));
		Assert.Equal(-1, await destination.BulkCopyAsync(copy));
	}

	[Fact]
	public async Task DataTableRowsLandWithMappingsAndAFailureGivesMinusOne()
	{
		(_, AppWorker worker) = _app.Database(tune: s => s.MaxPoolSize = 1);
		CreateItems(worker);
		DataTable table = new();
		table.Columns.Add("Libelle", typeof(string));
		table.Columns.Add("Code", typeof(int));
		table.Rows.Add("Kiwi", 10);
		table.Rows.Add("Figue", 11);
		table.Rows.Add("Datte", 12);
		// The mappings place Code in Id and Libelle in Name whatever the column order, and Price
		// and Added stay NULL.
		SqlServerDataTableBulkCopyParams copy = new()
		{
			SourceTable = table,
			DestinationTableName = "dbo.Items",
			NotifyAfter = 1,
			Mappings = [new SqlBulkCopyColumnMapping("Code", "Id"), new SqlBulkCopyColumnMapping("Libelle", "Name")],
		};
		TickProgress progress = new();

		Assert.Equal(3, worker.BulkCopy(copy, progress));
		Assert.Equal("Figue", worker.ExecuteScalar<string>("SELECT Name FROM dbo.Items WHERE Id = 11;"));
		// NotifyAfter 1 over 3 rows gives three progress log lines.
		Assert.Equal(3, _app.Logs.Count("enregistrements copiées sur 3"));

		copy.DestinationTableName = "dbo.Missing";
		// A missing destination table makes both forms return -1.
		Assert.Equal(-1, worker.BulkCopy(copy));
		Assert.Equal(-1, await worker.BulkCopyAsync(copy));

		// Max Pool Size is 1: the failed copies gave their connection back.
		Assert.Equal(3, worker.ExecuteScalar<int>("SELECT COUNT(*) FROM dbo.Items;"));
	}

	[Fact]
	public async Task EachShrinkModeRunsItsStepsAndLogsTheFiles()
	{
		(_, AppWorker worker) = _app.Database();
		CreateItems(worker);

		// The log file's logical name is the database name plus '_log'.
		Assert.Equal(worker.DatabaseName + "_log", worker.LogFileName());
		Assert.Equal(worker.LogFileName(), await worker.LogFileNameAsync());

		(DatabaseShrinkMode Mode, string LastStep)[] modes =
		[
			(DatabaseShrinkMode.ShirnkDbShrinkFileRecoveryMode, "[4/4]"),
			(DatabaseShrinkMode.ShirnkDbRecoveryMode, "[3/3] : changement"),
			(DatabaseShrinkMode.ShirnkFileRecoveryMode, "[2/3] : exécution du compatactage du fichier de log"),
			(DatabaseShrinkMode.None, "Etat des fichiers"),
		];
		// Each mode is recognised by the text of the last step it logs. None only logs the state
		// of the files.
		foreach ((DatabaseShrinkMode mode, string lastStep) in modes)
		{
			int before = _app.Logs.Count(lastStep);
			int files = _app.Logs.Count("Etat des fichiers");
			Assert.True(worker.CompactDatabase(mode, 60));
			Assert.True(await worker.CompactDatabaseAsync(mode, 60));
			Assert.True(_app.Logs.Count(lastStep) > before);
			// The synchronous and asynchronous calls together add four file-state lines.
			Assert.Equal(files + 4, _app.Logs.Count("Etat des fichiers"));
		}

		Assert.True(_app.Logs.Has(LogLevel.Information, "_log ("));
		// A mode value outside the enumeration throws InvalidOperationException from both forms.
		Assert.Throws<InvalidOperationException>(() => worker.CompactDatabase((DatabaseShrinkMode)42, 60));
		await Assert.ThrowsAsync<InvalidOperationException>(() => worker.CompactDatabaseAsync((DatabaseShrinkMode)42, 60));
	}

	private static int FreePort()
	{
		using System.Net.Sockets.TcpListener listener = new(System.Net.IPAddress.Loopback, 0);
		listener.Start();
		return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
	}

	/// <summary>A worker whose collation the server refuses.</summary>
	private sealed class BadCollationWorker(SqlServerConnectionString cnx, IServiceProvider services)
		: SqlServerDapperWorker(cnx, services, 30, "dbo", "No Such Collation")
	{
		/// <summary>
		/// Keeps the connection string so the protected check methods can be called with it.
		/// </summary>
		private readonly SqlServerConnectionString _cnx = cnx;

		public bool Check() => CheckAndCreateDatabase(_cnx);

		public Task<bool> CheckAsync() => CheckAndCreateDatabaseAsync(_cnx, CancellationToken.None);
	}
}
