// Stand-in for SQL Server: the SQL side of the stand-in server. It runs the T-SQL that the
// library sends on SQLite (Microsoft.Data.Sqlite) and keeps a small catalogue of its own.
using System.Globalization;

using Microsoft.Data.Sqlite;

namespace SqlServerStandIn;

/// <summary>Types the TDS side knows how to write.</summary>
public enum SqlColumnType { TinyInt, SmallInt, Int, BigInt, Bit, NVarChar, DateTime, DateTime2, Decimal, Float, UniqueIdentifier, VarBinary }

/// <summary>One column of a result. MaxLength: characters (nvarchar) or bytes (varbinary), -1 for max.</summary>
public sealed record ColumnInfo(string Name, SqlColumnType Type, bool Nullable = true, int MaxLength = -1, byte Precision = 18, byte Scale = 0);

/// <summary>Rows of one SELECT. Values are .NET values matching the column types (or null).</summary>
public sealed class ResultSet
{
	public List<ColumnInfo> Columns { get; } = [];
	public List<object?[]> Rows { get; } = [];
}

/// <summary>What one statement gives back: rows and/or a count of rows affected (null: no count).</summary>
public sealed record StatementOutcome(ResultSet? Result, long? RowsAffected);

/// <summary>An error as SQL Server reports it (class 16 by default).</summary>
public sealed class SqlServerError(int number, string message, byte state = 1, byte severity = 16) : Exception(message)
{
	public int Number { get; } = number;
	public byte State { get; } = state;
	public byte Severity { get; } = severity;
}

/// <summary>Server-wide state: data folder, language and date format of new sessions.</summary>
public sealed class Engine(string dataFolder, string language = "us_english", string dateFormat = "mdy")
{
	public string DataFolder { get; } = Directory.CreateDirectory(dataFolder).FullName;
	public string Language { get; } = language;
	public string DateFormat { get; } = dateFormat;

	/// <summary>Opens a session on a database; throws SqlServerError 4060 when it doesn't exist.</summary>
	public Session OpenSession(string database) => new(this, string.IsNullOrEmpty(database) ? "master" : database);

	internal string FileOf(string database) => Path.Combine(DataFolder, database + ".db");
}

/// <summary>One client session (one TDS connection).</summary>
public sealed class Session : IDisposable
{
	private readonly Engine _engine;
	private SqliteConnection _cnx;
	private SqliteTransaction? _tx;

	internal Session(Engine engine, string database)
	{
		_engine = engine;
		Database = database;
		if (database != "master" && !File.Exists(engine.FileOf(database)))
		{
			throw new SqlServerError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 1, 11);
		}

		_cnx = new SqliteConnection($"Data Source={engine.FileOf(database)}");
		_cnx.Open();
	}

	public string Database { get; }

	public bool InTransaction => _tx is not null;

	/// <summary>Table named by the last "insert bulk" statement, for the BULK LOAD that follows.</summary>
	public string? PendingBulkTable { get; private set; }

	/// <summary>Runs a batch (or the statement of sp_executesql with its parameters, names with '@').</summary>
	public List<StatementOutcome> Execute(string sql, IReadOnlyList<KeyValuePair<string, object?>> parameters)
	{
		try
		{
			using SqliteCommand cmd = _cnx.CreateCommand();
			cmd.Transaction = _tx;
			cmd.CommandText = sql;
			foreach (KeyValuePair<string, object?> p in parameters)
			{
				cmd.Parameters.AddWithValue(p.Key, p.Value ?? DBNull.Value);
			}

			List<StatementOutcome> outcomes = [];
			using SqliteDataReader reader = cmd.ExecuteReader();
			do
			{
				if (reader.FieldCount == 0)
				{
					continue;
				}

				ResultSet rs = new();
				for (int i = 0; i < reader.FieldCount; i++)
				{
					rs.Columns.Add(new ColumnInfo(reader.GetName(i), SqlColumnType.NVarChar));
				}

				while (reader.Read())
				{
					object?[] row = new object?[reader.FieldCount];
					for (int i = 0; i < row.Length; i++)
					{
						row[i] = reader.IsDBNull(i) ? null : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
					}

					rs.Rows.Add(row);
				}

				outcomes.Add(new StatementOutcome(rs, rs.Rows.Count));
			}
			while (reader.NextResult());

			if (outcomes.Count == 0)
			{
				outcomes.Add(new StatementOutcome(null, reader.RecordsAffected));
			}

			return outcomes;
		}
		catch (SqliteException ex)
		{
			throw new SqlServerError(50000, ex.Message);
		}
	}

	/// <summary>Inserts the rows of a BULK LOAD into PendingBulkTable; columns as named in its COLMETADATA.</summary>
	public long BulkInsert(IReadOnlyList<string> columns, IEnumerable<object?[]> rows) => throw new SqlServerError(4861, "Bulk load is not available yet.");

	public void BeginTransaction() => _tx = _cnx.BeginTransaction();

	public void Commit()
	{
		_tx?.Commit();
		_tx = null;
	}

	public void Rollback()
	{
		_tx?.Rollback();
		_tx = null;
	}

	/// <summary>Resets the session for a pooled connection's next use (RESETCONNECTION).</summary>
	public void Reset() => Rollback();

	public void Dispose()
	{
		_tx?.Dispose();
		_cnx.Dispose();
	}
}
