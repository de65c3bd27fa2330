namespace GallaTor.Data.SqlServer;

/// <summary>
/// Shrink modes for SQL Server Updater.
/// </summary>
public enum SqlServerUpdaterShrinkMode
{
    /// <summary>
    /// No shrink operation.
    /// </summary>
    None = 0,

    /// <summary>
    /// Full database shrink operation.
    /// </summary>
    Full = 1,

    /// <summary>
    /// Shrink data files only.
    /// </summary>
    DataOnly = 2,

    /// <summary>
    /// Shrink log files only.
    /// </summary>
    LogOnly = 3
}
