// Stand-in for SQL Server: the SQL side of the stand-in server. It runs the T-SQL that the
// library sends on SQLite (Microsoft.Data.Sqlite) and keeps a small catalogue of its own.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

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
public sealed class Engine
{
	internal const string Collation = "SQL_Latin1_General_CP1_CI_AS";
	private readonly Lock _lock = new();

	public Engine(string dataFolder, string language = "us_english", string dateFormat = "mdy")
	{
		(DataFolder, Language, DateFormat) = (Directory.CreateDirectory(dataFolder).FullName, language, dateFormat);
		using SqliteConnection m = Open("master");
		Session.Init(m, true);
		foreach (string f in Directory.GetFiles(DataFolder, "*.db"))
		{
			// Every database file found at start-up is registered with the one fixed collation,
			// whatever it was created with. SQL Server keeps each database's own collation.
			Session.Run(m, Register, Path.GetFileNameWithoutExtension(f), Collation);
		}
	}

	public string DataFolder { get; }

	public string Language { get; }

	public string DateFormat { get; }

	private const string Register = "INSERT OR IGNORE INTO __sys_databases SELECT max(max(database_id) + 1, 5), @p0, @p1, 'FULL' FROM __sys_databases";

	/// <summary>Opens a session on a database; throws SqlServerError 4060 when it doesn't exist.</summary>
	public Session OpenSession(string database) => new(this, string.IsNullOrEmpty(database) ? "master" : database);

	internal string FileOf(string database) => Path.Combine(DataFolder, database + ".db");

	/// <summary>The database's name as its file is named (names are case-insensitive), or null.</summary>
	internal string? Find(string db) => Directory.GetFiles(DataFolder, "*.db").Select(Path.GetFileNameWithoutExtension)
		.OrderBy(n => n != db).FirstOrDefault(n => db.Equals(n, StringComparison.OrdinalIgnoreCase));

	internal SqliteConnection Open(string db)
	{
		SqliteConnection c = new(new SqliteConnectionStringBuilder { DataSource = FileOf(db), Pooling = false }.ToString());
		c.Open();
		Session.Run(c, "PRAGMA busy_timeout = 30000; PRAGMA journal_mode = WAL;");
		return c;
	}

	/// <summary>Runs a statement on master's catalogue (its own connection) and returns its rows.</summary>
	internal List<object?[]> Master(string sql, params object?[] args)
	{
		using SqliteConnection m = Open("master");
		return Session.Rows(Session.Cmd(m, null, sql, args));
	}

	internal void Create(string name, string collation)
	{
		lock (_lock)
		{
			if (Find(name) is not null)
			{
				throw new SqlServerError(1801, $"Database '{name}' already exists. Choose a different database name.");
			}

			using (SqliteConnection c = Open(name))
			{
				Session.Init(c, false);
			}

			Master(Register, name, collation);
		}
	}
}

/// <summary>One client session (one TDS connection).</summary>
public sealed partial class Session : IDisposable
{
	private const string Iso = "yyyy-MM-dd HH:mm:ss.fffffff";
	private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
	private static readonly StringComparison Ci = StringComparison.OrdinalIgnoreCase;
	private readonly Engine _engine;
	private readonly HashSet<string> _savepoints = new(StringComparer.OrdinalIgnoreCase);
	private SqliteConnection _cnx = null!;
	private SqliteTransaction? _tx;
	private IReadOnlyList<KeyValuePair<string, object?>> _params = [];
	private SqlServerError? _udfError;
	private HashSet<string>? _schemas;
	private string _language = "", _dateFormat = "";
	private int _depth;
	private bool _atomic, _noCount, _fmtOnly, _keepIdentity;
	private List<string> _flags = [];

	internal Session(Engine engine, string database)
	{
		_engine = engine;
		Defaults();
		Open(database);
	}

	public string Database { get; private set; } = "";

	public bool InTransaction => _tx is not null;

	/// <summary>Table named by the last "insert bulk" statement, for the BULK LOAD that follows.</summary>
	public string? PendingBulkTable { get; private set; }

	/// <summary>Runs a batch (or the statement of sp_executesql with its parameters, names with '@').</summary>
	public List<StatementOutcome> Execute(string sql, IReadOnlyList<KeyValuePair<string, object?>> parameters)
	{
		List<StatementOutcome> outs = [];
		(_params, _schemas) = (parameters, null);
		try
		{
			Batch(sql, outs);
		}
		catch (Exception ex)
		{
			throw Map(ex);
		}

		return outs.Count > 0 ? outs : [new(null, null)];
	}

	/// <summary>Inserts the rows of a BULK LOAD into PendingBulkTable; columns as named in its COLMETADATA.</summary>
	public long BulkInsert(IReadOnlyList<string> columns, IEnumerable<object?[]> rows)
	{
		string t = PendingBulkTable ?? throw new SqlServerError(4861, "Cannot bulk load: no insert bulk statement came first.");
		PendingBulkTable = null;
		try
		{
			return Atomic(() =>
			{
				// Without KEEP_IDENTITY the identity column gets new values, as on SQL Server.
				string? ident = _keepIdentity ? null : ColumnsOf(t).FirstOrDefault(c => c.Ident)?.Name;
				int[] keep = [.. Enumerable.Range(0, columns.Count).Where(i => !columns[i].Equals(ident, Ci))];
				using SqliteCommand cmd = Cmd($"INSERT INTO {QuoteIdentifier(t)} ({string.Join(", ", keep.Select(i => QuoteIdentifier(columns[i])))}) VALUES ({string.Join(", ", keep.Select((_, k) => "@p" + k))})",
					[.. keep.Select(_ => (object?)null)]);
				long n = 0;
				foreach (object?[] row in rows)
				{
					for (int k = 0; k < keep.Length; k++)
					{
						cmd.Parameters[k].Value = Bind(row[keep[k]]);
					}

					n += cmd.ExecuteNonQuery();
				}

				return n;
			});
		}
		catch (Exception ex)
		{
			throw Map(ex);
		}
	}

	public void BeginTransaction()
	{
		_tx ??= _cnx.BeginTransaction();
		_depth++;
	}

	public void Commit()
	{
		try
		{
			// COMMIT here commits the whole transaction at any nesting depth, and End then resets
			// the depth to 0. On SQL Server, a COMMIT while @@TRANCOUNT is above 1 only decrements
			// the count, and the outer COMMIT does the real commit.
			_tx?.Commit();
		}
		catch (Exception ex)
		{
			throw Map(ex);
		}
		finally
		{
			End();
		}
	}

	public void Rollback()
	{
		try
		{
			_tx?.Rollback();
		}
		catch (SqliteException)
		{
			// SQLite has already rolled it back after an error.
		}
		finally
		{
			End();
		}
	}

	/// <summary>Resets the session for a pooled connection's next use (RESETCONNECTION).</summary>
	public void Reset()
	{
		Rollback();
		Defaults();
		PendingBulkTable = null;
	}

	public void Dispose()
	{
		Rollback();
		_cnx.Dispose();
	}

	private void End()
	{
		_tx?.Dispose();
		(_tx, _depth) = (null, 0);
		_savepoints.Clear();
	}

	private void Defaults()
	{
		(_language, _dateFormat, _noCount, _fmtOnly) = (_engine.Language, _engine.DateFormat, false, false);
		_flags = ["quoted_identifier", "arithabort", "ansi_null_dflt_on", "ansi_warnings", "ansi_padding", "ansi_nulls", "concat_null_yields_null"];
	}

	private void Open(string database)
	{
		string name = _engine.Find(database) ?? throw new SqlServerError(4060, $"Cannot open database \"{database}\" requested by the login. The login failed.", 1, 11);
		_cnx = _engine.Open(name);
		try
		{
			Init(_cnx, name.Equals("master", Ci));
			Setup(_cnx, Database = name);
		}
		catch
		{
			_cnx.Dispose();
			throw;
		}
	}

	/// <summary>Runs f as one statement: all or nothing, inside the session's transaction when one is open.</summary>
	private T Atomic<T>(Func<T> f)
	{
		if (_atomic)
		{
			return f();
		}

		bool own = _tx is null;
		NonQuery(own ? "BEGIN IMMEDIATE" : "SAVEPOINT st");
		_atomic = true;
		try
		{
			T r = f();
			NonQuery(own ? "COMMIT" : "RELEASE st");
			return r;
		}
		catch
		{
			try
			{
				NonQuery(own ? "ROLLBACK" : "ROLLBACK TO st; RELEASE st");
			}
			catch (SqliteException)
			{
				// Already rolled back by SQLite.
			}

			throw;
		}
		finally
		{
			_atomic = false;
		}
	}

	private void Atomic(Action a) => Atomic(() =>
	{
		a();
		return 0;
	});

	// ---- SQLite helpers -------------------------------------------------------------------

	internal static SqliteCommand Cmd(SqliteConnection c, SqliteTransaction? tx, string sql, object?[] args)
	{
		SqliteCommand cmd = c.CreateCommand();
		(cmd.Transaction, cmd.CommandText) = (tx, sql);
		for (int i = 0; i < args.Length; i++)
		{
			cmd.Parameters.AddWithValue("@p" + i, args[i] ?? DBNull.Value);
		}

		return cmd;
	}

	internal static int Run(SqliteConnection c, string sql, params object?[] args)
	{
		using SqliteCommand cmd = Cmd(c, null, sql, args);
		return cmd.ExecuteNonQuery();
	}

	/// <summary>Runs the command (and disposes it); its rows as SQLite values.</summary>
	internal static List<object?[]> Rows(SqliteCommand cmd)
	{
		using (cmd)
		{
			using SqliteDataReader r = cmd.ExecuteReader();
			List<object?[]> rows = [];
			while (r.Read())
			{
				object?[] row = new object?[r.FieldCount];
				for (int i = 0; i < row.Length; i++)
				{
					row[i] = r.IsDBNull(i) ? null : r.GetValue(i);
				}

				rows.Add(row);
			}

			return rows;
		}
	}

	private SqliteCommand Cmd(string sql, params object?[] args) => Cmd(_cnx, _tx, sql, args);

	/// <summary>A command with the client's parameters.</summary>
	private SqliteCommand UserCmd(string sql)
	{
		SqliteCommand cmd = Cmd(sql);
		foreach (KeyValuePair<string, object?> p in _params)
		{
			cmd.Parameters.AddWithValue("@" + p.Key.TrimStart('@'), Bind(p.Value));
		}

		return cmd;
	}

	private int NonQuery(string sql, params object?[] args)
	{
		using SqliteCommand cmd = Cmd(sql, args);
		return cmd.ExecuteNonQuery();
	}

	private List<object?[]> Rows(string sql, params object?[] args) => Rows(Cmd(sql, args));

	private object? Scalar(string sql, params object?[] args) => Rows(sql, args).FirstOrDefault()?[0];

	private sealed record ResultColumn(string Name, string? Decl, string? Table, string? Col);

	/// <summary>Result columns of a statement without running it: names, declared types, base columns.</summary>
	private List<ResultColumn> Describe(string sql)
	{
		int rc = SQLitePCL.raw.sqlite3_prepare_v2(_cnx.Handle, sql, out SQLitePCL.sqlite3_stmt st);
		using (st)
		{
			return rc != 0 ? throw new SqliteException($"SQLite Error {rc}: '{SQLitePCL.raw.sqlite3_errmsg(_cnx.Handle).utf8_to_string()}'.", rc)
				: [.. Enumerable.Range(0, SQLitePCL.raw.sqlite3_column_count(st)).Select(i => new ResultColumn(SQLitePCL.raw.sqlite3_column_name(st, i).utf8_to_string(),
					SQLitePCL.raw.sqlite3_column_decltype(st, i).utf8_to_string(), SQLitePCL.raw.sqlite3_column_table_name(st, i).utf8_to_string(),
					SQLitePCL.raw.sqlite3_column_origin_name(st, i).utf8_to_string()))];
		}
	}

	/// <summary>A statement that SQLite runs itself once rewritten: SELECT or DML.</summary>
	private void Generic(string s, List<StatementOutcome> outs)
	{
		s = Regex.Replace(Regex.Replace(s, @"^DELETE\s+(?!FROM\b)", "DELETE FROM ", RegexOptions.IgnoreCase), @"^INSERT\s+(?!INTO\b)", "INSERT INTO ", RegexOptions.IgnoreCase);
		string sql = Sql(s);
		Refresh(sql);
		List<ResultColumn> desc = Describe(sql);
		if (desc.Count == 0)
		{
			using SqliteCommand c = UserCmd(sql);
			int n = _fmtOnly ? 0 : c.ExecuteNonQuery();
			outs.Add(new(null, _noCount || _fmtOnly ? null : n));
			return;
		}

		// Types: the base column's declared type, else the expression's declared type, else the values'.
		ColumnInfo?[] cols = [.. desc.Select(d => d.Table is { } t && ColumnsOf(t).FirstOrDefault(c => c.Name.Equals(d.Col, Ci)) is { } b
			? MapDecl(d.Name, b.Decl, !b.NotNull) : MapDecl(d.Name, d.Decl))];
		List<object?[]> rows = _fmtOnly ? [] : Rows(UserCmd(sql));
		ResultSet rs = new();
		rs.Columns.AddRange(cols.Select((c, i) => c ?? Infer(desc[i].Name, rows, i)));
		rs.Rows.AddRange(rows.Select(row => row.Select((v, i) => Conv(v, rs.Columns[i])).ToArray()));
		outs.Add(new(rs, _noCount ? null : rs.Rows.Count));
	}

	// ---- types and values -----------------------------------------------------------------

	internal sealed record Col(string Name, string Decl, bool NotNull = false, string? Dflt = null, bool Ident = false, string Extra = "");

	/// <summary>Columns of a SQLite table with their T-SQL declared types (identity columns are INTEGER in SQLite).</summary>
	private List<Col> ColumnsOf(string sq)
	{
		Dictionary<string, string> id = Rows("SELECT i.col, i.type FROM __sys_identity i JOIN __sys_objects o USING (object_id) WHERE o.sqlname = @p0", sq)
			.ToDictionary(r => (string)r[0]!, r => (string)r[1]!, StringComparer.OrdinalIgnoreCase);
		return [.. Rows("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(@p0)", sq).Select(r =>
		{
			bool ident = (string)r[1]! == "INTEGER" && (long)r[4]! == 1;
			return new Col((string)r[0]!, ident ? id.GetValueOrDefault((string)r[0]!, "int") : (string)r[1]!, ident || (long)r[2]! == 1, r[3] as string, ident);
		})];
	}

	private static bool IsText(string decl) => Regex.IsMatch(decl, @"^\s*(n?(var)?char|n?text|sysname|xml)\b", RegexOptions.IgnoreCase);

	private static bool IsDate(string decl) => Regex.IsMatch(decl, @"^\s*(small)?date(time2?|timeoffset)?\b", RegexOptions.IgnoreCase);

	/// <summary>
	/// This stub reports some types differently from SQL Server. Varchar, char, text and xml
	/// columns are reported as nvarchar. Date and datetimeoffset are reported as datetime2 with
	/// precision 27 and scale 7. Real is reported as float with precision 53, where SQL Server uses
	/// 24 for real.
	/// </summary>
	private static ColumnInfo? MapDecl(string name, string? decl, bool nullable = true)
	{
		Match m = Regex.Match(decl ?? "", @"^\s*(\w+)[\w\s]*?(?:\(\s*(-?\d+|max)\s*(?:,\s*(\d+))?\s*\))?\s*$", RegexOptions.IgnoreCase);
		bool has = m.Groups[2].Success;
		int a = !has || m.Groups[2].Value.Equals("max", Ci) ? -1 : int.Parse(m.Groups[2].Value, Inv);
		(SqlColumnType T, int L, int P, int S)? r = m.Groups[1].Value.ToLowerInvariant() switch
		{
			"tinyint" => (SqlColumnType.TinyInt, -1, 3, 0),
			"smallint" => (SqlColumnType.SmallInt, -1, 5, 0),
			"int" or "integer" => (SqlColumnType.Int, -1, 10, 0),
			"bigint" => (SqlColumnType.BigInt, -1, 19, 0),
			"bit" => (SqlColumnType.Bit, -1, 1, 0),
			"nvarchar" or "varchar" or "text" or "ntext" or "xml" => (SqlColumnType.NVarChar, a <= 4000 ? a : -1, 0, 0),
			"nchar" or "char" => (SqlColumnType.NVarChar, has ? a : 1, 0, 0),
			"sysname" => (SqlColumnType.NVarChar, 128, 0, 0),
			"datetime" or "smalldatetime" => (SqlColumnType.DateTime, -1, 23, 3),
			"datetime2" or "date" or "datetimeoffset" => (SqlColumnType.DateTime2, -1, 27, 7),
			"decimal" or "numeric" => (SqlColumnType.Decimal, -1, has ? a : 18, m.Groups[3].Success ? int.Parse(m.Groups[3].Value, Inv) : 0),
			"money" => (SqlColumnType.Decimal, -1, 19, 4),
			"smallmoney" => (SqlColumnType.Decimal, -1, 10, 4),
			"float" or "real" or "double" => (SqlColumnType.Float, -1, 53, 0),
			"uniqueidentifier" => (SqlColumnType.UniqueIdentifier, -1, 0, 0),
			"varbinary" or "binary" or "image" => (SqlColumnType.VarBinary, a <= 8000 ? a : -1, 0, 0),
			"rowversion" or "timestamp" => (SqlColumnType.VarBinary, 8, 0, 0),
			_ => null,
		};
		return r is { } x ? new ColumnInfo(name, x.T, nullable, x.L, (byte)x.P, (byte)x.S) : null;
	}

	/// <summary>The type of an expression column, from its values.</summary>
	private static ColumnInfo Infer(string name, List<object?[]> rows, int i)
	{
		List<object> vs = [.. rows.Select(r => r[i]).OfType<object>()];
		return new ColumnInfo(name, vs.Count == 0 ? SqlColumnType.NVarChar
			: vs.All(v => v is string s && Regex.IsMatch(s, @"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{7}$")) ? SqlColumnType.DateTime
			: vs.Any(v => v is string) ? SqlColumnType.NVarChar
			: vs.Any(v => v is byte[]) ? SqlColumnType.VarBinary
			: vs.Any(v => v is double) ? SqlColumnType.Float
			: vs.All(v => v is long and >= int.MinValue and <= int.MaxValue) ? SqlColumnType.Int : SqlColumnType.BigInt);
	}

	private object? Conv(object? v, ColumnInfo c)
	{
		try
		{
			return v is null ? null : c.Type switch
			{
				SqlColumnType.TinyInt => Convert.ToByte(v, Inv),
				SqlColumnType.SmallInt => Convert.ToInt16(v, Inv),
				SqlColumnType.Int => Convert.ToInt32(v, Inv),
				SqlColumnType.BigInt => Convert.ToInt64(v, Inv),
				SqlColumnType.Bit => v is string s ? s == "1" || s.Equals("true", Ci) : Convert.ToDouble(v, Inv) != 0,
				SqlColumnType.Decimal => Math.Round(Convert.ToDecimal(v, Inv), Math.Min((int)c.Scale, 28)),
				SqlColumnType.Float => Convert.ToDouble(v, Inv),
				SqlColumnType.DateTime or SqlColumnType.DateTime2 => ParseDate(Convert.ToString(v, Inv)!) ?? throw DateError(),
				SqlColumnType.UniqueIdentifier => v is byte[] { Length: 16 } g ? new Guid(g) : Guid.Parse(Convert.ToString(v, Inv)!),
				SqlColumnType.VarBinary => v as byte[] ?? Encoding.UTF8.GetBytes(Convert.ToString(v, Inv)!),
				_ => v as string ?? (v is byte[] b ? "0x" + Convert.ToHexString(b) : Convert.ToString(v, Inv)),
			};
		}
		catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException)
		{
			throw new SqlServerError(245, $"Conversion failed when converting the value '{v}' to data type {c.Type.ToString().ToLowerInvariant()}.");
		}
	}

	/// <summary>A client value as SQLite stores it: dates normalised, GUIDs as upper-case text.</summary>
	private static object Bind(object? v) => v switch
	{
		null => DBNull.Value,
		DateTime d => d.ToString(Iso, Inv),
		DateTimeOffset o => o.DateTime.ToString(Iso, Inv),
		Guid g => g.ToString().ToUpperInvariant(),
		bool b => b ? 1L : 0L,
		decimal m => (double)m,
		char or TimeSpan => v.ToString()!,
		_ => v,
	};

	private static SqlServerError DateError() => new(241, "Conversion failed when converting date and/or time from character string.");

	/// <summary>Reads a date string: year first (ISO) always, otherwise in the session's date order.</summary>
	private DateTime? ParseDate(string s)
	{
		s = Regex.Replace(s.Trim(), @"^(\d{4})(\d\d)(\d\d)\b", "$1-$2-$3");
		Match m = Regex.Match(s, @"^(\d{1,4})[-/.](\d{1,2})[-/.](\d{1,4})(?:[ T]+(\d{1,2}):(\d{1,2})(?::(\d{1,2})(?:[.:,](\d{1,7}))?)?\s*([AaPp][Mm])?)?$");
		if (!m.Success)
		{
			return Regex.IsMatch(s, "[A-Za-z]{3}") && DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out DateTime t) ? t : null;
		}

		int G(int i) => m.Groups[i].Success ? int.Parse(m.Groups[i].Value, Inv) : 0;
		string order = m.Groups[1].Length == 4 ? "ymd" : _dateFormat;
		int[] p = [G(1), G(2), G(3)];
		int y = p[order.IndexOf('y')], h = G(4);
		y += y >= 100 ? 0 : y < 50 ? 2000 : 1900;
		h = m.Groups[8].Success ? (h % 12) + (char.ToUpperInvariant(m.Groups[8].Value[0]) == 'P' ? 12 : 0) : h;
		try
		{
			return new DateTime(y, p[order.IndexOf('m')], p[order.IndexOf('d')], h, G(5), G(6)).AddTicks(m.Groups[7].Success ? long.Parse(m.Groups[7].Value.PadRight(7, '0'), Inv) : 0);
		}
		catch (ArgumentOutOfRangeException)
		{
			return null;
		}
	}

	private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

	private static string SqlName(string schema, string name) => schema.Equals("dbo", Ci) ? name : schema + "." + name;

	private static string SqlName((string Schema, string Name) n) => SqlName(n.Schema, n.Name);

	// ---- errors ---------------------------------------------------------------------------

	private static readonly (Regex Rx, int N, string F)[] Errors =
	[
		(new(@"no such table: (?:main\.|temp\.)?(.+)"), 208, "Invalid object name '{0}'."),
		(new(@"no such column: (.+)"), 207, "Invalid column name '{0}'."),
		(new(@"(?:table|index|view|trigger) ""?(.+?)""? already exists"), 2714, "There is already an object named '{0}' in the database."),
		(new(@"UNIQUE constraint failed: (.+)"), 2627, "Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object '{0}'."),
		(new(@"NOT NULL constraint failed: (.+)\.(.+)"), 515, "Cannot insert the value NULL into column '{1}', table '{0}'; column does not allow nulls. INSERT fails."),
		(new(@"CHECK constraint failed: (.+)"), 547, "The statement conflicted with the CHECK constraint \"{0}\"."),
		(new(@"near ""(.+?)"": syntax error"), 102, "Incorrect syntax near '{0}'."),
		(new(@"incomplete input|syntax error"), 102, "Incorrect syntax near the end of the statement."),
		(new(@"Must add values for the following parameters: (\S+)"), 137, "Must declare the scalar variable \"{0}\"."),
		(new(@"no such function: (.+)"), 195, "'{0}' is not a recognized built-in function name."),
	];

	/// <summary>An exception as SQL Server would report it.</summary>
	private SqlServerError Map(Exception ex)
	{
		if (ex is SqlServerError || _udfError is not null)
		{
			SqlServerError err = ex as SqlServerError ?? _udfError!;
			_udfError = null;
			return err;
		}

		// Only the SQLite messages in Errors get a SQL Server error number; any other failure is
		// reported as 50000 with SQLite's text. For a UNIQUE failure the object in the 2627
		// message is SQLite's column list, such as "t.c", and the text gives no constraint name or
		// duplicate value, unlike SQL Server's.
		Match q = Regex.Match(ex.Message, @"^SQLite Error \d+: '(.*)'\.?$", RegexOptions.Singleline);
		string m = q.Success ? q.Groups[1].Value : ex.Message;
		return Errors.Select(e => (e, g: e.Rx.Match(m))).FirstOrDefault(x => x.g.Success) is ({ } e, { } g)
			? new SqlServerError(e.N, string.Format(Inv, e.F, [.. g.Groups.Values.Skip(1).Select(x => x.Value)]))
			: new SqlServerError(50000, m);
	}
}
