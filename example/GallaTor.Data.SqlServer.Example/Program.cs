/*
 * Upgrades the shop database to its newest registered version, then prints that version and a
 * joined list of customers with their archived copies. The settings become a connection string
 * stored in a DbStore under the shop id, and the store and logging go into one service provider.
 * The upgrader gets the map from versions to updater types. Once the upgrade succeeds, a separate
 * ShopWorker built from the same settings reads the version and runs the query. Exit code 1 means
 * the upgrade failed and 0 means success.
 */
using GallaTor.Data;
using GallaTor.Data.Common;
using GallaTor.Data.SqlServer;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

// Exemple : met à niveau la base "Epicerie" d'un serveur SQL Server (le stand-in de stubs/ par
// défaut, sur 127.0.0.1:14330), puis affiche sa version et quelques lignes.
int port = args.Length > 1 && args[0] == "--port" ? int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : 14330;

SqlServerDBSettings settings = new()
{
	Server = "127.0.0.1",
	Port = port,
	Database = "Epicerie",
	User = "sa",
	Password = "exemple",
	Encrypt = false,
};
DBId shopId = new("Epicerie");
DbStore store = new();
store.Add(shopId, new SqlServerConnectionString(settings));

ServiceCollection services = new();
// With the minimum level at Warning, the updaters' Information progress lines are hidden, and only
// errors such as a rolled-back version reach the console.
services.AddLogging(b => b.AddSimpleConsole(o => o.SingleLine = true).SetMinimumLevel(LogLevel.Warning));
// Registered as IDbStore, so code that resolves a DBId (such as the BulkCopy's SourceDBId) finds
// this same store.
services.AddSingleton<IDbStore>(store);
using ServiceProvider provider = services.BuildServiceProvider();

// Each key names the updater type that brings the base to that version; version 2 adds to the
// tables that version 1 creates.
VersionDbDictionary versions = new()
{
	[new VersionDb(1)] = typeof(ShopUpdaterV1),
	[new VersionDb(2)] = typeof(ShopUpdaterV2),
};

// In Run, any failing command rolls back that version's whole transaction and the result is false.
if (!new ShopUpgrader(shopId, provider, versions).Upgrade())
{
	Console.WriteLine("La mise à niveau a échoué.");
	return 1;
}

ShopWorker shop = new(new SqlServerConnectionString(settings), provider);
Console.WriteLine($"Version de la base : {shop.DatabaseVersion}");
// The INNER JOIN on Code = Id lists only the customers that the version 2 BulkCopy copied into the
// archive.
foreach (dynamic row in shop.Query("SELECT c.Id, c.Name, c.Country, a.Label FROM dbo.Customers c INNER JOIN dbo.CustomersArchive a ON a.Code = c.Id ORDER BY c.Id;"))
{
	Console.WriteLine($"{row.Id} | {row.Name} | {row.Country} | archivé : {row.Label}");
}

return 0;

/// <summary>
/// Worker de la base de l'épicerie.
/// </summary>
public sealed class ShopWorker(SqlServerConnectionString cnx, IServiceProvider serviceProvider)
	: SqlServerDapperWorker(cnx, serviceProvider, 30, "dbo", "French_CI_AS");

/// <summary>
/// Version 1 : les tables, leurs descriptions, un index et quelques clients.
/// </summary>
public sealed class ShopUpdaterV1(DBId dbUid, IServiceProvider serviceProvider) : BaseSqlServerDapperUpdater(dbUid, serviceProvider)
{
	/// <summary>
	/// These are only queued; Run executes them in this order inside one transaction, so each key,
	/// index and description follows the CREATE TABLE it needs.
	/// </summary>
	protected override void EnqueueCommands()
	{
		EnqueueWithInfo("CREATE TABLE dbo.Customers (Id int NOT NULL, Name nvarchar(100) NOT NULL, Since datetime NULL);");
		EnqueueCreatePrimaryKey("dbo", "Customers", "PK_Customers", "Id");
		EnqueueCreateIndex("dbo", "Customers", "IX_Customers_Name", "Name");
		EnqueueAddTableDescription("dbo", "Customers", "Clients de l'épicerie");
		EnqueueAddColumnDescription("dbo", "Customers", "Name", "Nom du client");
		Enqueue("CREATE TABLE dbo.CustomersArchive (Code int NOT NULL, Label nvarchar(100) NULL);");
		EnqueueAddTableDescription("dbo", "CustomersArchive", "Copie des clients");
		// The name and the date go into the SQL through SqlFormat instead of being pasted as raw
		// text.
		Enqueue($"INSERT INTO dbo.Customers (Id, Name, Since) VALUES (1, {SqlFormat("Zoé d'Arc")}, {SqlFormat(new DateTime(2024, 3, 1))});");
		Enqueue($"INSERT INTO dbo.Customers (Id, Name, Since) VALUES (2, {SqlFormat("Hugo")}, {SqlFormat(new DateTime(2025, 11, 20))});");
	}
}

/// <summary>
/// Version 2 : une colonne NOT NULL remplie d'une valeur, et la copie des clients par BulkCopy.
/// </summary>
public sealed class ShopUpdaterV2(DBId dbUid, IServiceProvider serviceProvider) : BaseSqlServerDapperUpdater(dbUid, serviceProvider)
{
	protected override void EnqueueCommands()
	{
		EnqueueCreateColumn("dbo", "Customers", "Country", "nvarchar(2)", true, false, "FR");
		// Source and destination are the same database: Id goes to Code and Name goes to Label,
		// for the rows inserted by version 1.
		EnqueueBulkCopy(new SqlServerQueryBulkCopyParams
		{
			SourceDBId = DbUid,
			SourceSqlCountCommand = "SELECT COUNT(*) FROM dbo.Customers",
			SourceSqlReaderCommand = "SELECT Id, Name FROM dbo.Customers",
			DestinationTableName = "dbo.CustomersArchive",
			Mappings = [new SqlBulkCopyColumnMapping("Id", "Code"), new SqlBulkCopyColumnMapping("Name", "Label")],
		});
	}
}

/// <summary>
/// Upgrader de la base de l'épicerie.
/// </summary>
public sealed class ShopUpgrader(DBId dbUid, IServiceProvider serviceProvider, VersionDbDictionary versions)
	: BaseSqlServerDapperUpgrader<ShopWorker, BaseSqlServerDapperUpdater>(dbUid, serviceProvider, 30, versions);
