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

        // A plain split on ';' gives a quoted value that contains a semicolon, such as a password,
        // a wrong value. Empty pieces, such as a trailing ';', are skipped because they have no
        // '='.
        var aValues = cnxString.Split(";".ToCharArray());

        var maxValues = aValues.Length - 1;

        for (var i = 0; i <= maxValues; i++)
        {
            // Split limited to 2 parts so that a value containing '=' is kept whole, e.g.
            // "Password=a=b" yields "a=b".
            var tmpBuffers = aValues[i].Split("=", 2);

            if (tmpBuffers.Length == 2)
            {
                var sValue = tmpBuffers[1].Trim();

                // Keys match exactly and case-sensitively; other spellings, such as "server" or
                // "Initial Catalog", are ignored, as are unknown keys.
                switch (tmpBuffers[0].Trim())
                {
                    case "Server":
                    case "Data Source":
                        // "host\\inst" gives Server "host" and Instance "inst". With more than one
                        // backslash the instance is dropped. A port written as "host,1500" is
                        // split off the server name.
                        var sServeur2 = sValue.Split("\\".ToCharArray());
                        var hostAndPort = sServeur2[0].Split(',');

                        settings.Server = hostAndPort[0];
                        // Without a port, 1433 is used, and the builder then writes
                        // "Server=host,1433" explicitly.
                        settings.Port = hostAndPort.Length == 2 ? int.Parse(hostAndPort[1], CultureInfo.InvariantCulture) : 1433;
                        settings.Instance = sServeur2.Length == 2 ? sServeur2[1] : string.Empty;

                        break;

                    case "Database":
                        settings.Database = sValue;
                        break;

                    case "Trusted_Connection":
                        settings.TrustedConnection = ParseBool(sValue);
                        break;

                    case "TrustServerCertificate":
                        settings.TrustServerCertificate = ParseBool(sValue);
                        break;

                    case "User":
                    case "User ID":
                        settings.User = sValue;
                        break;

                    case "Password":
                    case "Pwd":
                        settings.Password = sValue;
                        break;

                    case "AttachDbFilename":
                        settings.AttachDatabaseFileName = sValue;
                        break;

                    case "Connect Timeout":
                        // int.Parse throws FormatException or OverflowException on a non-numeric
                        // or out-of-range value, so a malformed timeout makes the whole parse
                        // fail.
                        settings.ConnectTimeout = int.Parse(sValue, CultureInfo.InvariantCulture);
                        break;

                    case "Pooling":
                        settings.Pooling = ParseBool(sValue);
                        break;

                    case "Max Pool Size":
                        settings.MaxPoolSize = int.Parse(sValue, CultureInfo.InvariantCulture);
                        break;

                    case "Load Balance Timeout":
                        settings.LoadBalanceTimeout = int.Parse(sValue, CultureInfo.InvariantCulture);
                        break;

                    case "Encrypt":
                        settings.Encrypt = ParseBool(sValue);
                        break;
                }
            }
        }

        // Settings not present in the string keep the defaults of SqlServerDBSettings, which then
        // reach the constructor unchanged.
        return new SqlServerConnectionString(settings);
    }

    /// <inheritdoc />
    protected override string InternalGetConnectionString(bool secured)
    {
        // AttachDatabaseFileName is not passed here, so it never appears in the generated string,
        // even when it was parsed.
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
                                             secured);
    }

    /// <summary>
    /// Builds a connection string. The method only creates a string with the specified params.
    /// No reference is made to System.Configuration object.
    /// </summary>
    /// <param name="sServeur">The database sServeur.</param>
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
        var server = iPort == 0 ? sServeur : $"{sServeur},{iPort}";

        if (string.IsNullOrEmpty(sInstance))
        {
            sb.Append(CultureInfo.InvariantCulture, $"Server={server};");
        }
        else
        {
            // The instance goes after the port, e.g. "srv,1433\\SQLEXPRESS".
            sb.Append(CultureInfo.InvariantCulture, $"Server={server}\\{sInstance};");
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

            // Values are written without quoting, so a password containing ';' yields a string
            // that Parse would split at the wrong place.
            sb.Append(CultureInfo.InvariantCulture, $"User ID={sUser};Password={sPwd};Trusted_Connection=False;");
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
