using GallaTor.Data.Common;

namespace GallaTor.Data;

/// <summary>
/// Identifiant d'une base de données de l'application (clé de <see cref="IDbStore"/>).
/// </summary>
/// <param name="Id">Identifiant.</param>
public readonly record struct DBId(string Id)
{
	/// <summary>
	/// Retourne l'identifiant.
	/// </summary>
	public override string ToString() => Id;
}

/// <summary>
/// Versions d'une base de données, chacune associée au type du programme de mise à jour qui y amène la base.
/// </summary>
public sealed class VersionDbDictionary : Dictionary<VersionDb, Type>
{
}

/// <summary>
/// Types de modules SQL vérifiés par l'upgrader.
/// </summary>
public enum SqlModuleType
{
	/// <summary>
	/// Procédure stockée.
	/// </summary>
	StoredProcedure,

	/// <summary>
	/// Vue.
	/// </summary>
	View,

	/// <summary>
	/// Fonction.
	/// </summary>
	Function,
}

/// <summary>
/// Commande de recompilation d'un module SQL.
/// </summary>
/// <param name="name">Nom du module (schéma.nom).</param>
/// <param name="type">Type du module.</param>
/// <param name="command">Commande SQL à exécuter.</param>
public class SqlCheckCommand(string name, SqlModuleType type, string command)
{
	/// <summary>
	/// Nom du module (schéma.nom).
	/// </summary>
	public string Name { get; } = name;

	/// <summary>
	/// Type du module.
	/// </summary>
	public SqlModuleType Type { get; } = type;

	/// <summary>
	/// Commande SQL à exécuter.
	/// </summary>
	public string Command { get; } = command;
}

/// <summary>
/// Base des chaînes de connexion : serveur, port, base et informations d'identification.
/// </summary>
public abstract class DbConnectionString : IDbConnectionString
{
	/// <summary>
	/// Initialise la chaîne de connexion à partir des paramètres (contrôlés par la classe dérivée).
	/// </summary>
	/// <param name="settings">Paramètres de connexion.</param>
	protected DbConnectionString(IDbSettings settings)
	{
	}

	/// <summary>
	/// Nom du serveur.
	/// </summary>
	public string DBServerName { get; private set; } = string.Empty;

	/// <summary>
	/// Port du serveur.
	/// </summary>
	public int DBServerPort { get; private set; }

	/// <inheritdoc />
	public string DatabaseName { get; private set; } = string.Empty;

	/// <summary>
	/// Utilisateur de connexion.
	/// </summary>
	public string DBUser { get; private set; } = string.Empty;

	/// <summary>
	/// Mot de passe de connexion.
	/// </summary>
	public string DBPassword { get; private set; } = string.Empty;

	/// <inheritdoc />
	public string GetConnectionString() => InternalGetConnectionString(false);

	/// <inheritdoc />
	public string GetSecuredConnectionStringForLog() => InternalGetConnectionString(true);

	protected void SetDBServerName(string value) => DBServerName = value ?? string.Empty;

	protected void SetDBServerPort(int value) => DBServerPort = value;

	protected void SetDatabaseName(string value) => DatabaseName = value ?? string.Empty;

	protected void SetDBUser(string value) => DBUser = value ?? string.Empty;

	protected void SetDBPassword(string value) => DBPassword = value ?? string.Empty;

	/// <summary>
	/// Lit un booléen écrit "True" ou "False", quelle que soit la casse ; toute autre valeur donne <see langword="false"/>.
	/// </summary>
	protected static bool ParseBool(string value) => bool.TryParse(value?.Trim(), out bool result) && result;

	/// <summary>
	/// Construit la chaîne de connexion ; <paramref name="secured"/> masque les informations d'identification.
	/// </summary>
	protected abstract string InternalGetConnectionString(bool secured);
}
