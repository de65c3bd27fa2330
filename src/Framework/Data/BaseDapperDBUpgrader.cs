using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

using Dapper;

using GallaTor.Data.Common;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GallaTor.Data;

/// <summary>
/// Base des upgraders : exécute, dans l'ordre, les programmes de mise à jour des versions
/// supérieures à celle de la base, puis recompile les modules SQL quand c'est pris en charge.
/// </summary>
/// <typeparam name="TWorker">Worker de la base.</typeparam>
/// <typeparam name="TUpdater">Base des programmes de mise à jour.</typeparam>
/// <typeparam name="U">Paramètres des BulkCopy mis en file.</typeparam>
public abstract class BaseDapperDBUpgrader<TWorker, TUpdater, U>
	where TWorker : DapperDBWorker
	where TUpdater : BaseDapperUpdater
	where U : BaseQueryBulkCopyParams
{
	/// <summary>
	/// Relecture des paramètres de BulkCopy mis en file : une correspondance de colonnes désignée
	/// par son nom s'écrit avec un ordinal à -1, qui n'est pas relu.
	/// </summary>
	private static readonly JsonSerializerOptions BulkCopyJsonOptions = new()
	{
		TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { SkipUnsetOrdinals } },
	};

	private readonly IServiceProvider _services;
	private readonly int _defaultTimeOut;
	private readonly VersionDbDictionary _versions;

	/// <summary>
	/// Initialise l'upgrader ; le worker est créé à partir de la chaîne de connexion que
	/// <see cref="IDbStore"/> donne pour <paramref name="dbUid"/>.
	/// </summary>
	protected BaseDapperDBUpgrader(DBId dbUid, IServiceProvider serviceProvider, int defaultTimeOut, VersionDbDictionary dbDic)
	{
		ArgumentNullException.ThrowIfNull(serviceProvider);
		ArgumentNullException.ThrowIfNull(dbDic);

		DbUid = dbUid;
		_services = serviceProvider;
		_defaultTimeOut = defaultTimeOut;
		_versions = dbDic;
		Logger = serviceProvider.GetService<ILoggerFactory>()?.CreateLogger(GetType()) ?? NullLogger.Instance;

		IDbConnectionString? cnxString = serviceProvider.GetService<IDbStore>()?.CnxString(dbUid);
		DB = cnxString is null ? null : ActivatorUtilities.CreateInstance<TWorker>(serviceProvider, cnxString);
	}

	/// <summary>
	/// Identifiant de la base de données.
	/// </summary>
	public DBId DbUid { get; }

	/// <summary>
	/// Worker de la base, ou <see langword="null"/> si l'application ne connaît pas cette base.
	/// </summary>
	protected TWorker? DB { get; }

	protected ILogger Logger { get; }

	/// <summary>
	/// Commandes de recompilation des modules SQL.
	/// </summary>
	protected Queue<SqlCheckCommand> SqlCheckCommands { get; } = new();

	/// <summary>
	/// Indique si la recompilation des modules est prise en charge.
	/// </summary>
	public virtual bool InternalSupportsModuleCheck() => false;

	/// <summary>
	/// Remplit <see cref="SqlCheckCommands"/>.
	/// </summary>
	protected virtual void FillSqlCheckCommands()
	{
	}

	/// <summary>
	/// Met la base à niveau. S'arrête au premier programme de mise à jour qui échoue.
	/// </summary>
	/// <returns><see langword="true"/> si toutes les mises à jour ont réussi.</returns>
	public bool Upgrade()
	{
		if (DB is null)
		{
			Logger.LogError("La base de données {DbUid} n'est pas connue de l'application : la mise à niveau est impossible.", DbUid);
			return false;
		}

		VersionDb current = DB.DatabaseVersion;
		Logger.LogInformation("La base {DatabaseName} est en version {Version}.", DB.DatabaseName, current);

		foreach (KeyValuePair<VersionDb, Type> version in _versions.Where(v => v.Key > current).OrderBy(v => v.Key))
		{
			TUpdater updater = (TUpdater)ActivatorUtilities.CreateInstance(_services, version.Value, DbUid);
			if (!updater.Run(DB, version.Key, RunBulkCopy))
			{
				return false;
			}
		}

		if (InternalSupportsModuleCheck())
		{
			FillSqlCheckCommands();
			while (SqlCheckCommands.TryDequeue(out SqlCheckCommand? check))
			{
				try
				{
					DB.Execute(new CommandDefinition(check.Command, commandTimeout: _defaultTimeOut));
					Logger.LogDebug("Le module {Name} ({Type}) a été recompilé.", check.Name, check.Type);
				}
				catch (Exception ex)
				{
					Logger.LogError(ex, "La recompilation du module {Name} ({Type}) a échoué : {Message}", check.Name, check.Type, ex.Message);
				}
			}
		}

		return true;
	}

	private bool RunBulkCopy(string json)
	{
		U bulkParams = JsonSerializer.Deserialize<U>(json, BulkCopyJsonOptions) ?? throw new InvalidOperationException("Les paramètres du BulkCopy sont vides.");
		return DB!.BulkCopy(bulkParams) >= 0;
	}

	private static void SkipUnsetOrdinals(JsonTypeInfo typeInfo)
	{
		foreach (JsonPropertyInfo property in typeInfo.Properties.Where(p => p.PropertyType == typeof(int) && p.Name.EndsWith("Ordinal", StringComparison.Ordinal) && p.Set is not null))
		{
			Action<object, object?> set = property.Set!;
			property.Set = (target, value) =>
			{
				if (value is int ordinal && ordinal >= 0)
				{
					set(target, value);
				}
			};
		}
	}
}
