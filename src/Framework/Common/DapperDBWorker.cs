using System.Data;
using System.Data.Common;
using System.Globalization;

using Dapper;

using GallaTor.Monitoring;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GallaTor.Data.Common;

/// <summary>
/// Base des classes d'accès à une base de données par Dapper : connexions (ouverture avec
/// plusieurs tentatives, validation, vérification de la base), transaction, requêtes, BulkCopy,
/// compactage et version de la base.
/// </summary>
public abstract class DapperDBWorker
{
	/// <summary>
	/// Nombre de tentatives d'ouverture d'une connexion.
	/// </summary>
	private const int MaxOpenAttempts = 3;

	private readonly IDbConnectionString _cnx;
	private readonly ILogger _logger;
	private string? _dbDateFormat;
	private bool _dbAvailable;
	private bool _checkingAvailability;
	private bool _connectionValidated;
	private bool _validationSuspended;

	/// <summary>
	/// Initialise le worker.
	/// </summary>
	/// <param name="databaseType">Type de la base de données.</param>
	/// <param name="cnx">Chaîne de connexion.</param>
	/// <param name="services">Fournisseur de services (logs, registre des bases).</param>
	/// <param name="defaultTimeOut">Délai par défaut des commandes, en secondes.</param>
	/// <param name="schema">Schéma par défaut.</param>
	protected DapperDBWorker(DatabaseType databaseType, IDbConnectionString cnx, IServiceProvider services, int defaultTimeOut, string schema)
	{
		ArgumentNullException.ThrowIfNull(cnx);
		ArgumentNullException.ThrowIfNull(services);

		_cnx = cnx;
		Services = services;
		DefaultTimeOut = defaultTimeOut;
		_logger = services.GetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;
	}

	/// <summary>
	/// Fournisseur de services de l'application.
	/// </summary>
	public IServiceProvider Services { get; }

	/// <summary>
	/// Délai par défaut des commandes, en secondes.
	/// </summary>
	public int DefaultTimeOut { get; }

	/// <summary>
	/// Nom de la base de données.
	/// </summary>
	public string DatabaseName => _cnx.DatabaseName;

	/// <summary>
	/// Transaction en cours, ou <see langword="null"/>.
	/// </summary>
	public IDbTransaction? Transaction { get; private set; }

	/// <summary>
	/// Indique si l'application a rendu ce worker accessible en lecture seule.
	/// </summary>
	public bool IsReadOnly { get; protected set; }

	/// <summary>
	/// Version de la base, lue à chaque appel.
	/// </summary>
	public VersionDb DatabaseVersion => FindDatabaseVersion();

	/// <summary>
	/// Date de la dernière mise à jour de la base, lue à chaque appel.
	/// </summary>
	public DateTime DatabaseUpdateDate => FindDatabaseUpdateDate();

	/// <summary>
	/// Nom de la propriété de la base qui porte sa version.
	/// </summary>
	public virtual string DatabaseVersionPropertyName => "DatabaseVersion";

	/// <summary>
	/// Nom de la propriété de la base qui porte la date de sa dernière mise à jour.
	/// </summary>
	public virtual string DatabaseUpdateDatePropertyName => "DatabaseUpdateDate";

	/// <summary>
	/// Format des dates du moteur, obtenu une seule fois.
	/// </summary>
	protected string InternalDbDateFormat => _dbDateFormat ??= GiveDbDateFormat();

	#region LOGS

	protected void LogTrace(string template, params object?[] args) => _logger.LogTrace(template, args);

	protected void LogDebug(string template, params object?[] args) => _logger.LogDebug(template, args);

	protected void LogInformation(string template, params object?[] args) => _logger.LogInformation(template, args);

	protected void LogWarning(string template, params object?[] args) => _logger.LogWarning(template, args);

	protected void LogError(string template, params object?[] args) => _logger.LogError(template, args);

	protected void LogError(Exception exception) => _logger.LogError(exception, "{Message}", exception?.Message);

	#endregion LOGS

	#region CONNEXIONS

	/// <summary>
	/// Retourne la connexion de la transaction en cours, sinon une nouvelle connexion ouverte et validée.
	/// </summary>
	public IDbConnection GetDbConnection()
	{
		if (Transaction?.Connection is { } transactionCnx)
		{
			return transactionCnx;
		}

		string cnxString = _cnx.GetConnectionString();
		for (int attempt = 1; ; attempt++)
		{
			IDbConnection dbCnx = CreateDbConnection(cnxString);
			try
			{
				dbCnx.Open();
			}
			catch (Exception ex)
			{
				OnConnectionOpenFailed(dbCnx, ex, attempt, MaxOpenAttempts);
				dbCnx.Dispose();
				if (attempt >= MaxOpenAttempts)
				{
					throw;
				}

				Thread.Sleep(100 * attempt);
				continue;
			}

			if (_validationSuspended || _connectionValidated)
			{
				return dbCnx;
			}

			try
			{
				dbCnx.ExecuteScalar("SELECT 1;", commandTimeout: DefaultTimeOut);
				_connectionValidated = true;
				return dbCnx;
			}
			catch (Exception ex)
			{
				OnConnectionValidationFailed(dbCnx, ex);
				dbCnx.Dispose();
				throw;
			}
		}
	}

	/// <summary>
	/// Version asynchrone de <see cref="GetDbConnection"/>.
	/// </summary>
	public async Task<IDbConnection> GetDbConnectionAsync(CancellationToken cancellationToken = default)
	{
		if (Transaction?.Connection is { } transactionCnx)
		{
			return transactionCnx;
		}

		string cnxString = _cnx.GetConnectionString();
		for (int attempt = 1; ; attempt++)
		{
			IDbConnection dbCnx = await CreateDbConnectionAsync(cnxString, cancellationToken);
			try
			{
				await ((DbConnection)dbCnx).OpenAsync(cancellationToken);
			}
			catch (Exception ex)
			{
				await OnConnectionOpenFailedAsync(dbCnx, ex, attempt, MaxOpenAttempts, cancellationToken);
				dbCnx.Dispose();
				if (attempt >= MaxOpenAttempts)
				{
					throw;
				}

				await Task.Delay(100 * attempt, cancellationToken);
				continue;
			}

			if (_validationSuspended || _connectionValidated)
			{
				return dbCnx;
			}

			try
			{
				await dbCnx.ExecuteScalarAsync(new CommandDefinition("SELECT 1;", commandTimeout: DefaultTimeOut, cancellationToken: cancellationToken));
				_connectionValidated = true;
				return dbCnx;
			}
			catch (Exception ex)
			{
				await OnConnectionValidationFailedAsync(dbCnx, ex, cancellationToken);
				dbCnx.Dispose();
				throw;
			}
		}
	}

	/// <summary>
	/// Ferme une connexion, sauf celle de la transaction en cours.
	/// </summary>
	public void FreeDbConnection(IDbConnection? dbCnx)
	{
		if (dbCnx is null || (Transaction is not null && ReferenceEquals(dbCnx, Transaction.Connection)))
		{
			return;
		}

		dbCnx.Dispose();
	}

	/// <summary>
	/// Vérifie (et crée au besoin) la base de données tant que cette vérification n'a pas réussi une fois.
	/// </summary>
	protected void CheckDBAvailability()
	{
		if (_dbAvailable || _checkingAvailability)
		{
			return;
		}

		_checkingAvailability = true;
		try
		{
			_dbAvailable = CheckAndCreateDatabase(_cnx);
		}
		finally
		{
			_checkingAvailability = false;
		}

		if (!_dbAvailable)
		{
			LogWarning("La base de données {DatabaseName} n'a pas pu être vérifiée ; l'ouverture de la connexion va être tentée.", DatabaseName);
		}
	}

	/// <summary>
	/// Version asynchrone de <see cref="CheckDBAvailability"/>.
	/// </summary>
	protected async Task CheckDBAvailabilityAsync(CancellationToken cancellationToken = default)
	{
		if (_dbAvailable || _checkingAvailability)
		{
			return;
		}

		_checkingAvailability = true;
		try
		{
			_dbAvailable = await CheckAndCreateDatabaseAsync(_cnx, cancellationToken);
		}
		finally
		{
			_checkingAvailability = false;
		}

		if (!_dbAvailable)
		{
			LogWarning("La base de données {DatabaseName} n'a pas pu être vérifiée ; l'ouverture de la connexion va être tentée.", DatabaseName);
		}
	}

	/// <summary>
	/// Oublie l'état mémorisé des connexions : la prochaine est de nouveau vérifiée et validée.
	/// </summary>
	protected void ResetConnectionState()
	{
		_dbAvailable = false;
		_connectionValidated = false;
	}

	protected void SuspendConnectionValidation() => _validationSuspended = true;

	protected void ResumeConnectionValidation() => _validationSuspended = false;

	/// <summary>
	/// Partie commune, après la création de la base : reprend la validation et s'assure que la base répond.
	/// </summary>
	protected virtual bool CheckAndCreateDatabase(IDbConnectionString cnxString)
	{
		ResumeConnectionValidation();
		IDbConnection? dbCnx = null;
		try
		{
			dbCnx = GetDbConnection();
			return true;
		}
		catch (Exception ex)
		{
			LogError(ex);
			return false;
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}
	}

	/// <summary>
	/// Version asynchrone de <see cref="CheckAndCreateDatabase(IDbConnectionString)"/>.
	/// </summary>
	protected virtual async Task<bool> CheckAndCreateDatabaseAsync(IDbConnectionString cnxString, CancellationToken cancellationToken)
	{
		ResumeConnectionValidation();
		IDbConnection? dbCnx = null;
		try
		{
			dbCnx = await GetDbConnectionAsync(cancellationToken);
			return true;
		}
		catch (Exception ex)
		{
			LogError(ex);
			return false;
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}
	}

	protected abstract IDbConnection CreateDbConnection(string cnxString);

	protected abstract Task<IDbConnection> CreateDbConnectionAsync(string cnxString, CancellationToken cancellationToken);

	protected abstract void OnConnectionOpenFailed(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts);

	protected abstract Task OnConnectionOpenFailedAsync(IDbConnection dbCnx, Exception exception, int attempt, int maxAttempts, CancellationToken cancellationToken);

	protected abstract void OnConnectionValidationFailed(IDbConnection dbCnx, Exception exception);

	protected abstract Task OnConnectionValidationFailedAsync(IDbConnection dbCnx, Exception exception, CancellationToken cancellationToken);

	protected abstract DbCommand CreateDbCommand(IDbConnection dbCnx, CommandDefinition command);

	#endregion CONNEXIONS

	#region TRANSACTIONS

	/// <summary>
	/// Ouvre une transaction sur une nouvelle connexion.
	/// </summary>
	public void BeginTransaction()
	{
		if (Transaction is not null)
		{
			throw new InvalidOperationException("Une transaction est déjà en cours.");
		}

		IDbConnection dbCnx = GetDbConnection();
		Transaction = dbCnx.BeginTransaction();
	}

	/// <summary>
	/// Valide la transaction en cours et libère sa connexion.
	/// </summary>
	public void CommitTransaction() => EndTransaction(true);

	/// <summary>
	/// Annule la transaction en cours et libère sa connexion.
	/// </summary>
	public void RollbackTransaction() => EndTransaction(false);

	private void EndTransaction(bool commit)
	{
		IDbTransaction transaction = Transaction ?? throw new InvalidOperationException("Aucune transaction n'est en cours.");
		IDbConnection? dbCnx = transaction.Connection;
		try
		{
			if (commit)
			{
				transaction.Commit();
			}
			else if (dbCnx?.State == ConnectionState.Open)
			{
				transaction.Rollback();
			}
		}
		finally
		{
			Transaction = null;
			transaction.Dispose();
			dbCnx?.Dispose();
		}
	}

	#endregion TRANSACTIONS

	#region DONNEES

	private CommandDefinition WithDefaults(CommandDefinition command, CancellationToken cancellationToken = default) =>
		new(command.CommandText, command.Parameters, command.Transaction ?? Transaction, command.CommandTimeout ?? DefaultTimeOut, command.CommandType, command.Flags,
			cancellationToken == default ? command.CancellationToken : cancellationToken);

	/// <summary>
	/// Exécute une commande et retourne le nombre d'enregistrements affectés.
	/// </summary>
	public int Execute(CommandDefinition command)
	{
		IDbConnection? dbCnx = null;
		try
		{
			dbCnx = GetDbConnection();
			return dbCnx.Execute(WithDefaults(command));
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}
	}

	/// <summary>
	/// Version asynchrone de <see cref="Execute(CommandDefinition)"/>.
	/// </summary>
	public async Task<int> ExecuteAsync(CommandDefinition command, CancellationToken cancellationToken = default)
	{
		IDbConnection? dbCnx = null;
		try
		{
			dbCnx = await GetDbConnectionAsync(cancellationToken);
			return await dbCnx.ExecuteAsync(WithDefaults(command, cancellationToken));
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}
	}

	/// <summary>
	/// Exécute une requête et retourne ses enregistrements.
	/// </summary>
	public IEnumerable<dynamic> Query(string sql, object? param = null)
	{
		IDbConnection? dbCnx = null;
		try
		{
			dbCnx = GetDbConnection();
			return dbCnx.Query(sql, param, Transaction, commandTimeout: DefaultTimeOut) ?? [];
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}
	}

	/// <summary>
	/// Version asynchrone de <see cref="Query(string, object?)"/>.
	/// </summary>
	public async Task<IEnumerable<dynamic>> QueryAsync(string sql, object? param = null, IDbTransaction? transaction = null, CancellationToken cancellationToken = default)
	{
		IDbConnection? dbCnx = null;
		try
		{
			dbCnx = await GetDbConnectionAsync(cancellationToken);
			return await dbCnx.QueryAsync(new CommandDefinition(sql, param, transaction ?? Transaction, DefaultTimeOut, cancellationToken: cancellationToken)) ?? [];
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}
	}

	/// <summary>
	/// Exécute une requête et retourne la première colonne du premier enregistrement.
	/// </summary>
	public T? ExecuteScalar<T>(string sql)
	{
		IDbConnection? dbCnx = null;
		try
		{
			dbCnx = GetDbConnection();
			return dbCnx.ExecuteScalar<T>(sql, null, Transaction, DefaultTimeOut);
		}
		finally
		{
			FreeDbConnection(dbCnx);
		}
	}

	/// <summary>
	/// Exécute une requête et retourne un lecteur ; sa fermeture libère la connexion (hors transaction).
	/// </summary>
	public IDataReader? ExecuteReader(string sql)
	{
		IDbConnection dbCnx = GetDbConnection();
		try
		{
			DbCommand command = CreateDbCommand(dbCnx, new CommandDefinition(sql, null, Transaction, DefaultTimeOut));
			return command.ExecuteReader(Transaction is null ? CommandBehavior.CloseConnection : CommandBehavior.Default);
		}
		catch
		{
			FreeDbConnection(dbCnx);
			throw;
		}
	}

	/// <summary>
	/// Refuse une opération d'écriture sur un worker en lecture seule.
	/// </summary>
	protected void ThrowIfDapperOperationNotAllowed(string operation, string caller)
	{
		if (IsReadOnly)
		{
			throw new InvalidOperationException($"L'opération '{operation}' demandée par {caller} n'est pas autorisée : la base de données {DatabaseName} est en lecture seule.");
		}
	}

	#endregion DONNEES

	#region BULK COPY ET COMPACTAGE

	public long BulkCopy(BaseQueryBulkCopyParams bulkParams, TickProgress? progress = null) => InternalBulkCopy(bulkParams, progress);

	public long BulkCopy(BaseDataTableBulkCopyParams bulkParams, TickProgress? progress = null) => InternalBulkCopy(bulkParams, progress);

	public Task<long> BulkCopyAsync(BaseQueryBulkCopyParams bulkParams, TickProgress? progress = null, CancellationToken cancellationToken = default) => InternalBulkCopyAsync(bulkParams, progress, cancellationToken);

	public Task<long> BulkCopyAsync(BaseDataTableBulkCopyParams bulkParams, TickProgress? progress = null, CancellationToken cancellationToken = default) => InternalBulkCopyAsync(bulkParams, progress, cancellationToken);

	public bool CompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress? progress = null) => InternalCompactDatabase(shrinkMode, shrinkTimeOut, progress);

	public Task<bool> CompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress? progress = null, CancellationToken cancellationToken = default) => InternalCompactDatabaseAsync(shrinkMode, shrinkTimeOut, progress, cancellationToken);

	protected abstract long InternalBulkCopy(BaseQueryBulkCopyParams bulkParams, TickProgress? progress);

	protected abstract long InternalBulkCopy(BaseDataTableBulkCopyParams bulkParams, TickProgress? progress);

	protected abstract Task<long> InternalBulkCopyAsync(BaseQueryBulkCopyParams bulkParams, TickProgress? progress, CancellationToken cancellationToken = default);

	protected abstract Task<long> InternalBulkCopyAsync(BaseDataTableBulkCopyParams bulkParams, TickProgress? progress, CancellationToken cancellationToken = default);

	protected abstract bool InternalCompactDatabase(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress? progress);

	protected abstract Task<bool> InternalCompactDatabaseAsync(DatabaseShrinkMode shrinkMode, int shrinkTimeOut, TickProgress? progress, CancellationToken cancellationToken = default);

	#endregion BULK COPY ET COMPACTAGE

	#region DATES ET VERSION

	/// <summary>
	/// Formate une date selon <see cref="InternalDbDateFormat"/> (culture invariante).
	/// </summary>
	protected string InternalFormatSqlDate(int year, int month, int day, int hour, int minute, int second) =>
		InternalFormatSqlDate(new DateTime(year, month, day, hour, minute, second, DateTimeKind.Unspecified));

	/// <summary>
	/// Formate une date selon <see cref="InternalDbDateFormat"/> (culture invariante).
	/// </summary>
	protected string InternalFormatSqlDate(DateTime dt) => dt.ToString(InternalDbDateFormat, CultureInfo.InvariantCulture);

	protected abstract string GiveDbDateFormat();

	protected abstract VersionDb FindDatabaseVersion();

	protected abstract DateTime FindDatabaseUpdateDate();

	#endregion DATES ET VERSION
}
