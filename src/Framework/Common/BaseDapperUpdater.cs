using Dapper;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GallaTor.Data.Common;

/// <summary>
/// Base des programmes de mise à jour d'une base de données vers une version : les commandes sont
/// d'abord toutes mises en file, puis exécutées dans une seule transaction.
/// </summary>
public abstract class BaseDapperUpdater
{
	private readonly Queue<(string Sql, string? StartMessage, string? EndMessage)> _commands = new();
	private readonly Queue<string> _additionnalCommands = new();
	private readonly ILogger _logger;
	private DapperDBWorker? _db;

	/// <summary>
	/// Initialise le programme de mise à jour.
	/// </summary>
	/// <param name="dbUid">Identifiant de la base de données.</param>
	/// <param name="serviceProvider">Fournisseur de services.</param>
	protected BaseDapperUpdater(DBId dbUid, IServiceProvider serviceProvider)
	{
		ArgumentNullException.ThrowIfNull(serviceProvider);

		DbUid = dbUid;
		_logger = serviceProvider.GetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;
	}

	/// <summary>
	/// Identifiant de la base de données.
	/// </summary>
	public DBId DbUid { get; }

	/// <summary>
	/// Worker de la base, fourni par l'upgrader.
	/// </summary>
	protected DapperDBWorker DB => _db ?? throw new InvalidOperationException("Le programme de mise à jour n'est rattaché à aucune base de données.");

	/// <summary>
	/// Version à laquelle ce programme amène la base.
	/// </summary>
	public VersionDb NewVersion { get; private set; } = VersionDb.Unknown;

	/// <summary>
	/// Met une commande en file, avec des messages facultatifs écrits avant et après son exécution.
	/// </summary>
	protected void Enqueue(string sql, string? startMessage = null, string? endMessage = null)
	{
		ArgumentNullException.ThrowIfNull(sql);
		_commands.Enqueue((sql, startMessage, endMessage));
	}

	/// <summary>
	/// Met en file une commande à exécuter après la validation de la transaction.
	/// </summary>
	protected void EnqueueAdditionnalCommand(string sql)
	{
		ArgumentNullException.ThrowIfNull(sql);
		_additionnalCommands.Enqueue(sql);
	}

	/// <summary>
	/// Met en file les commandes de mise à jour propres à cette version.
	/// </summary>
	protected abstract void EnqueueCommands();

	/// <summary>
	/// Met en file les commandes qui enregistrent la nouvelle version dans la base.
	/// </summary>
	protected virtual void AddVersionUpdateCommands()
	{
	}

	/// <summary>
	/// Formate une valeur pour l'écrire dans une commande SQL.
	/// </summary>
	protected abstract string SqlFormat(object? data);

	/// <summary>
	/// Exécuté après la validation de la transaction.
	/// </summary>
	/// <returns><see langword="true"/> si tout s'est bien passé.</returns>
	protected virtual bool ExecuteCodeAfterCommit() => true;

	/// <summary>
	/// Exécute, hors transaction, les commandes mises en file pour après la validation.
	/// </summary>
	protected void ExecuteAdditionnalQueuedCommands()
	{
		while (_additionnalCommands.TryDequeue(out string? sql))
		{
			_logger.LogDebug("Commande additionnelle : {Sql}", sql);
			DB.Execute(new CommandDefinition(sql));
		}
	}

	/// <summary>
	/// Met la base à jour : mise en file, exécution dans une transaction, validation puis
	/// <see cref="ExecuteCodeAfterCommit"/>. Un échec annule la transaction.
	/// </summary>
	/// <param name="db">Worker de la base.</param>
	/// <param name="newVersion">Version visée.</param>
	/// <param name="runBulkCopy">Exécute une entrée BulkCopy (paramètres JSON) ; <see langword="false"/> en cas d'échec.</param>
	/// <returns><see langword="true"/> si la mise à jour a réussi.</returns>
	internal bool Run(DapperDBWorker db, VersionDb newVersion, Func<string, bool> runBulkCopy)
	{
		_db = db;
		NewVersion = newVersion;
		_commands.Clear();
		_additionnalCommands.Clear();
		string bulkCopyPrefix = DataConstants.BulkCopyKeyword + DataConstants.Separator;

		_logger.LogInformation("Mise à jour de la base {DatabaseName} vers la version {Version}.", db.DatabaseName, newVersion);
		try
		{
			EnqueueCommands();
			AddVersionUpdateCommands();

			db.BeginTransaction();
			while (_commands.TryDequeue(out var command))
			{
				if (!string.IsNullOrEmpty(command.StartMessage))
				{
					_logger.LogInformation("{Message}", command.StartMessage);
				}

				if (command.Sql.StartsWith(bulkCopyPrefix, StringComparison.Ordinal))
				{
					if (!runBulkCopy(command.Sql[bulkCopyPrefix.Length..]))
					{
						throw new InvalidOperationException("Le BulkCopy de la mise à jour a échoué.");
					}
				}
				else
				{
					_logger.LogDebug("Commande : {Sql}", command.Sql);
					db.Execute(new CommandDefinition(command.Sql));
				}

				if (!string.IsNullOrEmpty(command.EndMessage))
				{
					_logger.LogInformation("{Message}", command.EndMessage);
				}
			}

			db.CommitTransaction();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "La mise à jour de la base {DatabaseName} vers la version {Version} a échoué et a été annulée : {Message}", db.DatabaseName, newVersion, ex.Message);
			if (db.Transaction is not null)
			{
				db.RollbackTransaction();
			}

			return false;
		}

		if (!ExecuteCodeAfterCommit())
		{
			_logger.LogError("Les traitements suivant la mise à jour de la base {DatabaseName} vers la version {Version} ont échoué.", db.DatabaseName, newVersion);
			return false;
		}

		_logger.LogInformation("La base {DatabaseName} est en version {Version}.", db.DatabaseName, newVersion);
		return true;
	}
}
