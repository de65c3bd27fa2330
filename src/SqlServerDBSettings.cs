/*
 * Holds SQL Server connection settings as mutable properties and always reports
 * DatabaseType.SqlServer through IDbSettings. One constructor fills in defaults. The other copies
 * every stored setting from an existing IDbSettings that must really be a SqlServerDBSettings, so
 * a copy can then be changed without touching the source.
 */
using GallaTor.Data.Common;
using GallaTor.Hosting;
using GallaTor.Logging;

namespace GallaTor.Data.SqlServer;

public sealed class SqlServerDBSettings : IDbSettings, IApplicationSettings
{
    /// <summary>
    /// Strings start empty rather than null. TrustedConnection and TrustServerCertificate are not
    /// set, so they start false. Encrypt and Pooling start true, and Port starts at 1433, the usual
    /// SQL Server port.
    /// </summary>
    public SqlServerDBSettings()
    {
        Port = 1433;
        Server = string.Empty;
        Instance = string.Empty;
        Database = string.Empty;
        User = string.Empty;
        Password = string.Empty;
        AttachDatabaseFileName = string.Empty;
        ConnectTimeout = 15;
        Pooling = true;
        MaxPoolSize = 100;
        LoadBalanceTimeout = 300;
        Encrypt = true;
    }

    public SqlServerDBSettings(IDbSettings dbSettings)
    {
        ArgumentNullException.ThrowIfNull(dbSettings);
        
        // A settings object of another database type goes to the mismatch helper before the cast
        // below is tried.
        if (dbSettings.DatabaseType != DatabaseType.SqlServer)
        {
            DbSettingsMismatchException.ThrowIfMismatch(DatabaseType.SqlServer, dbSettings);
        }

        // If DatabaseType reports SqlServer but the object is another IDbSettings implementation,
        // this cast throws InvalidCastException.
        SqlServerDBSettings sqlServerDBSettings = (SqlServerDBSettings)dbSettings;

        Server = sqlServerDBSettings.Server;
        Port = sqlServerDBSettings.Port;
        Database = sqlServerDBSettings.Database;
        Instance = sqlServerDBSettings.Instance;
        User = sqlServerDBSettings.User;
        Password = sqlServerDBSettings.Password;
        TrustedConnection = sqlServerDBSettings.TrustedConnection;
        TrustServerCertificate = sqlServerDBSettings.TrustServerCertificate;
        AttachDatabaseFileName = sqlServerDBSettings.AttachDatabaseFileName;
        ConnectTimeout = sqlServerDBSettings.ConnectTimeout;
        Pooling = sqlServerDBSettings.Pooling;
        MaxPoolSize = sqlServerDBSettings.MaxPoolSize;
        LoadBalanceTimeout = sqlServerDBSettings.LoadBalanceTimeout;
        Encrypt = sqlServerDBSettings.Encrypt;
    }

    /// <summary>
    /// This value is computed rather than stored, so the copy constructor has nothing to copy for
    /// it.
    /// </summary>
    public DatabaseType DatabaseType => DatabaseType.SqlServer;
    public string Server { get; set; }
    public int Port { get; set; }
    public string Instance { get; set; }
    public string Database { get; set; }

    [HideInLog]
    public string User { get; set; }

    [HideInLog]
    public string Password { get; set; }

    public bool TrustedConnection { get; set; }
    public bool TrustServerCertificate { get; set; }
    public string AttachDatabaseFileName { get; set; }
    public int ConnectTimeout { get; set; }
    public bool Pooling { get; set; }
    public int MaxPoolSize { get; set; }
    public int LoadBalanceTimeout { get; set; }
    public bool Encrypt { get; set; }
}
