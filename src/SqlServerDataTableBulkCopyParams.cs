/*
 * Adds SqlClient bulk-copy options and column mappings to the shared DataTable bulk-copy
 * parameters.
 */
using Microsoft.Data.SqlClient;
using GallaTor.Data.Common;

namespace GallaTor.Data.SqlServer;

public class SqlServerDataTableBulkCopyParams : BaseDataTableBulkCopyParams
{
    public SqlBulkCopyOptions Options { get; set; }
    public List<SqlBulkCopyColumnMapping> Mappings { get; set; }
}
