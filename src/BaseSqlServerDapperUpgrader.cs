/*
 * Reads every SQL module definition from the SQL Server catalog and turns each stored procedure,
 * view and scalar function into a check command, with its CREATE text rewritten as ALTER. The
 * commands are queued on the SqlCheckCommands queue inherited from the base upgrader. The queue is
 * cleared only once the query has returned a reader, so a successful call replaces the previous
 * set. Modules are left out when their definition does not hold their own schema-qualified name
 * (logged as a warning), when they are schema-bound views or functions, or when their type is not
 * one of the three handled. FilterSqlCheckCommands makes the final choice, and derived classes may
 * override it.
 */
using System.Data;
using System.Diagnostics.CodeAnalysis;

using Microsoft.Extensions.Logging;

namespace GallaTor.Data.SqlServer;

/// <inheritdoc />
/// <summary>
/// Base class for upgrading a SQL Server database using a Dapper client.
/// </summary>
public abstract class BaseSqlServerDapperUpgrader<TWorker, TUpdater>(DBId dbUid, IServiceProvider serviceProvider, int defaultTimeOut, VersionDbDictionary dbDic) :
    BaseDapperDBUpgrader<TWorker, TUpdater, SqlServerQueryBulkCopyParams>(dbUid, serviceProvider, defaultTimeOut, dbDic)
    where TWorker : SqlServerDapperWorker
    where TUpdater : BaseSqlServerDapperUpdater
{
    /// <inheritdoc />
    public override bool InternalSupportsModuleCheck() => true;

    /// <inheritdoc />
    protected override void FillSqlCheckCommands()
    {
        // Without a connection the method returns early and the existing queue is left as it was.
        if (DB is null)
        {
            return;
        }

        // The joins add each module's schema, name and type; DISTINCT drops duplicate rows.
        var result = DB.ExecuteReader("SELECT DISTINCT s.name AS Object_Schema,\n" +
                                      "                                  o.name AS Object_Name,\n" +
                                      "                                  o.type_desc,\n" +
                                      "                                  m.definition as Object_Definition\n" +
                                      "                                  FROM sys.sql_modules m \n" +
                                      "                                  INNER JOIN sys.objects o ON m.object_id=o.object_id \n" +
                                      "                                  INNER JOIN sys.schemas s ON s.schema_id=o.schema_id;");

        if (result is null)
        {
            return;
        }

        DataTable tab = new();

        // The whole result is loaded into memory before any row is processed.
        tab.Load(result);

        SqlCheckCommands.Clear();

        foreach (DataRow dr in tab.Rows)
        {
            SqlCheckCommand? retValue;

            var schema = dr["Object_Schema"].ToString() ?? "unknown";
            var name = dr["Object_Name"].ToString() ?? "unknown";
            var definition = dr["Object_Definition"].ToString() ?? string.Empty;
            var type = dr["type_desc"].ToString() ?? string.Empty;

            // The check below is a plain, case-sensitive substring match. For example,
            // "dbo.MyProc" must appear as "PROCEDURE dbo.MyProc", so a definition written as
            // "[dbo].[MyProc]" does not match and is skipped with a warning.
            var schemaAndName = schema.Trim() + "." + name.Trim();
            var trimmedDefinition = definition.Trim();

            switch (type.Trim())
            {
                case "SQL_STORED_PROCEDURE":
                    if (trimmedDefinition.Contains("PROCEDURE " + schemaAndName))
                    {
                        // Replace is case-sensitive and changes every occurrence, so only the
                        // upper-case "CREATE PROCEDURE" becomes ALTER, including any such text
                        // inside the body.
                        retValue = new SqlCheckCommand(schemaAndName, SqlModuleType.StoredProcedure, trimmedDefinition.Replace("CREATE PROCEDURE", "ALTER PROCEDURE"));
                    }
                    else
                    {
                        retValue = null;
                        Logger.LogWarning("La définition du module '{Nom}' comporte des incohérences, veuillez le recompiler manuellement et relancer le traitement. Par sécurité, ce module est ignoré cette fois-ci.", schemaAndName);
                    }

                    break;

                case "VIEW":
                    if (trimmedDefinition.Contains("VIEW " + schemaAndName) == false)
                    {
                        retValue = null;
                        Logger.LogWarning("La définition du module '{Nom}' comporte des incohérences, veuillez le recompiler manuellement et relancer le traitement. Par sécurité, ce module est ignoré cette fois-ci.", schemaAndName);
                    }
                    else if (trimmedDefinition.Contains("WITH SCHEMABINDING"))
                    {
                        // Schema-bound views are left out without a warning.
                        retValue = null;
                    }
                    else
                    {
                        retValue = new SqlCheckCommand(schemaAndName, SqlModuleType.View, trimmedDefinition.Replace("CREATE VIEW", "ALTER VIEW"));
                    }

                    break;

                case "SQL_SCALAR_FUNCTION":
                    if (trimmedDefinition.Contains("FUNCTION " + schemaAndName) == false)
                    {
                        retValue = null;
                        Logger.LogWarning("La définition du module '{Nom}' comporte des incohérences, veuillez le recompiler manuellement et relancer le traitement. Par sécurité, ce module est ignoré cette fois-ci.", schemaAndName);
                    }
                    else if (trimmedDefinition.Contains("WITH SCHEMABINDING"))
                    {
                        retValue = null;
                    }
                    else
                    {
                        retValue = new SqlCheckCommand(schemaAndName, SqlModuleType.Function, trimmedDefinition.Replace("CREATE FUNCTION", "ALTER FUNCTION"));
                    }

                    break;

                default:
                    // Any other type_desc value yields no command.
                    retValue = null;
                    break;
            }

            // retValue is null for every skipped module, and the filter rejects null, so nothing
            // null reaches the queue.
            if (FilterSqlCheckCommands(retValue))
            {
                SqlCheckCommands.Enqueue(retValue);
            }
        }
    }

    /// <summary>
    /// Returns a flag indicating whether the specified <see cref="SqlCheckCommand"/> should
    /// be included in the <see cref="BaseDapperDBUpgrader{TWorker,TUpdater,U}.SqlCheckCommands"/> queue or not.
    /// </summary>
    protected virtual bool FilterSqlCheckCommands([NotNullWhen(true)] SqlCheckCommand? elt)
    {
        // The default keeps every built command; the NotNullWhen(true) contract means an override
        // may return true only for a non-null value.
        return elt is not null;
    }
}
