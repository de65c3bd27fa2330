/*
 * Implements the SQL Server side of a Dapper-based database worker, and most features come as an
 * async method plus a synchronous twin that follows the same steps. Connections come from the base
 * through GetDbConnection/GetDbConnectionAsync and go back through FreeDbConnection. Failures when
 * opening or validating a connection clear the SqlClient pool and reset the base connection state.
 * Server options read with DBCC USEROPTIONS are loaded lazily into ServerOptions and decide the
 * date pattern used for SQL literals. Bulk copies share three instance fields with the
 * OnSqlRowsCopied handler, and compaction switches the recovery model around DBCC shrink commands.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Reflection;
using System.Text;

using GallaTor.Data;
using GallaTor.Data.Common;
using GallaTor.Extensions;
using GallaTor.Monitoring;

using Dapper;

using Microsoft.Data.SqlClient;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace GallaTor.Data.SqlServer;

/// <summary>
/// Stays abstract; it hands DatabaseType.SqlServer to the base and implements IDbDateFormatting
/// through DBDateFormat and the FormatSqlDate overloads.
/// </summary>
public abstract class SqlServerDapperWorker : DapperDBWorker, IDbDateFormatting
{
	/// <summary>
	/// Collation name placed verbatim after COLLATE when the database is created; unlike the
	/// database name it is not passed through QuoteName.
	/// </summary>
	private readonly string _collation;

	/// <summary>
	/// Everything except the collation is forwarded to the base together with
	/// DatabaseType.SqlServer.
	/// </summary>
	protected SqlServerDapperWorker(SqlServerConnectionString cnx, IServiceProvider serviceProvider, int iDefaultTimeOut, string schema, string collation)
		: base(DatabaseType.SqlServer, cnx, serviceProvider, iDefaultTimeOut, schema)
	{
		_collation = collation;
	}

	#region PUBLIC PROPERTIES

	/// <summary>
	/// Returns the base InternalDbDateFormat value unchanged.
	/// </summary>
	public string DBDateFormat => InternalDbDateFormat;

	/// <summary>
	/// Reads the dateformat entry of the DBCC USEROPTIONS results, such as dmy. If the row set has
	/// no such entry, reading it throws InvalidOperationException.
	/// </summary>
	public string ServerDefaultDateFormat
	{
		get
		{
			// ServerOptions stays null until the first read of either server property, so that
			// first read opens a connection synchronously to load it.
			if (ServerOptions is null)
			{
				LoadServerOptions();
			}

			return !ServerOptions.TryGetValue("dateformat", out string? value)
				? throw new InvalidOperationException(CB_Data_SqlServer.SqlServerDapperWorker_Options_InvalidOperationException.ToFormatInvariant("le format de date"))
				: value;
		}
	}

	/// <summary>
	/// Same lazy lookup as ServerDefaultDateFormat, under the language key.
	/// </summary>
	public string ServerDefaultLanguage
	{
		get
		{
			if (ServerOptions is null)
			{
				LoadServerOptions();
			}

			return !ServerOptions.TryGetValue("language", out string? value)
				? throw new InvalidOperationException(CB_Data_SqlServer.SqlServerDapperWorker_Options_InvalidOperationException.ToFormatInvariant("la langue"))
				: value;
		}
	}

	/// <summary>
	/// Filled by LoadServerOptions with one entry per DBCC USEROPTIONS row; null means not loaded
	/// yet, which both server properties test before reading.
	/// </summary>
	protected Dictionary<string, string> ServerOptions { get; set; }

	#endregion PUBLIC PROPERTIES

	/// <summary>
	/// Gets the logical name of the log file from the sys.database_files rows of type 1. With
	/// several log files, ExecuteScalar keeps the first column of the first row.
	/// </summary>
	public async Task<string> LogFileNameAsync(CancellationToken cancellationToken = default)
	{
		// Declared outside the try so the finally block can hand the connection back even when the
		// query throws.
		IDbConnection? dbCnx = null;
		string? result = null;

		try
		{
			dbCnx = await GetDbConnectionAsync(cancellationToken);
			// ExecuteScalar yields null when no row matches, and the check after the finally block
			// turns that into an exception.
			result = await dbCnx.ExecuteScalarAsync<string?>("SELECT name FROM sys.database_files WHERE type = 1;");
		}
		finally
		{
			// Runs on both success and failure; if getting the connection itself threw, dbCnx is
			// still null when passed here.
			FreeDbConnection(dbCnx);
		}

		// A null or empty name throws InvalidOperationException naming the database, so compaction
		// never builds a SHRINKFILE on an empty name.
		return string.IsNullOrEmpty(result)
			? throw new InvalidOperationException(CB_Data_SqlServer.SqlServerDapperWorker_LogFileName_InvalidOperationException.ToFormat(DatabaseName))
			: result;
	}

	/// <summary>
	/// Retry hook for a failed open. The pool is cleared only when a SqlConnection fails with a
	/// SqlException that ShouldClearPool accepts; any other combination returns without action.
	/// </summary>
	protected override Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken)
	{
		if (dbCnx is not SqlConnection sqlCnx)
		{
			return Task.CompletedTask;
		}

		if (exception is not SqlException sqlEx)
		{
			return Task.CompletedTask;
		}

		// Clearing the pool discards the pooled physical connections, so the next attempt opens a
		// new one instead of reusing one that hit the same error.
		if (ShouldClearPool(sqlEx))
		{
			SqlConnection.ClearPool(sqlCnx);
			// ResetConnectionState follows the pool clear in each of the four failure hooks of
			// this class.
			ResetConnectionState();
			LogWarning(CB_Data_SqlServer.SqlServerDapperWorker_SqlPoolClearedWithAttempts_Warning.ToFormat(sqlEx.Number, DatabaseName, attempt, maxAttempts));
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Unlike the open hook, any exception during validation clears the pool of a SqlConnection,
	/// with no ShouldClearPool filter; the warning carries the exception HResult.
	/// </summary>
	protected override Task OnConnectionValidationFailedAsync(IDbConnection dbCnx, Exception exception, CancellationToken cancellationToken)
	{
		if (dbCnx is SqlConnection sqlCnx)
		{
			SqlConnection.ClearPool(sqlCnx);
			ResetConnectionState();
			LogWarning(CB_Data_SqlServer.SqlServerDapperWorker_SqlPoolCleared_Warning.ToFormat(exception.HResult, DatabaseName));
		}

		return Task.CompletedTask;
	}

	/// <summary>
	/// Connects to master, looks the database up by name in sys.databases and creates it with the
	/// configured collation when absent. Any exception is logged and reported as false rather than
	/// thrown.
	/// </summary>
	protected override async Task<bool> CheckAndCreateDatabaseAsync(IDbConnectionString cnxString, CancellationToken cancellationToken)
	{
		LogTrace("Vérification de l'existance de la base de données {DatabaseName}", DatabaseName);
		// Validation is suspended for the whole check and resumed on the found and failure paths;
		// on the creation path control goes to the base implementation instead.
		SuspendConnectionValidation();

		// Chaine de connexion sur la base 'master'
		string masterCnxString = new SqlConnectionStringBuilder(cnxString.GetConnectionString()) { InitialCatalog = "master" }.ConnectionString;
		// Built separately so that only the GetSecuredConnectionStringForLog form reaches the
		// trace log; the other string is used only to connect.
		string securedMasterCnxString = new SqlConnectionStringBuilder(cnxString.GetSecuredConnectionStringForLog()) { InitialCatalog = "master" }.ConnectionString;
		LogTrace("Chaine de connexion à la base de données 'master' : {masterDBcnxString}", securedMasterCnxString);

		try
		{
			// A direct SqlConnection to master, outside the base connection handling; Dapper opens
			// it for the query and the using block disposes it.
			using (SqlConnection masterConnection = new(masterCnxString))
			{
				// Parameterised lookup: no row yields null, which is the only signal here that the
				// database is missing.
				object? dbId = await masterConnection.ExecuteScalarAsync("SELECT database_id FROM sys.databases WHERE name = @name;", new { name = DatabaseName });

				if (dbId is null)
				{
					// The name goes through QuoteName, so my]db becomes [my]]db] and null becomes
					// [], while the collation is appended as given.
					string createDatabaseCommand = $"CREATE DATABASE {QuoteName(DatabaseName)} COLLATE {_collation};";
					// Checked before logging or executing, so a disallowed operation throws into
					// the catch below and the method returns false without creating anything.
					ThrowIfDapperOperationNotAllowed(createDatabaseCommand, nameof(CheckAndCreateDatabaseAsync));

					LogInformation("Création de la base de données {DatabaseName} avec le classement {collation}", DatabaseName, _collation);
					// Run on master, since the target catalog does not exist yet and a connection
					// to it could not open.
					await masterConnection.ExecuteAsync(createDatabaseCommand);
					LogInformation("La base de données {DatabaseName} a été créée.", DatabaseName);

					// After creation the base implementation decides the result, and the using
					// block still disposes the master connection on the way out.
					return await base.CheckAndCreateDatabaseAsync(cnxString, cancellationToken);
				}
			}

			// Reached only when the database already exists.
			ResumeConnectionValidation();
			LogTrace("La base de données {DatabaseName} a été trouvée sur le serveur et elle peut être utilisée.", DatabaseName);
			return true;
		}
		catch (Exception ex)
		{
			// Resumed here too so that a failed check does not leave validation suspended.
			ResumeConnectionValidation();
			LogError(ex);
			return false;
		}
	}

	/// <summary>
	/// Builds a SqlCommand by hand from a Dapper CommandDefinition. The connection and the
	/// transaction are cast to their SqlClient types, so any other provider throws
	/// InvalidCastException.
	/// </summary>
	[CLSCompliant(false)]
	protected override DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command)
	{
		SqlConnection sqlCnx = (SqlConnection)dbCnx;
		// A null transaction casts to null, and the command then runs outside any transaction.
		SqlTransaction? transaction = (SqlTransaction?)command.Transaction;

		// A missing timeout falls back to DefaultTimeOut and a missing command type to Text.
		SqlCommand sqlCmd = new(command.CommandText, sqlCnx, transaction)
		{
			CommandTimeout = command.CommandTimeout ?? DefaultTimeOut,
			CommandType = command.CommandType ?? System.Data.CommandType.Text
		};

		// Transformation des paramètres en SqlParameters
		if (command.Parameters is not null)
		{
			// Parameters are read by reflection from the public properties of the object. For
			// example, new { id = 5, name = (string?)null } yields @id = 5 and @name =
			// DBNull.Value.
			Type ptype = command.Parameters.GetType();

			// Cas pas possible de l'argument sous forme de DynamicParameters
			// DynamicParameters ne prend pas en charge la conversion vers des SqlParameters. Il a sa propre logique d'execution de requête.
			if (typeof(DynamicParameters).IsAssignableFrom(ptype))
			{
				// Rejected before the reflection loop, which would otherwise read the properties
				// of DynamicParameters itself as if they were query parameters.
				throw new NotSupportedException(CB_Data_SqlServer.SqlServerDapperWorker_CreateDbCommand_NotSupportedException);
			}

			// Cas général avec propriétés publiques
			foreach (PropertyInfo prop in ptype.GetProperties())
			{
				// Property order does not matter, because named @ parameters are bound by name.
				object? value = prop.GetValue(command.Parameters);
				// Null becomes DBNull.Value because SqlClient does not send a parameter whose
				// Value is null.
				sqlCmd.Parameters.Add(new SqlParameter("@" + prop.Name, value ?? DBNull.Value));
			}
		}

		return sqlCmd;
	}

	/// <summary>
	/// Availability is checked before the SqlConnection is built, and the connection is returned
	/// closed, so opening and retries are left to the caller.
	/// </summary>
	protected override async Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken)
	{
		await CheckDBAvailabilityAsync(cancellationToken);

		return new SqlConnection(cnxString);
	}

	/// <summary>
	/// Streams rows from a query on another database, found by SourceDBId in IDbStore, into a table
	/// of this database. A count query first sets the total used by progress logging. A reader on
	/// the source connection then feeds SqlBulkCopy on the worker's connection and current
	/// transaction. Returns the counted total on success, or -1 when the source is unknown or the
	/// copy throws.
	/// </summary>
	protected override async Task<long> InternalBulkCopyAsync(BaseQueryBulkCopyParams bulkParams, TickProgress? progress, CancellationToken cancellationToken = default)
	{
		// Both bulk overloads check their argument and the operation guard before logging anything
		// or touching a connection.
		ArgumentNullException.ThrowIfNull(bulkParams);
		// The guard is given the public operation name, so it applies to BulkCopyAsync as a whole.
		ThrowIfDapperOperationNotAllowed(nameof(BulkCopyAsync), nameof(InternalBulkCopyAsync));
		// Direct cast: any other BaseQueryBulkCopyParams subtype throws InvalidCastException.
		SqlServerQueryBulkCopyParams sqlBulkParams = (SqlServerQueryBulkCopyParams)bulkParams;

		// Infos de debug.
		LogInformation("BulkCopyAsync() vers {DestinationTableName}.", sqlBulkParams.DestinationTableName);

		// Récupération de la chaîne de connexion pour la base source.
		IDbStore dbStore = Services.GetRequiredService<IDbStore>();
		// A null result ends the copy with -1 and an error log instead of an exception.
		IDbConnectionString? sourceCnxString = dbStore.CnxString(sqlBulkParams.SourceDBId);

		if (sourceCnxString is null)
		{
			LogError("Il n'a pas été possible d'obtenir la chaîne de connexion pour l'opération <BulckCopy>. Cette opération ne peut se poursuivre.");
			return -1;
		}

		// Infos de debug.
		LogDebug("BulkCopyAsync() - SourceSqlConnectionString : {SourceSqlConnectionString}", sourceCnxString.GetSecuredConnectionStringForLog());
		// The logged commands come from the same Flatten calls that build the SqlCommands below.
		LogDebug("BulkCopyAsync() - SourceSqlCountCommand : {SourceSqlCountCommand}", sqlBulkParams.SourceSqlCountCommand.Flatten());
		LogDebug("BulkCopyAsync() - SourceSqlReaderCommand : {SourceSqlReaderCommand}", sqlBulkParams.SourceSqlReaderCommand.Flatten());
		LogDebug("BulkCopyAsync() - DestinationTableName : {DestinationTableName}", sqlBulkParams.DestinationTableName);
		LogDebug("BulkCopyAsync() - BatchSize : {BatchSize}", sqlBulkParams.BatchSize);
		LogDebug("BulkCopyAsync() - NotifyAfter : {NotifyAfter}", sqlBulkParams.NotifyAfter);
		LogDebug("BulkCopyAsync() - TimeOut : {TimeOut}", sqlBulkParams.TimeOut);
		LogDebug("BulkCopyAsync() - Options : {Options}", sqlBulkParams.Options);

		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			LogDebug("BulkCopyAsync() - Mappings : {Count} mappings définis.", sqlBulkParams.Mappings.Count);
		}
		else
		{
			LogDebug("BulkCopyAsync() - Mappings : Aucun mapping défini.");
		}

		// Reporting du Tick Progress.
		progress?.Report();

		// Côté source du bulk : lecture des données via un SqlDataReader dédié à la base source.
		using SqlConnection sourceConnection = new(sourceCnxString.GetConnectionString());
		// The source connection is opened here and disposed by the using declaration at method
		// exit, independently of the base connection handling.
		await sourceConnection.OpenAsync(cancellationToken);

		// The count and the reader run against the source database, not the worker's database.
		SqlCommand countCmd = new(sqlBulkParams.SourceSqlCountCommand.Flatten(), sourceConnection);
		// The count completes before the reader opens on the same connection, which cannot run a
		// second command while a reader is open unless MARS is enabled. A DBNull count makes
		// Convert.ToInt64 throw, and this count, not the number of rows written, is the success
		// result.
		_bulkTotalRecords = Convert.ToInt64(await countCmd.ExecuteScalarAsync(cancellationToken), CultureInfo.InvariantCulture);
		LogInformation("BulkCopyAsync() - Nb enregistrements source : {sourceNbRows} enregistrements.", _bulkTotalRecords);

		// The reader command shares the source connection; the reader stays open until the finally
		// block closes it.
		SqlCommand sourceSqlCmd = new(sqlBulkParams.SourceSqlReaderCommand.Flatten(), sourceConnection);

		// ReSharper disable once DisposeOnUsingVariable
		SqlDataReader reader = await sourceSqlCmd.ExecuteReaderAsync(cancellationToken);

		// Côté destination du bulk : connexion et transaction sur la base cible.
		SqlConnection connection = (SqlConnection)await GetDbConnectionAsync(cancellationToken);
		// The destination joins whatever transaction the worker currently holds; with null,
		// SqlBulkCopy runs without an external transaction.
		SqlTransaction? transaction = (SqlTransaction?)Transaction;

		// ReSharper disable once DisposeOnUsingVariable
		using SqlBulkCopy bulkCopy = new(connection, sqlBulkParams.Options, transaction);

		// Paramétrage du bulkCopy
		// Table de destination
		bulkCopy.DestinationTableName = sqlBulkParams.DestinationTableName;

		// Règle le timeout sur le bulkCopy.
		bulkCopy.BatchSize = sqlBulkParams.BatchSize;
		// Both values come straight from the parameters; for SqlBulkCopy, a BatchSize of 0 means
		// one single batch and a timeout of 0 means no limit.
		bulkCopy.BulkCopyTimeout = sqlBulkParams.TimeOut;

		// Gestion du reporting de progression du bulkcopy (rows copied)
		_currentBulkCopyTableName = sqlBulkParams.DestinationTableName;
		// The handler reads _bulkTotalRecords and _currentBulkCopyTableName, so both are set
		// before the copy. SqlRowsCopied fires every NotifyAfter rows, and a value of 0 disables
		// it.
		bulkCopy.SqlRowsCopied += OnSqlRowsCopied;
		bulkCopy.NotifyAfter = sqlBulkParams.NotifyAfter;

		// Gestion des mappings entre source et destination.
		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			// Without mappings, SqlBulkCopy matches source and destination columns by ordinal
			// position.
			foreach (SqlBulkCopyColumnMapping columnMapping in sqlBulkParams.Mappings)
			{
				bulkCopy.ColumnMappings.Add(columnMapping);
			}
		}

		// Configuration terminé. On peut lancer le bulkCopy.
		try
		{
			// Reporting du Tick Progress.
			progress?.Report();

			// On rend disponible le TickProgress courant pour l'event-handler.
			_bulkCopyProgress = progress;

			// Copie effective des enregistrements.
			await bulkCopy.WriteToServerAsync(reader, cancellationToken);
		}
		catch (Exception ex)
		{
			// Errors are logged and turned into -1; the finally block still closes the reader and
			// frees the destination connection.
			LogError(ex);
			return -1;
		}
		finally
		{
			// On annule la référence au TickProgress courant.
			_bulkCopyProgress = null;

			// Closed before the destination connection is freed; the source connection itself is
			// disposed at method exit.
			reader.Close();

			// Libérer la connexion destination.
			FreeDbConnection(connection);
		}

		// Info de debug.
		_currentBulkCopyTableName = string.Empty;

		// Reporting du Tick Progress.
		progress?.Report();

		// Terminé !
		return _bulkTotalRecords;
	}

	/// <summary>
	/// Same destination setup as the query overload, but the source is an in-memory DataTable, so
	/// there is no source connection or count query and the total is Rows.Count. Returns that count
	/// on success, or -1 when WriteToServerAsync throws.
	/// </summary>
	protected override async Task<long> InternalBulkCopyAsync(BaseDataTableBulkCopyParams bulkParams, TickProgress? progress, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(bulkParams);
		ThrowIfDapperOperationNotAllowed(nameof(BulkCopyAsync), nameof(InternalBulkCopyAsync));
		SqlServerDataTableBulkCopyParams sqlBulkParams = (SqlServerDataTableBulkCopyParams)bulkParams;

		// Infos de debug.
		LogInformation("BulkCopyAsync() vers {DestinationTableName}.", sqlBulkParams.DestinationTableName);

		// A table without a name is logged as a dynamic query; this only affects the debug output.
		if (string.IsNullOrEmpty(sqlBulkParams.SourceTable.TableName))
		{
			LogDebug("BulkCopyAsync() - SourceTable.TableName : {SourceTableName}", "[Dynamic Query]");
		}
		else
		{
			LogDebug("BulkCopyAsync() - SourceTable.TableName : {SourceTableName}", sqlBulkParams.SourceTable.TableName);
		}

		LogDebug("BulkCopyAsync() - DestinationTableName : {DestinationTableName}", sqlBulkParams.DestinationTableName);
		LogDebug("BulkCopyAsync() - BatchSize : {BatchSize}", sqlBulkParams.BatchSize);
		LogDebug("BulkCopyAsync() - NotifyAfter : {NotifyAfter}", sqlBulkParams.NotifyAfter);
		LogDebug("BulkCopyAsync() - TimeOut : {TimeOut}", sqlBulkParams.TimeOut);
		LogDebug("BulkCopyAsync() - Options : {Options}", sqlBulkParams.Options);

		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			LogDebug("BulkCopyAsync() - Mappings : {Count} mappings définis.", sqlBulkParams.Mappings.Count);
		}
		else
		{
			LogDebug("BulkCopyAsync() - Mappings : Aucun mapping défini.");
		}

		// Reporting du Tick Progress.
		progress?.Report();

		// Nb d'enregistrements du DataTable source
		_bulkTotalRecords = sqlBulkParams.SourceTable.Rows.Count;
		LogInformation("BulkCopyAsync() - Nb enregistrements source : {sourceNbRows} enregistrements.", _bulkTotalRecords);

		// Venons en à l'opération de bulk.
		SqlConnection connection = (SqlConnection)await GetDbConnectionAsync(cancellationToken);
		// Same transaction joining as the query overload.
		SqlTransaction? transaction = (SqlTransaction?)Transaction;

		// ReSharper disable once DisposeOnUsingVariable
		using SqlBulkCopy bulkCopy = new(connection, sqlBulkParams.Options, transaction);

		// Paramétrage du bulkCopy
		// Table de destination
		bulkCopy.DestinationTableName = sqlBulkParams.DestinationTableName;
		// Règle le timeout sur le bulkCopy.
		bulkCopy.BatchSize = sqlBulkParams.BatchSize;
		bulkCopy.BulkCopyTimeout = sqlBulkParams.TimeOut;
		// Gestion du reporting de progression du bulkcopy (rows copied)
		_currentBulkCopyTableName = sqlBulkParams.DestinationTableName;
		bulkCopy.SqlRowsCopied += OnSqlRowsCopied;
		bulkCopy.NotifyAfter = sqlBulkParams.NotifyAfter;

		// Gestion des mappings entre source et destination.
		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			foreach (SqlBulkCopyColumnMapping columnMapping in sqlBulkParams.Mappings)
			{
				bulkCopy.ColumnMappings.Add(columnMapping);
			}
		}

		// Configuration terminé. On peut lancer le bulkCopy.
		try
		{
			// Reporting du Tick Progress.
			progress?.Report();

			// On rend disponible le TickProgress courant pour l'event-handler.
			_bulkCopyProgress = progress;

			// Copie effective des enregistrements.
			await bulkCopy.WriteToServerAsync(sqlBulkParams.SourceTable, cancellationToken);
		}
		catch (Exception ex)
		{
			// This overload has no finally block, so the connection is freed here on error and at
			// the end on success, once on each path.
			LogError(ex);
			FreeDbConnection(connection);
			return -1;
		}

		// On annule la référence au TickProgress courant.
		_bulkCopyProgress = null;

		// Info de debug.
		_currentBulkCopyTableName = string.Empty;

		// Reporting du Tick Progress.
		progress?.Report();

		// Terminé !
		FreeDbConnection(connection);
		// Returns the DataTable row count rather than a figure reported by SqlBulkCopy.
		return _bulkTotalRecords;
	}

	/// <summary>
	/// Runs the DBCC shrink sequence chosen by shrinkMode, each statement with its own
	/// shrinkTimeOut, and logs the file sizes before and after. The recovery model is set to SIMPLE
	/// before shrinking and to FULL afterwards, whatever it was before. If a step throws, the
	/// exception propagates and the remaining steps, including the switch back to FULL, do not run.
	/// </summary>
	protected override async Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress? progress, CancellationToken cancellationToken = default)
	{
		// https://www.sqlshack.com/how-to-shrink-the-sql-server-transaction-log/

		string dbName = DatabaseName;
		// Resolved first, even for modes that never shrink the log, so a database without a log
		// file name makes every mode throw before any command runs.
		string logFileName = await LogFileNameAsync(cancellationToken);

		// All four commands are built up front, with QuoteName on each identifier; SHRINKFILE
		// targets 1 MB, and only the commands the mode needs are executed.
		CommandDefinition cmdRecoveryModeSimple = new CommandDefinition(
			commandText: "ALTER DATABASE " + QuoteName(dbName) + " SET RECOVERY SIMPLE;",
			commandTimeout: shrinkTimeOut);

		// https://learn.microsoft.com/fr-fr/sql/t-sql/database-console-commands/dbcc-shrinkdatabase-transact-sql
		CommandDefinition cmdShrinkDatabase = new CommandDefinition(
			commandText: "DBCC SHRINKDATABASE (" + QuoteName(dbName) + ");",
			commandTimeout: shrinkTimeOut);

		// https://learn.microsoft.com/fr-fr/sql/t-sql/database-console-commands/dbcc-shrinkfile-transact-sql
		CommandDefinition cmdShrinkLogFile = new CommandDefinition(
		commandText: "DBCC SHRINKFILE (" + QuoteName(logFileName) + ", 1);",
		commandTimeout: shrinkTimeOut);

		CommandDefinition cmdRecoveryModeFull = new CommandDefinition(
			commandText: "ALTER DATABASE " + QuoteName(dbName) + " SET RECOVERY FULL;",
			commandTimeout: shrinkTimeOut);

		// Snapshot of the file sizes before shrinking, for comparison with the one logged at the
		// end.
		LogInformation(await GetDBFilesInfoAsync(dbName, cancellationToken));

		LogInformation("Début du compactage asynchrone de la base {dbName} en mode '{shrinkMode}' avec un TimeOut de {TIMEOUT} secondes pour chaque commande.", dbName, shrinkMode, shrinkTimeOut);

		// Etapes pour le compactage.
		switch (shrinkMode)
		{
			// Four steps in order: SIMPLE, shrink the database, shrink the log file, back to FULL;
			// progress is reported once before each step.
			case DatabaseShrinkMode.ShirnkDbShrinkFileRecoveryMode:
				progress?.Report();
				LogInformation("Comptage de la base {dbName} [1/4] : changement de mode de récupération de la base => Simple.", dbName);
				await ExecuteAsync(cmdRecoveryModeSimple, cancellationToken);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [2/4] : exécution du compatactage de la base.", dbName);
				await ExecuteAsync(cmdShrinkDatabase, cancellationToken);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [3/4] : exécution du compatactage du fichier de log.", dbName);
				await ExecuteAsync(cmdShrinkLogFile, cancellationToken);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [4/4] : changement de mode de récupération de la base => Full.", dbName);
				await ExecuteAsync(cmdRecoveryModeFull, cancellationToken);
				break;

			// Same sequence as above without the log file shrink.
			case DatabaseShrinkMode.ShirnkDbRecoveryMode:
				progress?.Report();
				LogInformation("Comptage de la base {dbName} [1/3] : changement de mode de récupération de la base => Simple.", dbName);
				await ExecuteAsync(cmdRecoveryModeSimple, cancellationToken);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [2/3] : exécution du compatactage de la base.", dbName);
				await ExecuteAsync(cmdShrinkDatabase, cancellationToken);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [3/3] : changement de mode de récupération de la base => Full.", dbName);
				await ExecuteAsync(cmdRecoveryModeFull, cancellationToken);
				break;

			// Log-only variant: the database shrink is skipped.
			case DatabaseShrinkMode.ShirnkFileRecoveryMode:
				progress?.Report();
				LogInformation("Comptage de la base {dbName} [1/3] : changement de mode de récupération de la base => Simple.", dbName);
				await ExecuteAsync(cmdRecoveryModeSimple, cancellationToken);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [2/3] : exécution du compatactage du fichier de log.", dbName);
				await ExecuteAsync(cmdShrinkLogFile, cancellationToken);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [3/3] : changement de mode de récupération de la base => Full.", dbName);
				await ExecuteAsync(cmdRecoveryModeFull, cancellationToken);
				break;

			// None runs no command but still logs both file snapshots and returns true.
			case DatabaseShrinkMode.None:
				break;

			default:
				// Any other enum value throws after the first snapshot is logged and before any
				// command runs.
				throw new InvalidOperationException($"Le mode de compactage '{shrinkMode}' n'est pas pris en charge.");
		}

		LogInformation("Le compactage asynchrone de la base est terminé avec succès.", dbName);
		LogInformation(await GetDBFilesInfoAsync(dbName, cancellationToken));

		// Success is the only way to get true; failures surface as exceptions, not false.
		return true;
	}

	/// <summary>
	/// Builds a text report listing each file in sys.database_files with its size in MB, followed
	/// by a total in MB and GB. A DbException is logged and replaced by an error line, so a failing
	/// catalog query does not stop the compaction that logs it.
	/// </summary>
	private async Task<string> GetDBFilesInfoAsync(string dbName, CancellationToken cancellationToken = default)
	{
		try
		{
			// sys.database_files describes the database the connection is on; dbName only labels
			// the report.
			var dynamicFileInfo = await QueryAsync("SELECT name, physical_name, size, type_desc FROM sys.database_files", null, null, cancellationToken);

			// Calcul de l'espace total = somme des valeurs "size"
			StringBuilder sb = new();
			float totalSizeMB = 0;

			sb.AppendLine(CultureInfo.InvariantCulture, $"Etat des fichiers de la base de données {dbName} :");
			foreach (dynamic f in dynamicFileInfo)
			{
				// size counts 8 KB pages, so 1280 pages × 8 / 1024 = 10 MB.
				float size = (float)f.size * 8f / 1024f;
				totalSizeMB += size;
				sb.Append(CultureInfo.InvariantCulture, $"=> {f.name} ({f.physical_name}) : {size.ToNumberString()} MB ({f.type_desc}).");
				sb.AppendLine();
			}

			// For example, files of 10 MB and 2 MB sum to 12 MB, which is about 0.01 GB at two
			// decimals.
			float totalSizeGB = totalSizeMB / 1024f;

			sb.Append(CultureInfo.InvariantCulture, $"TOTAL : {totalSizeMB.ToNumberString()} MB ({totalSizeGB.ToNumberString(2)} GB) ");
			sb.AppendLine();

			return sb.ToString();
		}
		catch (DbException exc)
		{
			// Only DbException is absorbed here; any other exception propagates to the caller.
			LogError(exc);
			return "Etat des fichiers de la base de données " + dbName + " : # ERROR #";
		}
	} /* GetDBFilesInfoAsync() */

	#region BULK COPY

	/// <summary>
	/// Nombre d'enregistrements à recopier.
	/// </summary>
	private long _bulkTotalRecords;

	/// <summary>
	/// Référence à la table courante de l'opération de BulkCopy() en cours. Propriété utile pour le log via l'event-handler <seealso cref="OnSqlRowsCopied(object?, SqlRowsCopiedEventArgs)"/>.
	/// </summary>
	private string _currentBulkCopyTableName;

	/// <summary>
	/// Référence à la TickProgress de l'opération de BulkCopy() en cours. Propriété utile pour forcer le repport de progression via l'event-handler <seealso cref="OnSqlRowsCopied(object?, SqlRowsCopiedEventArgs)"/>.
	/// </summary>
	private TickProgress? _bulkCopyProgress;

	/// <summary>
	/// Gestion de l'event SqlRowsCopied pour logger l'avancement d'un BulkCopy.
	/// </summary>
	/// <param name="sender">Sender.</param>
	/// <param name="e"><see cref="SqlRowsCopiedEventArgs"/>.</param>
	private void OnSqlRowsCopied(object sender, SqlRowsCopiedEventArgs e)
	{
		// Ratio of copied rows to the counted total, formatted with P1; 2500 of 10000 gives 0.25.
		// The division is in float, so a zero total gives infinity or NaN instead of throwing.
		string tauxAvancement = (e.RowsCopied / (float)_bulkTotalRecords).ToCustomString("P1");
		LogInformation("BulkCopy() - {TableName} - {RowsCopied} enregistrements copiées sur {total} enregistrements attendus ({taux}).",
			_currentBulkCopyTableName, e.RowsCopied, _bulkTotalRecords, tauxAvancement);

		// Forcer le reporting de l'avancement.
		_bulkCopyProgress?.Report();
	}

	#endregion

	#region INTERNAL METHODS

	/// <summary>
	/// Indique si l'erreur SQL justifie de vider le pool de connexions.
	/// </summary>
	private static bool ShouldClearPool(Exception exception)
	{
		// Accepts SQL error number -2, or a message that contains any of four fragments compared
		// case-insensitively. A message about a transport-level error matches, while a constraint
		// violation does not.
		return exception is SqlException sqlEx
			&& (sqlEx.Number == -2
				|| sqlEx.Message.Contains("post-login", StringComparison.OrdinalIgnoreCase)
				|| sqlEx.Message.Contains("transport-level", StringComparison.OrdinalIgnoreCase)
				|| sqlEx.Message.Contains("network-related", StringComparison.OrdinalIgnoreCase)
				|| sqlEx.Message.Contains("connection timeout", StringComparison.OrdinalIgnoreCase));
	}

	/// <summary>
	/// Délimite un identifiant SQL Server entre crochets.
	/// </summary>
	private static string QuoteName(string name) => "[" + (name ?? string.Empty).Replace("]", "]]") + "]";

	/// <summary>
	/// Chargement des options du serveur de base de données.
	/// </summary>
	[MemberNotNull(nameof(ServerOptions))]
	private void LoadServerOptions()
	{
		// Blocks on the async getter because the caller is a property getter, which cannot await.
		IDbConnection dbCnx = GetDbConnectionAsync().GetAwaiter().GetResult();
		IEnumerable<dynamic> options;
		try
		{
			options = dbCnx.Query("DBCC USEROPTIONS;");
		}
		finally
		{
			// The rows are read after the connection is released, even when the query fails. This
			// relies on Dapper's default buffered Query, which has already loaded them.
			FreeDbConnection(dbCnx);
		}

		// Assigned only after the query succeeds, so a failed query leaves ServerOptions null and
		// the next property read tries again.
		ServerOptions = [];

		LogTrace("SqlServerDapperWorker.LoadServerOptions() - BEGIN GET DATABASE OPTIONS.");
		foreach (dynamic option in options)
		{
			// Dapper's dynamic rows implement IDictionary<string, object>, keyed by the column
			// names Set Option and Value that DBCC USEROPTIONS returns.
			IDictionary<string, object> dic = (IDictionary<string, object>)option;
			string key = dic["Set Option"].ToString();
			string value = dic["Value"].ToString();
			// Add throws on a repeated key, so each option name must appear only once in the
			// result.
			ServerOptions.Add(key, value);

			LogTrace("SqlServerDapperWorker.LoadServerOptions() - '{key}' = '{value}'.", key, value);
		}

		LogTrace("SqlServerDapperWorker.LoadServerOptions() - END GET DATABASE OPTIONS.");
	}
	#endregion INTERNAL METHODS

	#region PUBLIC METHODS

	/// <summary>
	/// The component overload and the DateTime overload both delegate to the base
	/// InternalFormatSqlDate.
	/// </summary>
	public string FormatSqlDate(int year, int month, int day, int hour, int minute, int second) => InternalFormatSqlDate(year, month, day, hour, minute, second);

	/// <summary>
	/// Date-only form: hour, minute and second are passed as zero, which is midnight.
	/// </summary>
	public string FormatSqlDate(int year, int month, int day) => InternalFormatSqlDate(year, month, day, 0, 0, 0);

	public string FormatSqlDate(DateTime dt) => InternalFormatSqlDate(dt);

	/// <summary>
	/// Maps the server's dateformat option to a .NET pattern: mdy gives MM-dd-yyyy HH:mm:ss, dmy
	/// gives dd-MM-yyyy HH:mm:ss, and any other value, such as ymd, throws. Reading
	/// ServerDefaultDateFormat may load the server options first.
	/// </summary>
	protected override string GiveDbDateFormat() => ServerDefaultDateFormat switch
	{
		"mdy" => "MM-dd-yyyy HH:mm:ss",
		"dmy" => "dd-MM-yyyy HH:mm:ss",
		_ => throw new InvalidOperationException("Le format de date par défaut du moteur de base de données ('{0}') n'est pas pris en charge.".ToFormatInvariant(ServerDefaultDateFormat)),
	};

	/// <summary>
	/// Reads the database-level extended property (class 0) named by
	/// DatabaseUpdateDatePropertyName; that name is concatenated into the SQL text between single
	/// quotes.
	/// </summary>
	protected override DateTime FindDatabaseUpdateDate()
	{
		DateTime result = ExecuteScalar<DateTime>(
			"SELECT value FROM sys.extended_properties WHERE ((name='"
			+ DatabaseUpdateDatePropertyName + "') and (class=0) and (class_desc='DATABASE'))");

		return result == DateTime.MinValue ? default : result;
	}

	/// <summary>
	/// Same extended-property lookup for DatabaseVersionPropertyName, read as an int and wrapped in
	/// VersionDb.
	/// </summary>
	protected override VersionDb FindDatabaseVersion()
	{
		int version = ExecuteScalar<int>(
			"SELECT value FROM sys.extended_properties WHERE ((name='"
			+ DatabaseVersionPropertyName + "') and (class=0) and (class_desc='DATABASE'))");

		return new VersionDb(version);
	}
	#endregion PUBLIC METHODS

	#region SYNC METHODS "SAFE"

	/// <summary>
	/// Retourne le nom logique (@see sys.database_files) du fichier de log (.ldf) de la base en cours.
	/// </summary>
	/// <returns>le nom logique du fichier de log.</returns>
	public string LogFileName()
	{
		// Synchronous twin of LogFileNameAsync, with the same query, the same connection release
		// and the same exception on an empty result.
		IDbConnection? dbCnx = null;
		string? result = null;

		try
		{
			dbCnx = GetDbConnection();
			result = dbCnx.ExecuteScalar<string?>("SELECT name FROM sys.database_files WHERE type = 1;");
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}

		return string.IsNullOrEmpty(result)
			? throw new InvalidOperationException(CB_Data_SqlServer.SqlServerDapperWorker_LogFileName_InvalidOperationException.ToFormat(DatabaseName))
			: result;
	}

	/// <summary>
	/// Synchronous twin of OnConnectionOpenFailedAsync: same filters, pool clear, state reset and
	/// warning.
	/// </summary>
	protected override void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts)
	{
		if (dbCnx is not SqlConnection sqlCnx)
		{
			return;
		}

		if (exception is not SqlException sqlEx)
		{
			return;
		}

		if (ShouldClearPool(sqlEx))
		{
			SqlConnection.ClearPool(sqlCnx);
			ResetConnectionState();
			LogWarning(CB_Data_SqlServer.SqlServerDapperWorker_SqlPoolClearedWithAttempts_Warning.ToFormat(sqlEx.Number, DatabaseName, attempt, maxAttempts));
		}
	}

	/// <summary>
	/// Synchronous twin of OnConnectionValidationFailedAsync; it clears the pool for any exception
	/// raised on a SqlConnection.
	/// </summary>
	protected override void OnConnectionValidationFailed(IDbConnection dbCnx, Exception exception)
	{
		if (dbCnx is SqlConnection sqlCnx)
		{
			SqlConnection.ClearPool(sqlCnx);
			ResetConnectionState();
			LogWarning(CB_Data_SqlServer.SqlServerDapperWorker_SqlPoolCleared_Warning.ToFormat(exception.HResult, DatabaseName));
		}
	}

	/// <summary>
	/// Synchronous twin of CheckAndCreateDatabaseAsync, with the same suspend and resume pairing
	/// and false on any exception.
	/// </summary>
	protected override bool CheckAndCreateDatabase(IDbConnectionString cnxString)
	{
		LogTrace("Vérification de l'existance de la base de données {DatabaseName}", DatabaseName);
		SuspendConnectionValidation();

		// Chaine de connexion sur la base 'master'
		string masterCnxString = new SqlConnectionStringBuilder(cnxString.GetConnectionString()) { InitialCatalog = "master" }.ConnectionString;
		string securedMasterCnxString = new SqlConnectionStringBuilder(cnxString.GetSecuredConnectionStringForLog()) { InitialCatalog = "master" }.ConnectionString;
		LogTrace("Chaine de connexion à la base de données 'master' : {masterDBcnxString}", securedMasterCnxString);

		try
		{
			using (SqlConnection masterConnection = new(masterCnxString))
			{
				object? dbId = masterConnection.ExecuteScalar("SELECT database_id FROM sys.databases WHERE name = @name;", new { name = DatabaseName });

				if (dbId is null)
				{
					// Same quoting as the async path: bracketed name, collation as given.
					string createDatabaseCommand = $"CREATE DATABASE {QuoteName(DatabaseName)} COLLATE {_collation};";
					ThrowIfDapperOperationNotAllowed(createDatabaseCommand, nameof(CheckAndCreateDatabase));

					LogInformation("Création de la base de données {DatabaseName} avec le classement {collation}", DatabaseName, _collation);
					masterConnection.Execute(createDatabaseCommand);
					LogInformation("La base de données {DatabaseName} a été créée.", DatabaseName);

					// The creation path defers to the base synchronous check.
					return base.CheckAndCreateDatabase(cnxString);
				}
			}

			ResumeConnectionValidation();
			LogTrace("La base de données {DatabaseName} a été trouvée sur le serveur et elle peut être utilisée.", DatabaseName);
			return true;
		}
		catch (Exception ex)
		{
			ResumeConnectionValidation();
			LogError(ex);
			return false;
		}
	}

	/// <summary>
	/// Checks availability, then returns a closed SqlConnection.
	/// </summary>
	protected override IDbConnection CreateDbConnection(string cnxString)
	{
		CheckDBAvailability();
		return new SqlConnection(cnxString);
	}

	/// <summary>
	/// Synchronous twin of the query-based async bulk copy: same source lookup, same
	/// count-then-read order on the source connection, same shared progress fields and -1 on
	/// failure.
	/// </summary>
	protected override long InternalBulkCopy(BaseQueryBulkCopyParams bulkParams, TickProgress? progress)
	{
		ArgumentNullException.ThrowIfNull(bulkParams);
		ThrowIfDapperOperationNotAllowed(nameof(BulkCopy), nameof(InternalBulkCopy));
		SqlServerQueryBulkCopyParams sqlBulkParams = (SqlServerQueryBulkCopyParams)bulkParams;

		// Infos de debug.
		LogInformation("BulkCopy() vers {DestinationTableName}.", sqlBulkParams.DestinationTableName);

		// Récupération de la chaîne de connexion pour la base source.
		IDbStore dbStore = Services.GetRequiredService<IDbStore>();
		IDbConnectionString? sourceCnxString = dbStore.CnxString(sqlBulkParams.SourceDBId);

		if (sourceCnxString is null)
		{
			LogError("Il n'a pas été possible d'obtenir la chaîne de connexion pour l'opération <BulckCopy>. Cette opération ne peut se poursuivre.");
			return -1;
		}

		// Infos de debug.
		LogDebug("BulkCopy() - SourceSqlConnectionString : {SourceSqlConnectionString}", sourceCnxString.GetSecuredConnectionStringForLog());
		LogDebug("BulkCopy() - SourceSqlCountCommand : {SourceSqlCountCommand}", sqlBulkParams.SourceSqlCountCommand.Flatten());
		LogDebug("BulkCopy() - SourceSqlReaderCommand : {SourceSqlReaderCommand}", sqlBulkParams.SourceSqlReaderCommand.Flatten());
		LogDebug("BulkCopy() - DestinationTableName : {DestinationTableName}", sqlBulkParams.DestinationTableName);
		LogDebug("BulkCopy() - BatchSize : {BatchSize}", sqlBulkParams.BatchSize);
		LogDebug("BulkCopy() - NotifyAfter : {NotifyAfter}", sqlBulkParams.NotifyAfter);
		LogDebug("BulkCopy() - TimeOut : {TimeOut}", sqlBulkParams.TimeOut);
		LogDebug("BulkCopy() - Options : {Options}", sqlBulkParams.Options);

		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			LogDebug("BulkCopy() - Mappings : {Count} mappings définis.", sqlBulkParams.Mappings.Count);
		}
		else
		{
			LogDebug("BulkCopy() - Mappings : Aucun mapping défini.");
		}

		// Reporting du Tick Progress.
		progress?.Report();

		// Côté source du bulk : lecture des données via un SqlDataReader dédié à la base source.
		using SqlConnection sourceConnection = new(sourceCnxString.GetConnectionString());
		sourceConnection.Open();

		SqlCommand countCmd = new(sqlBulkParams.SourceSqlCountCommand.Flatten(), sourceConnection);
		// The count finishes before the reader opens on the same source connection, and its value
		// is what the method returns on success.
		_bulkTotalRecords = Convert.ToInt64(countCmd.ExecuteScalar(), CultureInfo.InvariantCulture);
		LogInformation("BulkCopy() - Nb enregistrements source : {sourceNbRows} enregistrements.", _bulkTotalRecords);

		SqlCommand sourceSqlCmd = new(sqlBulkParams.SourceSqlReaderCommand.Flatten(), sourceConnection);

		// ReSharper disable once DisposeOnUsingVariable
		SqlDataReader reader = sourceSqlCmd.ExecuteReader();

		// Côté destination du bulk : connexion et transaction sur la base cible.
		SqlConnection connection = (SqlConnection)GetDbConnection();
		SqlTransaction? transaction = (SqlTransaction?)Transaction;

		// ReSharper disable once DisposeOnUsingVariable
		using SqlBulkCopy bulkCopy = new(connection, sqlBulkParams.Options, transaction);

		// Paramétrage du bulkCopy
		// Table de destination
		bulkCopy.DestinationTableName = sqlBulkParams.DestinationTableName;
		// Règle le timeout sur le bulkCopy.
		bulkCopy.BatchSize = sqlBulkParams.BatchSize;
		bulkCopy.BulkCopyTimeout = sqlBulkParams.TimeOut;
		// Gestion du reporting de progression du bulkcopy (rows copied)
		_currentBulkCopyTableName = sqlBulkParams.DestinationTableName;
		// The handler depends on _bulkTotalRecords and _currentBulkCopyTableName, both set before
		// WriteToServer runs.
		bulkCopy.SqlRowsCopied += OnSqlRowsCopied;
		bulkCopy.NotifyAfter = sqlBulkParams.NotifyAfter;

		// Gestion des mappings entre source et destination.
		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			foreach (SqlBulkCopyColumnMapping columnMapping in sqlBulkParams.Mappings)
			{
				bulkCopy.ColumnMappings.Add(columnMapping);
			}
		}

		// Configuration terminé. On peut lancer le bulkCopy.
		try
		{
			// Reporting du Tick Progress.
			progress?.Report();

			// On rend disponible le TickProgress courant pour l'event-handler.
			_bulkCopyProgress = progress;

			// Copie effective des enregistrements.
			bulkCopy.WriteToServer(reader);
		}
		catch (Exception ex)
		{
			LogError(ex);
			return -1;
		}
		finally
		{
			// On annule la référence au TickProgress courant.
			_bulkCopyProgress = null;

			// Closed in the finally block so the source reader is released on both success and
			// failure; sourceConnection is disposed at method exit.
			reader.Close();

			// Libérer la connexion destination.
			FreeDbConnection(connection);
		}

		// Info de debug.
		_currentBulkCopyTableName = string.Empty;

		// Reporting du Tick Progress.
		progress?.Report();

		// Terminé !
		return _bulkTotalRecords;
	}

	/// <summary>
	/// Synchronous twin of the async DataTable bulk copy; it returns Rows.Count on success, and -1
	/// after freeing the connection on failure.
	/// </summary>
	protected override long InternalBulkCopy(BaseDataTableBulkCopyParams bulkParams, TickProgress? progress)
	{
		ArgumentNullException.ThrowIfNull(bulkParams);
		ThrowIfDapperOperationNotAllowed(nameof(BulkCopy), nameof(InternalBulkCopy));
		SqlServerDataTableBulkCopyParams sqlBulkParams = (SqlServerDataTableBulkCopyParams)bulkParams;

		// Infos de debug.
		LogInformation("BulkCopy() vers {DestinationTableName}.", sqlBulkParams.DestinationTableName);

		if (string.IsNullOrEmpty(sqlBulkParams.SourceTable.TableName))
		{
			LogDebug("BulkCopy() - SourceTable.TableName : {SourceTableName}", "[Dynamic Query]");
		}
		else
		{
			LogDebug("BulkCopy() - SourceTable.TableName : {SourceTableName}", sqlBulkParams.SourceTable.TableName);
		}

		LogDebug("BulkCopy() - DestinationTableName : {DestinationTableName}", sqlBulkParams.DestinationTableName);
		LogDebug("BulkCopy() - BatchSize : {BatchSize}", sqlBulkParams.BatchSize);
		LogDebug("BulkCopy() - NotifyAfter : {NotifyAfter}", sqlBulkParams.NotifyAfter);
		LogDebug("BulkCopy() - TimeOut : {TimeOut}", sqlBulkParams.TimeOut);
		LogDebug("BulkCopy() - Options : {Options}", sqlBulkParams.Options);

		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			LogDebug("BulkCopy() - Mappings : {Count} mappings définis.", sqlBulkParams.Mappings.Count);
		}
		else
		{
			LogDebug("BulkCopy() - Mappings : Aucun mapping défini.");
		}

		// Reporting du Tick Progress.
		progress?.Report();

		// Nb d'enregistrements du DataTable source
		_bulkTotalRecords = sqlBulkParams.SourceTable.Rows.Count;
		LogInformation("BulkCopy() - Nb enregistrements source : {sourceNbRows} enregistrements.", _bulkTotalRecords);

		// Venons en à l'opération de bulk.
		SqlConnection connection = (SqlConnection)GetDbConnection();
		SqlTransaction? transaction = (SqlTransaction?)Transaction;

		// ReSharper disable once DisposeOnUsingVariable
		using SqlBulkCopy bulkCopy = new(connection, sqlBulkParams.Options, transaction);

		// Paramétrage du bulkCopy
		// Table de destination
		bulkCopy.DestinationTableName = sqlBulkParams.DestinationTableName;
		// Règle le timeout sur le bulkCopy.
		bulkCopy.BatchSize = sqlBulkParams.BatchSize;
		bulkCopy.BulkCopyTimeout = sqlBulkParams.TimeOut;
		// Gestion du reporting de progression du bulkcopy (rows copied)
		_currentBulkCopyTableName = sqlBulkParams.DestinationTableName;
		bulkCopy.SqlRowsCopied += OnSqlRowsCopied;
		bulkCopy.NotifyAfter = sqlBulkParams.NotifyAfter;

		// Gestion des mappings entre source et destination.
		if (sqlBulkParams.Mappings is not null && sqlBulkParams.Mappings.Count > 0)
		{
			foreach (SqlBulkCopyColumnMapping columnMapping in sqlBulkParams.Mappings)
			{
				bulkCopy.ColumnMappings.Add(columnMapping);
			}
		}

		// Configuration terminé. On peut lancer le bulkCopy.
		try
		{
			// Reporting du Tick Progress.
			progress?.Report();

			// On rend disponible le TickProgress courant pour l'event-handler.
			_bulkCopyProgress = progress;

			// Copie effective des enregistrements.
			bulkCopy.WriteToServer(sqlBulkParams.SourceTable);
		}
		catch (Exception ex)
		{
			LogError(ex);
			// Freed here on error and at the end on success, since there is no finally block.
			FreeDbConnection(connection);
			return -1;
		}

		// On annule la référence au TickProgress courant.
		_bulkCopyProgress = null;

		// Info de debug.
		_currentBulkCopyTableName = string.Empty;

		// Reporting du Tick Progress.
		progress?.Report();

		// Terminé !
		FreeDbConnection(connection);
		return _bulkTotalRecords;
	}

	/// <summary>
	/// Synchronous twin of InternalCompactDatabaseAsync; the same per-mode steps, recovery-model
	/// switches and exception behaviour apply.
	/// </summary>
	protected override bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress? progress)
	{
		// https://www.sqlshack.com/how-to-shrink-the-sql-server-transaction-log/

		string dbName = DatabaseName;
		// Throws before any command runs if the log file name is empty, whatever the mode.
		string logFileName = LogFileName();

		CommandDefinition cmdRecoveryModeSimple = new(
			commandText: "ALTER DATABASE " + QuoteName(dbName) + " SET RECOVERY SIMPLE;",
			commandTimeout: shrinkTimeOut);

		// https://learn.microsoft.com/fr-fr/sql/t-sql/database-console-commands/dbcc-shrinkdatabase-transact-sql
		CommandDefinition cmdShrinkDatabase = new(
			commandText: "DBCC SHRINKDATABASE (" + QuoteName(dbName) + ");",
			commandTimeout: shrinkTimeOut);

		// https://learn.microsoft.com/fr-fr/sql/t-sql/database-console-commands/dbcc-shrinkfile-transact-sql
		CommandDefinition cmdShrinkLogFile = new(
			commandText: "DBCC SHRINKFILE (" + QuoteName(logFileName) + ", 1);",
			commandTimeout: shrinkTimeOut);

		CommandDefinition cmdRecoveryModeFull = new(
			commandText: "ALTER DATABASE " + QuoteName(dbName) + " SET RECOVERY FULL;",
			commandTimeout: shrinkTimeOut);

		LogInformation(GetDBFilesInfo(dbName));

		LogInformation("Début du compactage synchrone de la base {dbName} en mode '{shrinkMode}' avec un TimeOut de {TIMEOUT} secondes pour chaque commande.", dbName, shrinkMode, shrinkTimeOut);

		// Etapes pour le compactage.
		switch (shrinkMode)
		{
			// Four-step sequence; each Execute uses the shrinkTimeOut stored in its
			// CommandDefinition.
			case DatabaseShrinkMode.ShirnkDbShrinkFileRecoveryMode:
				progress?.Report();
				LogInformation("Comptage de la base {dbName} [1/4] : changement de mode de récupération de la base => Simple.", dbName);
				Execute(cmdRecoveryModeSimple);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [2/4] : exécution du compatactage de la base.", dbName);
				Execute(cmdShrinkDatabase);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [3/4] : exécution du compatactage du fichier de log.", dbName);
				Execute(cmdShrinkLogFile);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [4/4] : changement de mode de récupération de la base => Full.", dbName);
				Execute(cmdRecoveryModeFull);
				break;

			case DatabaseShrinkMode.ShirnkDbRecoveryMode:
				progress?.Report();
				LogInformation("Comptage de la base {dbName} [1/3] : changement de mode de récupération de la base => Simple.", dbName);
				Execute(cmdRecoveryModeSimple);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [2/3] : exécution du compatactage de la base.", dbName);
				Execute(cmdShrinkDatabase);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [3/3] : changement de mode de récupération de la base => Full.", dbName);
				Execute(cmdRecoveryModeFull);
				break;

			case DatabaseShrinkMode.ShirnkFileRecoveryMode:
				progress?.Report();
				LogInformation("Comptage de la base {dbName} [1/3] : changement de mode de récupération de la base => Simple.", dbName);
				Execute(cmdRecoveryModeSimple);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [2/3] : exécution du compatactage du fichier de log.", dbName);
				Execute(cmdShrinkLogFile);

				progress?.Report();
				LogInformation("Comptage de la base {dbName} [3/3] : changement de mode de récupération de la base => Full.", dbName);
				Execute(cmdRecoveryModeFull);
				break;

			// No commands run, but both file snapshots are still logged.
			case DatabaseShrinkMode.None:
				break;

			default:
				throw new InvalidOperationException($"Le mode de compactage '{shrinkMode}' n'est pas pris en charge.");
		}

		LogInformation("Le compactage synchrone de la base est terminé avec succès.", dbName);
		LogInformation(GetDBFilesInfo(dbName));

		return true;
	}

	/// <summary>
	/// Synchronous twin of GetDBFilesInfoAsync, with the same page-to-MB conversion and DbException
	/// fallback.
	/// </summary>
	private string GetDBFilesInfo(string dbName)
	{
		try
		{
			var dynamicFileInfo = Query("SELECT name, physical_name, size, type_desc FROM sys.database_files");

			// Calcul de l'espace total = somme des valeurs "size"
			StringBuilder sb = new();
			float totalSizeMB = 0;

			sb.AppendLine(CultureInfo.InvariantCulture, $"Etat des fichiers de la base de données {dbName} :");
			foreach (dynamic f in dynamicFileInfo)
			{
				// For example, 256 pages × 8 / 1024 = 2 MB.
				float size = (float)f.size * 8f / 1024f;
				totalSizeMB += size;
				sb.Append(CultureInfo.InvariantCulture, $"=> {f.name} ({f.physical_name}) : {size.ToNumberString()} MB ({f.type_desc}).");
				sb.AppendLine();
			}

			float totalSizeGB = totalSizeMB / 1024f;

			sb.Append(CultureInfo.InvariantCulture, $"TOTAL : {totalSizeMB.ToNumberString()} MB ({totalSizeGB.ToNumberString(2)} GB) ");
			sb.AppendLine();

			return sb.ToString();
		}
		catch (DbException exc)
		{
			LogError(exc);
			return "Etat des fichiers de la base de données " + dbName + " : # ERROR #";
		}
	} /* GetDBFilesInfo() */
	#endregion SYNC METHODS "SAFE"
} /* Class SqlServerDapperWorker */
