/*
 * Holds the shared scaffolding for the SQL Server tests. StandIn starts an in-process
 * StandInServer on its own temporary folder and hands out login settings for it. TestApp builds a
 * service provider with trace-level captured logging and a DbStore registered as IDbStore.
 * Database() then names a fresh database, adds its connection string to that store under its DBId
 * and wraps it in an AppWorker. Code that receives only a DBId and the service provider, such as
 * the upgraders, can resolve databases added to the store after the provider was built. Tests read
 * CapturedLogs to check retries, progress and update steps.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Data.Common;

using Dapper;

using GallaTor.Data.Common;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using SqlServerStandIn;

namespace GallaTor.Data.SqlServer.Tests;

/// <summary>The stand-in server, started in-process on a free port with its own data folder.</summary>
public sealed class StandIn : IDisposable
{
	/// <summary>
	/// Owned by this fixture. Dispose stops the server before it deletes the data folder.
	/// </summary>
	private readonly StandInServer _server;

	/// <summary>
	/// The default server uses 'mdy' date order and us_english, the values the date tests compare
	/// against.
	/// </summary>
	public StandIn() : this("mdy", "us_english")
	{
	}

	private StandIn(string dateFormat, string language)
	{
		// A GUID in the folder name keeps two fixtures from sharing data files.
		Folder = Path.Combine(Path.GetTempPath(), "standin-" + Guid.NewGuid().ToString("N"));
		_server = new StandInServer(Folder, language, dateFormat);
		// Start returns the port it bound, and Settings then connects to that port.
		Port = _server.Start();
	}

	public static StandIn With(string dateFormat, string language = "us_english") => new(dateFormat, language);

	public string Folder { get; }

	public int Port { get; }

	/// <summary>
	/// Each call returns new settings: a loopback TCP address, an SQL login, no encryption and a 5
	/// s timeout. A test can therefore tune its copy without affecting others.
	/// </summary>
	public SqlServerDBSettings Settings(string database) => new()
	{
		Server = "127.0.0.1",
		Port = Port,
		Database = database,
		User = "sa",
		Password = "pwd",
		Encrypt = false,
		ConnectTimeout = 5,
	};

	public void Dispose()
	{
		_server.Dispose();
		// An IOException while deleting, for example a file still held or the folder already gone,
		// is ignored so that cleanup doesn't fail the test run.
		try
		{
			Directory.Delete(Folder, true);
		}
		catch (IOException)
		{
		}
	}
}

/// <summary>An application's worker: only a constructor.</summary>
public sealed class AppWorker(SqlServerConnectionString cnx, IServiceProvider serviceProvider)
	: SqlServerDapperWorker(cnx, serviceProvider, 30, "dbo", "French_CI_AS")
{
	/// <summary>
	/// Exposes the protected CreateDbCommand so tests can see how a CommandDefinition becomes a
	/// DbCommand, including the case it refuses.
	/// </summary>
	public DbCommand Command(IDbConnection dbCnx, CommandDefinition command) => CreateDbCommand(dbCnx, command);
}

/// <summary>Log lines written through the application's logging, for assertions.</summary>
public sealed class CapturedLogs : ILoggerProvider
{
	/// <summary>
	/// A concurrent queue, because loggers may be called from async continuations on other threads.
	/// </summary>
	public ConcurrentQueue<(LogLevel Level, string Message)> Entries { get; } = new();

	/// <summary>
	/// Every category gets a logger that feeds the same queue, and the category name is not kept.
	/// </summary>
	public ILogger CreateLogger(string categoryName) => new Logger(this);

	/// <summary>
	/// The level must match exactly, and the part must be an ordinal substring of the formatted
	/// message.
	/// </summary>
	public bool Has(LogLevel level, string part) => Entries.Any(e => e.Level == level && e.Message.Contains(part, StringComparison.Ordinal));

	public int Count(string part) => Entries.Count(e => e.Message.Contains(part, StringComparison.Ordinal));

	public void Dispose()
	{
	}

	private sealed class Logger(CapturedLogs owner) : ILogger
	{
		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

		/// <summary>
		/// Every level is enabled. The Trace minimum set in TestApp decides what actually reaches
		/// this logger.
		/// </summary>
		public bool IsEnabled(LogLevel logLevel) => true;

		/// <summary>
		/// The caller's formatter produces the final text, so assertions see the message exactly as
		/// it would be logged.
		/// </summary>
		public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter) =>
			owner.Entries.Enqueue((logLevel, formatter(state, exception)));
	}
}

/// <summary>The application: its services (logging, IDbStore) and its databases on the stand-in.</summary>
public sealed class TestApp
{
	public TestApp(StandIn server)
	{
		Server = server;
		ServiceCollection services = new();
		// The minimum level is Trace, so Debug and Trace messages, such as module recompilations
		// and found databases, reach the queue.
		services.AddLogging(b => b.SetMinimumLevel(LogLevel.Trace).AddProvider(Logs));
		// Registers the very instance that Store exposes, so databases added later through
		// Database() are visible to services resolved from this provider.
		services.AddSingleton<IDbStore>(Store);
		Services = services.BuildServiceProvider();
	}

	public StandIn Server { get; }

	public CapturedLogs Logs { get; } = new();

	public DbStore Store { get; } = new();

	public IServiceProvider Services { get; }

	/// <summary>Registers a new database (name made for the run) and returns its id and worker.</summary>
	public (DBId Id, AppWorker Worker) Database(string prefix = "db", Action<SqlServerDBSettings>? tune = null)
	{
		// The name is the prefix, an underscore and the first 8 hex digits of a GUID, for example
		// db_1a2b3c4d, so tests sharing one server don't collide.
		SqlServerDBSettings settings = Server.Settings(prefix + "_" + Guid.NewGuid().ToString("N")[..8]);
		// tune runs before the connection string and DBId are made, so a changed port, pool size
		// or name applies to both.
		tune?.Invoke(settings);
		SqlServerConnectionString cnx = new(settings);
		// The DBId is the database name, and the store keeps the connection string under that key.
		DBId id = new(settings.Database);
		Store.Add(id, cnx);
		return (id, new AppWorker(cnx, Services));
	}
}
