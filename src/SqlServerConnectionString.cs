using System.Data.Common;
using System.Globalization;
using System.Text;

namespace GallaTor.Data.SqlServer;

/// <summary>
/// Classe pour le calcul des chaînes de connexion pour SQL Server.
/// </summary>
public sealed class SqlServerConnectionString : DbConnectionString
{
    /// <summary>
    /// Construit une instance de la classe <see cref="SqlServerConnectionString"/> à partir
    /// d'un ensemble de paramètres.
    /// </summary>
    /// <param name="settings">
    /// Information de connexion à une base de données SQL Server.
    /// </param>
    /// <exception cref="ArgumentNullException"><paramref name="settings"/> est <see langword="null"/>.</exception>
    public SqlServerConnectionString(SqlServerDBSettings settings)
        : base(settings)
    {
        ArgumentNullException.ThrowIfNull(settings, nameof(settings));

        SetDBServerName(settings.Server);
        SetDBServerPort(settings.Port);
        // A null instance is stored as an empty string, so the builder falls back to writing the
        // server without an instance part.
        InstanceSqlServer = string.IsNullOrEmpty(settings.Instance) ? string.Empty : settings.Instance;
        SetDatabaseName(settings.Database);

        // A base utilisant une authentification de type Windows ?
        if (settings.TrustedConnection)
        {
            TrustedConnection = true;
        }
        else
        {
            // Non ...
            TrustedConnection = false;
            SetDBUser(settings.User);
            SetDBPassword(settings.Password);
        }

        // Autres paramètres.
        TrustServerCertificate = settings.TrustServerCertificate;
        AttachDatabaseFileName = settings.AttachDatabaseFileName;
        ConnectTimeout = settings.ConnectTimeout;
        Pooling = settings.Pooling;
        MaxPoolSize = settings.MaxPoolSize;
        LoadBalanceTimeout = settings.LoadBalanceTimeout;
        Encrypt = settings.Encrypt;
    }

    /// <summary>
    /// Obtient le nom ou le chemin d'accès à un fichier qui peut être attaché en tant que base de données
    /// </summary>
    internal string AttachDatabaseFileName { get; private set; }

    /// <summary>
    /// Obtient le nom d'instance de la base de données SQLServer.
    /// </summary>
    internal string InstanceSqlServer { get; private set; }

    /// <summary>
    /// Obtient une valeur qui indique si la connexion est de type Windows Standard.
    /// </summary>
    internal bool TrustedConnection { get; private set; }

    /// <summary>
    /// Obtient un flag indiquant s'il faut faire confiance au certificat racine.
    /// </summary>
    internal bool TrustServerCertificate { get; private set; }

    /// <summary>
    /// <para>
    /// Un entier indiquant la durée, en secondes, de la tentative de connexion au serveur
    /// avant d'enclencher une erreur.
    /// </para>
    /// <para>
    /// Par défaut : <c>15 secondes</c>
    /// </para>
    /// </summary>
    internal int ConnectTimeout { get; private set; }

    /// <summary>
    /// <para>
    /// When this true, the SqlConnection object is drawn from the appropriate pool, or if necessary, is created and added to the appropriate pool. 
    /// </para>
    /// <para>
    /// This also determines if connection resetting should occur: 
    /// </para>
    /// <para>
    /// true – connections are pooled and connection resetting occurs. 
    /// </para>
    /// <para>
    /// false – connections aren't pooled so they are explicitly opened and connection resetting doesn't occur. 
    /// </para>
    /// <para>
    /// Default value: <c>true</c>
    /// </para>
    /// </summary>
    internal bool Pooling { get; private set; }

    /// <summary>
    /// <para>
    /// The maximum allowed number of connections in the pool associated with this SqlConnection when Pooling is true. 
    /// </para>
    /// <para>
    /// Default value: <c>100</c>
    /// </para>
    /// </summary>
    internal int MaxPoolSize { get; private set; }

    /// <summary>
    /// <para>
    /// The time, in seconds, to live (TTL) for a pooled connection. 
    /// </para>
    /// <para>
    /// A connection closed with this TTL is discarded by the pool moving it back to the pool only if its life time has exceeded TTL. 
    /// </para>
    /// <para>
    /// Default value: <c>300</c>
    /// </para>
    /// </summary>
    internal int LoadBalanceTimeout { get; private set; }

    /// <summary>
    /// <para>
    /// Chiffrement ou non des données de transfert.
    /// </para>
    /// <para>
    /// <c>true</c> by default.
    /// </para>
    /// </summary>
    internal bool Encrypt { get; private set; }

    /// <summary>
    /// Retourne la chaine de connexion (utilisée pour les bases Personal Edition) pour un serveur SQL Server à partir d'un ensemble de paramètres prédéfinis dans une applicaiton ASP.NET.
    /// </summary>
    /// <param name="sServeur">Nom du serveur SQL Server où se trouve la base de données.</param>
    /// <param name="iPort">Port de connexion du serveur SQL Server. Par défaut (0), est utilisé le port 1433.</param>
    /// <param name="sInstance">Instance du serveur SQL Server. Par défaut, correspondant à l'instance locale Personal Edition.</param>
    /// <param name="sDatabase">Nom de la base de données.</param>
    /// <param name="trustServerCertificate">Indique s'il faut faire confiance au certificat racine.</param>
    /// <returns>Renvoie la chaine de connexion à une base de données SQL Server.</returns>
    public static string BuildConnectionString(string sServeur, int iPort, string sInstance, string sDatabase, bool trustServerCertificate)
    {
        return BuildConnectionString(sServeur, iPort, sInstance, sDatabase, string.Empty, string.Empty, trustServerCertificate);
    }

    /// <summary>
    /// Retourne la chaine de connexion (utilisée pour les bases Full Edition) pour un serveur SQL Server à partir d'un ensemble de paramètres prédéfinis dans une applicaiton ASP.NET.
    /// </summary>
    /// <param name="sServeur">Nom du serveur SQL Server où se trouve la base de données.</param>
    /// <param name="iPort">Port de connexion du serveur SQL Server. Par défaut, le port 1433.</param>
    /// <param name="sInstance">Instance du serveur SQL Server à utiliser.</param>
    /// <param name="sUser">Nom de l'utilisateur utilisé dans la chaine de connexion locale Full Edition.</param>
    /// <param name="sDatabase">Nom de la base de données.</param>
    /// <param name="sPwd">Mot de passe de l'utilsiateur utilisé dans la chaine de connexion locale Full Edition.</param>
    /// <param name="trustServerCertificate">Indique s'il faut faire confiance au certificat racine.</param>
    /// <returns>Renvoie la chaine de connexion à une base de données SQL Server.</returns>
    public static string BuildConnectionString(string sServeur, int iPort, string sInstance, string sDatabase, string sUser, string sPwd, bool trustServerCertificate)
    {
        return InternalBuildConnectionString(sServeur, iPort, sInstance, sDatabase, sUser, sPwd, trustServerCertificate, 15, true, 100, 300, true, false);
    }

    /// <summary>
    /// Retourne la chaine de connexion (utilisée pour les bases Full Edition) pour un serveur SQL Server à partir d'un ensemble de paramètres prédéfinis dans une applicaiton ASP.NET.
    /// </summary>
    /// <param name="sServeur">Nom du serveur SQL Server où se trouve la base de données.</param>
    /// <param name="iPort">Port de connexion du serveur SQL Server. Par défaut, le port 1433.</param>
    /// <param name="sInstance">Instance du serveur SQL Server à utiliser.</param>
    /// <param name="sUser">Nom de l'utilisateur utilisé dans la chaine de connexion locale Full Edition.</param>
    /// <param name="sDatabase">Nom de la base de données.</param>
    /// <param name="sPwd">Mot de passe de l'utilsiateur utilisé dans la chaine de connexion locale Full Edition.</param>
    /// <param name="trustServerCertificate">Indique s'il faut faire confiance au certificat racine.</param>
    /// <param name="connectTimeout"><inheritdoc cref="ConnectTimeout"/></param>
    /// <param name="pooling"><inheritdoc cref="Pooling"/></param>
    /// <param name="maxPoolSize"><inheritdoc cref="MaxPoolSize"/></param>
    /// <param name="loadBalanceTimeout"><inheritdoc cref="LoadBalanceTimeout"/></param>
    /// <param name="encrypt"><inheritdoc cref="Encrypt"/></param>
    /// <returns>Renvoie la chaine de connexion à une base de données SQL Server.</returns>
    public static string BuildConnectionString(string sServeur, int iPort, string sInstance, string sDatabase, string sUser, string sPwd, bool trustServerCertificate, int connectTimeout, bool pooling, int maxPoolSize, int loadBalanceTimeout, bool encrypt)
    {
        return InternalBuildConnectionString(sServeur, iPort, sInstance, sDatabase, sUser, sPwd, trustServerCertificate, connectTimeout, pooling, maxPoolSize, loadBalanceTimeout, encrypt, false);
    }

    /// <summary>
    /// Parse a connection string used to connect to a SQL Server database.
    /// </summary>
    /// <param name="cnxString">
    /// Connection string used in a SQL Server Full or Personal Edition database.
    /// </param>
    /// <returns>
    /// Returns a new instance of a <see cref="SqlServerConnectionString"/> type value
    /// retrieving information about a database connection.
    /// </returns>
    public static SqlServerConnectionString Parse(string cnxString)
    {
        SqlServerDBSettings settings = new();

        // The standard parser splits the pieces and keeps a quoted value whole, such as a password
        // holding ';' or '='. Keys come back in lower case, whatever their spelling.
        DbConnectionStringBuilder parsedValues = new() { ConnectionString = cnxString };

        foreach (string key in parsedValues.Keys)
        {
            var sValue = (string)parsedValues[key];

            // Keys match in any spelling of their case; unknown keys are ignored.
            switch (key)
            {
                case "server":
                case "data source":
                    // "host\\inst,1500" gives Server "host", Instance "inst" and Port 1500. With
                    // more than one backslash the instance is dropped.
                    var hostAndPort = sValue.Split(',');
                    var serverAndInstance = hostAndPort[0].Split('\\');

                    settings.Server = serverAndInstance[0];
                    // Without a port, 0 is kept, so the builder writes no port and a named
                    // instance is found on its own port.
                    settings.Port = hostAndPort.Length == 2 ? int.Parse(hostAndPort[1], CultureInfo.InvariantCulture) : 0;
                    settings.Instance = serverAndInstance.Length == 2 ? serverAndInstance[1] : string.Empty;

                    break;

                case "database":
                case "initial catalog":
                    settings.Database = sValue;
                    break;

                case "trusted_connection":
                    settings.TrustedConnection = ParseBool(sValue);
                    break;

                case "trustservercertificate":
                    settings.TrustServerCertificate = ParseBool(sValue);
                    break;

                case "user":
                case "user id":
                    settings.User = sValue;
                    break;

                case "password":
                case "pwd":
                    settings.Password = sValue;
                    break;

                case "attachdbfilename":
                    settings.AttachDatabaseFileName = sValue;
                    break;

                case "connect timeout":
                    // int.Parse throws FormatException or OverflowException on a non-numeric
                    // or out-of-range value, so a malformed timeout makes the whole parse
                    // fail.
                    settings.ConnectTimeout = int.Parse(sValue, CultureInfo.InvariantCulture);
                    break;

                case "pooling":
                    settings.Pooling = ParseBool(sValue);
                    break;

                case "max pool size":
                    settings.MaxPoolSize = int.Parse(sValue, CultureInfo.InvariantCulture);
                    break;

                case "load balance timeout":
                    settings.LoadBalanceTimeout = int.Parse(sValue, CultureInfo.InvariantCulture);
                    break;

                case "encrypt":
                    settings.Encrypt = ParseBool(sValue);
                    break;
            }
        }

        // Settings not present in the string keep the defaults of SqlServerDBSettings, which then
        // reach the constructor unchanged.
        return new SqlServerConnectionString(settings);
    }

    /// <inheritdoc />
    protected override string InternalGetConnectionString(bool secured)
    {
        // A file to attach is written after the other settings.
        var attach = string.IsNullOrEmpty(AttachDatabaseFileName) ? string.Empty : $"AttachDbFilename={AttachDatabaseFileName};";
        return InternalBuildConnectionString(DBServerName,
                                             DBServerPort,
                                             InstanceSqlServer,
                                             DatabaseName,
                                             DBUser,
                                             DBPassword,
                                             TrustServerCertificate,
                                             ConnectTimeout,
                                             Pooling,
                                             MaxPoolSize,
                                             LoadBalanceTimeout,
                                             Encrypt,
                                             secured) + attach;
    }

    /// <summary>
    /// Builds a connection string. The method only creates a string with the specified params.
    /// No reference is made to System.Configuration object.
    /// </summary>
    /// <param name="sServeur">The database server.</param>
    /// <param name="iPort">The database port.</param>
    /// <param name="sInstance">The db instance in Case of SQL Server 2000 Seul or 2005.</param>
    /// <param name="sDatabase">The database to use.</param>
    /// <param name="sUser">Optional db user for Seul and Personal editions.</param>
    /// <param name="sPwd">Optional db user password for Seul and Personal editions.</param>
    /// <param name="trustServerCertificate">See MSDN.</param>
    /// <param name="connectTimeout">See <see cref="ConnectTimeout"/></param>
    /// <param name="pooling">See <see cref="Pooling"/></param>
    /// <param name="maxPoolSize">See <see cref="MaxPoolSize"/></param>
    /// <param name="loadBalanceTimeout">See <see cref="LoadBalanceTimeout"/></param>
    /// <param name="encrypt">See <see cref="Encrypt"/></param>
    /// <param name="secured">Whether hiding the user and password parameters or not.</param>
    private static string InternalBuildConnectionString(string sServeur, int iPort, string sInstance, string sDatabase, string sUser, string sPwd, bool trustServerCertificate, int connectTimeout, bool pooling, int maxPoolSize, int loadBalanceTimeout, bool encrypt, bool secured)
    {
        StringBuilder sb = new();

        // Port 0 means no explicit port, so "srv" stays "srv". Otherwise the SQL Server
        // "host,port" form is used, e.g. "srv" and 1433 give "srv,1433".
        var port = iPort == 0 ? string.Empty : $",{iPort}";

        if (string.IsNullOrEmpty(sInstance))
        {
            sb.Append(CultureInfo.InvariantCulture, $"Server={sServeur}{port};");
        }
        else
        {
            // The instance goes before the port, e.g. "srv\\SQLEXPRESS,1433".
            sb.Append(CultureInfo.InvariantCulture, $"Server={sServeur}\\{sInstance}{port};");
        }

        sb.Append(CultureInfo.InvariantCulture, $"Database={sDatabase};");

        // An empty user means Windows authentication. A password passed without a user is dropped.
        if (string.IsNullOrEmpty(sUser))
        {
            sb.Append("Trusted_Connection=True;");
        }
        else
        {
            // Masking is for display or logging only: a secured string carries "********"
            // credentials and cannot be used to connect.
            if (secured)
            {
                sUser = "********";
                sPwd = "********";
            }

            // A value holding ';', '=', a quote or a space is quoted, so Parse and SqlClient read
            // it whole.
            DbConnectionStringBuilder.AppendKeyValuePair(sb, "User ID", sUser);
            DbConnectionStringBuilder.AppendKeyValuePair(sb, "Password", sPwd);
            sb.Append(";Trusted_Connection=False;");
        }

        // bool interpolates as "True"/"False", which ParseBool must accept for a build-then-parse
        // round trip.
        sb.Append(CultureInfo.InvariantCulture, $"TrustServerCertificate={trustServerCertificate};");

        sb.Append(CultureInfo.InvariantCulture, $"Connect Timeout={connectTimeout};");

        sb.Append(CultureInfo.InvariantCulture, $"Pooling={pooling};");
        sb.Append(CultureInfo.InvariantCulture, $"Max Pool Size={maxPoolSize};");
        sb.Append(CultureInfo.InvariantCulture, $"Load Balance Timeout={loadBalanceTimeout};");
        sb.Append(CultureInfo.InvariantCulture, $"Encrypt={encrypt};");

        return sb.ToString();
    }
}
