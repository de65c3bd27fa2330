using System.Data;

namespace GallaTor.Data.Common;

/// <summary>
/// Types de bases de données connus du framework.
/// </summary>
public enum DatabaseType
{
	/// <summary>
	/// Type non renseigné.
	/// </summary>
	None = 0,

	/// <summary>
	/// Microsoft SQL Server.
	/// </summary>
	SqlServer = 1,
}

/// <summary>
/// Paramètres de connexion à une base de données.
/// </summary>
public interface IDbSettings
{
	/// <summary>
	/// Type de la base de données visée par ces paramètres.
	/// </summary>
	DatabaseType DatabaseType { get; }
}

/// <summary>
/// Exception levée lorsque des paramètres sont destinés à un autre type de base de données.
/// </summary>
public sealed class DbSettingsMismatchException(DatabaseType expected, DatabaseType actual)
	: Exception($"Les paramètres fournis concernent une base de données de type '{actual}' alors que le type '{expected}' est attendu.")
{
	/// <summary>
	/// Type de base de données attendu.
	/// </summary>
	public DatabaseType Expected { get; } = expected;

	/// <summary>
	/// Type de base de données des paramètres reçus.
	/// </summary>
	public DatabaseType Actual { get; } = actual;

	/// <summary>
	/// Lève l'exception si les paramètres ne concernent pas le type de base de données attendu.
	/// </summary>
	/// <param name="expected">Type attendu.</param>
	/// <param name="settings">Paramètres à contrôler.</param>
	public static void ThrowIfMismatch(DatabaseType expected, IDbSettings settings)
	{
		ArgumentNullException.ThrowIfNull(settings);

		if (settings.DatabaseType != expected)
		{
			throw new DbSettingsMismatchException(expected, settings.DatabaseType);
		}
	}
}

/// <summary>
/// Chaîne de connexion à une base de données.
/// </summary>
public interface IDbConnectionString
{
	/// <summary>
	/// Nom de la base de données.
	/// </summary>
	string DatabaseName { get; }

	/// <summary>
	/// Retourne la chaîne de connexion utilisable.
	/// </summary>
	string GetConnectionString();

	/// <summary>
	/// Retourne la chaîne de connexion sans les informations d'identification, pour les logs.
	/// </summary>
	string GetSecuredConnectionStringForLog();
}

/// <summary>
/// Registre des chaînes de connexion des bases de données de l'application.
/// </summary>
public interface IDbStore
{
	/// <summary>
	/// Retourne la chaîne de connexion de la base identifiée, ou <see langword="null"/> si elle est inconnue.
	/// </summary>
	IDbConnectionString? CnxString(DBId dbId);
}

/// <summary>
/// Registre des chaînes de connexion que l'application renseigne au démarrage.
/// </summary>
public sealed class DbStore : IDbStore
{
	private readonly Dictionary<DBId, IDbConnectionString> _cnxStrings = [];

	/// <summary>
	/// Enregistre (ou remplace) la chaîne de connexion d'une base de données.
	/// </summary>
	public void Add(DBId dbId, IDbConnectionString cnxString)
	{
		ArgumentNullException.ThrowIfNull(cnxString);
		_cnxStrings[dbId] = cnxString;
	}

	/// <inheritdoc />
	public IDbConnectionString? CnxString(DBId dbId) => _cnxStrings.GetValueOrDefault(dbId);
}

/// <summary>
/// Formatage des dates pour le moteur de base de données.
/// </summary>
public interface IDbDateFormatting
{
	/// <summary>
	/// Format .NET des dates attendu par le moteur.
	/// </summary>
	string DBDateFormat { get; }

	/// <summary>
	/// Formate une date et une heure.
	/// </summary>
	string FormatSqlDate(int year, int month, int day, int hour, int minute, int second);

	/// <summary>
	/// Formate une date (à minuit).
	/// </summary>
	string FormatSqlDate(int year, int month, int day);

	/// <summary>
	/// Formate une date.
	/// </summary>
	string FormatSqlDate(DateTime dt);
}

/// <summary>
/// Modes de compactage d'une base de données.
/// </summary>
public enum DatabaseShrinkMode
{
	/// <summary>
	/// Aucun compactage.
	/// </summary>
	None = 0,

	/// <summary>
	/// Mode de récupération simple, compactage de la base et du fichier de log, puis mode complet.
	/// </summary>
	ShirnkDbShrinkFileRecoveryMode = 1,

	/// <summary>
	/// Mode de récupération simple, compactage de la base, puis mode complet.
	/// </summary>
	ShirnkDbRecoveryMode = 2,

	/// <summary>
	/// Mode de récupération simple, compactage du fichier de log, puis mode complet.
	/// </summary>
	ShirnkFileRecoveryMode = 3,

	/// <summary>
	/// Compactage complet pour libérer l'espace (identique à <see cref="ShirnkDbShrinkFileRecoveryMode"/>).
	/// </summary>
	PackToFreeSpace = ShirnkDbShrinkFileRecoveryMode,
}

/// <summary>
/// Actions d'une clé étrangère sur mise à jour ou suppression.
/// </summary>
public enum ForeignKeyAction
{
	/// <summary>
	/// Aucune action.
	/// </summary>
	NoAction,

	/// <summary>
	/// Propagation.
	/// </summary>
	Cascade,

	/// <summary>
	/// Mise à NULL.
	/// </summary>
	SetNull,

	/// <summary>
	/// Mise à la valeur par défaut.
	/// </summary>
	SetDefault,
}

/// <summary>
/// Traduction des actions de clé étrangère en SQL.
/// </summary>
public static class ForeignKeyHelper
{
	/// <summary>
	/// Retourne le mot-clé SQL de l'action.
	/// </summary>
	public static string GiveSqlAction(ForeignKeyAction action) => action switch
	{
		ForeignKeyAction.NoAction => "NO ACTION",
		ForeignKeyAction.Cascade => "CASCADE",
		ForeignKeyAction.SetNull => "SET NULL",
		ForeignKeyAction.SetDefault => "SET DEFAULT",
		_ => throw new ArgumentOutOfRangeException(nameof(action), action, "Action de clé étrangère inconnue."),
	};
}

/// <summary>
/// Constantes partagées par les couches d'accès aux données.
/// </summary>
public static class DataConstants
{
	/// <summary>
	/// Préfixe d'une entrée de file de mise à jour qui décrit un BulkCopy.
	/// </summary>
	public const string BulkCopyKeyword = "BULKCOPY";

	/// <summary>
	/// Séparateur entre le mot-clé et les paramètres sérialisés.
	/// </summary>
	public const string Separator = "::";
}

/// <summary>
/// Version d'une base de données.
/// </summary>
/// <param name="Version">Numéro de version.</param>
public sealed record VersionDb(int Version) : IComparable<VersionDb>
{
	/// <summary>
	/// Aucune version enregistrée dans la base.
	/// </summary>
	public static readonly VersionDb None = new(0);

	/// <summary>
	/// Version inconnue.
	/// </summary>
	public static readonly VersionDb Unknown = new(-1);

	/// <inheritdoc />
	public int CompareTo(VersionDb? other) => other is null ? 1 : Version.CompareTo(other.Version);

	/// <summary>
	/// Retourne le numéro de version.
	/// </summary>
	public override string ToString() => Version.ToString(System.Globalization.CultureInfo.InvariantCulture);

	public static bool operator <(VersionDb left, VersionDb right) => left.CompareTo(right) < 0;

	public static bool operator >(VersionDb left, VersionDb right) => left.CompareTo(right) > 0;

	public static bool operator <=(VersionDb left, VersionDb right) => left.CompareTo(right) <= 0;

	public static bool operator >=(VersionDb left, VersionDb right) => left.CompareTo(right) >= 0;
}

/// <summary>
/// Paramètres d'un BulkCopy dont la source est une requête sur une autre base.
/// </summary>
public class BaseQueryBulkCopyParams
{
	/// <summary>
	/// Base de données source (résolue par <see cref="IDbStore"/>).
	/// </summary>
	public DBId SourceDBId { get; set; }

	/// <summary>
	/// Requête de comptage des enregistrements source.
	/// </summary>
	public string SourceSqlCountCommand { get; set; } = string.Empty;

	/// <summary>
	/// Requête de lecture des enregistrements source.
	/// </summary>
	public string SourceSqlReaderCommand { get; set; } = string.Empty;

	/// <summary>
	/// Table de destination.
	/// </summary>
	public string DestinationTableName { get; set; } = string.Empty;

	/// <summary>
	/// Nombre d'enregistrements par lot.
	/// </summary>
	public int BatchSize { get; set; }

	/// <summary>
	/// Nombre d'enregistrements entre deux notifications de progression.
	/// </summary>
	public int NotifyAfter { get; set; }

	/// <summary>
	/// Délai maximum en secondes (0 : illimité).
	/// </summary>
	public int TimeOut { get; set; }
}

/// <summary>
/// Paramètres d'un BulkCopy dont la source est une <see cref="DataTable"/>.
/// </summary>
public class BaseDataTableBulkCopyParams
{
	/// <summary>
	/// Table source en mémoire.
	/// </summary>
	public DataTable SourceTable { get; set; } = new();

	/// <summary>
	/// Table de destination.
	/// </summary>
	public string DestinationTableName { get; set; } = string.Empty;

	/// <summary>
	/// Nombre d'enregistrements par lot.
	/// </summary>
	public int BatchSize { get; set; }

	/// <summary>
	/// Nombre d'enregistrements entre deux notifications de progression.
	/// </summary>
	public int NotifyAfter { get; set; }

	/// <summary>
	/// Délai maximum en secondes (0 : illimité).
	/// </summary>
	public int TimeOut { get; set; }
}
