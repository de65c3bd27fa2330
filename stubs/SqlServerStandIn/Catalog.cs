// Stand-in for SQL Server: the catalogue kept in each database's SQLite file (__sys_* tables), the
// sys.* and INFORMATION_SCHEMA views over it, and the DDL that keeps it in step with SQLite.
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

using static SqlServerStandIn.TSql;

namespace SqlServerStandIn;

public sealed partial class Session
{
	private const string Tables = """
		CREATE TABLE IF NOT EXISTS __sys_schemas (schema_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE, owner TEXT);
		INSERT OR IGNORE INTO __sys_schemas VALUES (1, 'dbo', 'dbo'), (2, 'guest', 'guest'), (3, 'INFORMATION_SCHEMA', 'INFORMATION_SCHEMA'), (4, 'sys', 'sys');
		CREATE TABLE IF NOT EXISTS __sys_objects (object_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE, schema_id int, parent_object_id int, type TEXT, sqlname TEXT COLLATE NOCASE,
			definition TEXT, extra TEXT, create_date datetime, modify_date datetime);
		CREATE TABLE IF NOT EXISTS __sys_indexes (object_id int, name TEXT COLLATE NOCASE, index_id int, type_desc TEXT, is_unique bit, is_primary_key bit, is_unique_constraint bit,
			is_disabled bit, sqlname TEXT, sql TEXT);
		CREATE TABLE IF NOT EXISTS __sys_extprops (class tinyint, major_id int, col TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, value);
		CREATE TABLE IF NOT EXISTS __sys_identity (object_id int, col TEXT COLLATE NOCASE, type TEXT, seed int);
		""";

	private const string MasterTables = """
		CREATE TABLE IF NOT EXISTS __sys_databases (database_id INTEGER PRIMARY KEY, name TEXT COLLATE NOCASE UNIQUE, collation_name TEXT, recovery_model_desc TEXT);
		INSERT OR IGNORE INTO __sys_databases VALUES (1, 'master', 'SQL_Latin1_General_CP1_CI_AS', 'SIMPLE');
		""";

	private const string Views = """
		CREATE TEMP VIEW "sys.schemas" AS SELECT schema_id, name, 1 AS principal_id FROM __sys_schemas;
		CREATE TEMP VIEW "sys.objects" AS SELECT object_id, name, schema_id, parent_object_id, type, CASE type WHEN 'U' THEN 'USER_TABLE' WHEN 'V' THEN 'VIEW'
			WHEN 'P' THEN 'SQL_STORED_PROCEDURE' WHEN 'FN' THEN 'SQL_SCALAR_FUNCTION' WHEN 'IF' THEN 'SQL_INLINE_TABLE_VALUED_FUNCTION' WHEN 'TF' THEN 'SQL_TABLE_VALUED_FUNCTION'
			WHEN 'TR' THEN 'SQL_TRIGGER' WHEN 'PK' THEN 'PRIMARY_KEY_CONSTRAINT' WHEN 'UQ' THEN 'UNIQUE_CONSTRAINT' WHEN 'F' THEN 'FOREIGN_KEY_CONSTRAINT'
			WHEN 'C' THEN 'CHECK_CONSTRAINT' WHEN 'D' THEN 'DEFAULT_CONSTRAINT' WHEN 'SN' THEN 'SYNONYM' END AS type_desc, create_date, modify_date FROM __sys_objects;
		CREATE TEMP VIEW "sys.tables" AS SELECT * FROM "sys.objects" WHERE type = 'U';
		CREATE TEMP VIEW "sys.synonyms" AS SELECT o.*, extra AS base_object_name FROM "sys.objects" o JOIN __sys_objects USING (object_id) WHERE o.type = 'SN';
		CREATE TEMP VIEW "sys.sql_modules" AS SELECT object_id, definition FROM __sys_objects WHERE definition IS NOT NULL;
		CREATE TEMP VIEW "sys.indexes" AS SELECT object_id, name, index_id, min(index_id, 2) AS type, type_desc, is_unique, is_primary_key, is_unique_constraint, is_disabled FROM __sys_indexes;
		CREATE TEMP VIEW "sys.extended_properties" AS SELECT class, CASE class WHEN 0 THEN 'DATABASE' WHEN 1 THEN 'OBJECT_OR_COLUMN' ELSE 'SCHEMA' END AS class_desc, major_id,
			ifnull((SELECT p.cid + 1 FROM __sys_objects o, pragma_table_info(o.sqlname) p WHERE o.object_id = e.major_id AND p.name = e.col), 0) AS minor_id, name, value FROM __sys_extprops e;
		CREATE TEMP VIEW "sys.sysobjects" AS SELECT object_id AS id, name, type AS xtype, schema_id AS uid, type, parent_object_id AS parent_obj FROM __sys_objects;
		CREATE TEMP VIEW "sys.database_files" AS SELECT 1 AS file_id, 0 AS type, 'ROWS' AS type_desc, {db} AS name, {path} AS physical_name, __filesize(0) AS size
			UNION ALL SELECT 2, 1, 'LOG', {log}, {wal}, __filesize(1);
		CREATE TEMP TABLE "sys.databases" (name TEXT COLLATE NOCASE, database_id int, collation_name TEXT, recovery_model_desc TEXT);
		CREATE TEMP VIEW "INFORMATION_SCHEMA.TABLES" AS SELECT {db} AS TABLE_CATALOG, s.name AS TABLE_SCHEMA, o.name AS TABLE_NAME,
			CASE o.type WHEN 'U' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM __sys_objects o JOIN __sys_schemas s USING (schema_id) WHERE o.type IN ('U', 'V');
		CREATE TEMP VIEW "INFORMATION_SCHEMA.COLUMNS" AS SELECT {db} AS TABLE_CATALOG, s.name AS TABLE_SCHEMA, o.name AS TABLE_NAME, p.name COLLATE NOCASE AS COLUMN_NAME,
			p.cid + 1 AS ORDINAL_POSITION, p.dflt_value AS COLUMN_DEFAULT, CASE WHEN p."notnull" THEN 'NO' ELSE 'YES' END AS IS_NULLABLE,
			CASE WHEN p.type = 'INTEGER' THEN ifnull(i.type, 'int') ELSE lower(trim(substr(p.type, 1, instr(p.type || '(', '(') - 1))) END AS DATA_TYPE,
			CASE WHEN p.type LIKE '%char%(%' OR p.type LIKE '%binary%(%' THEN CAST(substr(p.type, instr(p.type, '(') + 1) AS int) END AS CHARACTER_MAXIMUM_LENGTH
			FROM __sys_objects o JOIN __sys_schemas s USING (schema_id) JOIN pragma_table_info(o.sqlname) p
			LEFT JOIN __sys_identity i ON i.object_id = o.object_id AND i.col = p.name WHERE o.type IN ('U', 'V');
		CREATE TEMP VIEW "INFORMATION_SCHEMA.ROUTINES" AS SELECT {db} AS SPECIFIC_CATALOG, s.name AS SPECIFIC_SCHEMA, o.name AS SPECIFIC_NAME, {db} AS ROUTINE_CATALOG,
			s.name AS ROUTINE_SCHEMA, o.name AS ROUTINE_NAME, CASE o.type WHEN 'P' THEN 'PROCEDURE' ELSE 'FUNCTION' END AS ROUTINE_TYPE, o.definition AS ROUTINE_DEFINITION
			FROM __sys_objects o JOIN __sys_schemas s USING (schema_id) WHERE o.type IN ('P', 'FN', 'IF', 'TF');
		""";

	private static readonly Dictionary<string, string> Props = new(StringComparer.OrdinalIgnoreCase)
	{
		["IsUserTable"] = "U", ["IsTable"] = "U", ["IsView"] = "V", ["IsProcedure"] = "P", ["IsTrigger"] = "TR", ["IsScalarFunction"] = "FN",
		["IsTableFunction"] = "IF TF", ["IsPrimaryKey"] = "PK", ["IsConstraint"] = "PK UQ F C D",
	};

	private sealed record SysObject(long Id, string Type, string? Sql, long Parent);

	private sealed record SysIndex(string? SqlName, string? Sql, bool Disabled, bool Pk, bool Uq);

	/// <summary>Creates the catalogue tables of a database file that has none yet.</summary>
	internal static void Init(SqliteConnection c, bool master)
	{
		if (Rows(Cmd(c, null, "SELECT 1 FROM sqlite_master WHERE name = @p0", [master ? "__sys_databases" : "__sys_identity"])).Count == 0)
		{
			Run(c, "BEGIN IMMEDIATE; " + Tables + (master ? MasterTables : "") + " COMMIT;");
		}
	}

	/// <summary>Functions and temp views of one connection.</summary>
	private void Setup(SqliteConnection c, string db)
	{
		static string Literal(string s) => "'" + s.Replace("'", "''") + "'";
		string file = _engine.FileOf(db);
		Run(c, Views.Replace("{db}", Literal(db)).Replace("{log}", Literal(db + "_log")).Replace("{path}", Literal(file)).Replace("{wal}", Literal(file + "-wal")));
		// GETDATE here returns the current local time as a formatted string, because SQLite has no
		// date type, whereas SQL Server returns a datetime value; GETUTCDATE on the next line
		// differs in the same way.
		c.CreateFunction("getdate", () => DateTime.Now.ToString(Iso, Inv));
		c.CreateFunction("getutcdate", () => DateTime.UtcNow.ToString(Iso, Inv));
		c.CreateFunction("newid", () => Guid.NewGuid().ToString().ToUpperInvariant());
		// DB_NAME is registered here only without arguments, so a call that passes a database id
		// is not resolved, whereas SQL Server's DB_NAME also accepts a database_id.
		c.CreateFunction("db_name", () => Database);
		c.CreateFunction("len", (string? s) => s?.TrimEnd(' ').Length);
		c.CreateFunction("object_id", (string? n) => ObjectId(n, null));
		c.CreateFunction("object_id", (string? n, string? t) => ObjectId(n, t));
		c.CreateFunction("object_name", (long? id) => Scalar("SELECT name FROM __sys_objects WHERE object_id = @p0", id));
		c.CreateFunction("schema_name", (long? id) => Scalar("SELECT name FROM __sys_schemas WHERE schema_id = @p0", id));
		c.CreateFunction("objectproperty", (long? id, string? p) => Scalar("SELECT type FROM __sys_objects WHERE object_id = @p0", id) is string t
			&& Props.TryGetValue(p ?? "", out string? ts) ? (ts.Split(' ').Contains(t) ? 1 : 0) : (int?)null);
		c.CreateFunction("__todate", (object? v) => v is string s ? (ParseDate(s) ?? throw Udf(DateError())).ToString(Iso, Inv) : v);
		c.CreateFunction("__filesize", (long k) => new FileInfo(_engine.FileOf(Database) + (k == 1 ? "-wal" : "")) is { Exists: true } f ? (int)((f.Length + 8191) / 8192) : 0);
	}

	/// <summary>Keeps an error thrown inside a SQLite function, so that its number survives SQLite.</summary>
	private SqlServerError Udf(SqlServerError e) => _udfError = e;

	private long? ObjectId(string? n, string? type) => n is null ? null
		: Obj(Resolve(n)) is { } x && (type is null || x.Type.Equals(type.Trim(), Ci)) ? x.Id : null;

	private SysObject? Obj((string Schema, string Name) n) => Rows("SELECT object_id, type, sqlname, parent_object_id FROM __sys_objects o JOIN __sys_schemas s USING (schema_id) WHERE s.name = @p0 AND o.name = @p1",
		n.Schema, n.Name).Select(r => new SysObject((long)r[0]!, (string)r[1]!, r[2] as string, (long)r[3]!)).FirstOrDefault();

	private SysObject? Table(string n) => Obj(Resolve(n)) is { Type: "U" } o ? o : null;

	private SysObject TableOr(string n, int error) => Table(n) ?? throw new SqlServerError(error, $"Cannot find the object \"{n}\" because it does not exist or you do not have permissions.");

	private SysIndex? Index(long table, string name) => Rows("SELECT sqlname, sql, is_disabled, is_primary_key, is_unique_constraint FROM __sys_indexes WHERE object_id = @p0 AND name = @p1", table, name)
		.Select(r => new SysIndex(r[0] as string, r[1] as string, (long)r[2]! != 0, (long)r[3]! != 0, (long)r[4]! != 0)).FirstOrDefault();

	private long? SchemaId(string name) => Scalar("SELECT schema_id FROM __sys_schemas WHERE name = @p0", name) as long?;

	private static SqlServerError Syntax(string near) => new(102, $"Incorrect syntax near '{near}'.");

	private long AddObj(string schema, string name, string type, long parent = 0, string? sqlName = null, string? def = null, string? extra = null)
	{
		long sid = SchemaId(schema) ?? throw new SqlServerError(2760, $"The specified schema name \"{schema}\" either does not exist or you do not have permission to use it.");
		_ = Obj((schema, name)) is null ? 0 : throw new SqlServerError(2714, $"There is already an object named '{name}' in the database.");
		NonQuery("INSERT INTO __sys_objects (name, schema_id, parent_object_id, type, sqlname, definition, extra, create_date, modify_date) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p7)",
			name, sid, parent, type, sqlName, def, extra, DateTime.Now.ToString(Iso, Inv));
		return (long)Scalar("SELECT last_insert_rowid()")!;
	}

	/// <summary>Removes an object from the catalogue with its constraints, triggers, indexes, identity and properties.</summary>
	private void DropObj(long id) => NonQuery("DELETE FROM __sys_extprops WHERE class = 1 AND major_id IN (SELECT object_id FROM __sys_objects WHERE @p0 IN (object_id, parent_object_id)); "
		+ "DELETE FROM __sys_indexes WHERE object_id = @p0; DELETE FROM __sys_identity WHERE object_id = @p0; DELETE FROM __sys_objects WHERE @p0 IN (object_id, parent_object_id)", id);

	/// <summary>Triggers that store a table's date columns normalised (strings read in the session's date order).</summary>
	private void SyncDates(string sq, bool create = true)
	{
		Rows("SELECT name FROM sqlite_master WHERE type = 'trigger' AND tbl_name = @p0 AND name GLOB '__dt*'", sq).ForEach(r => NonQuery($"DROP TRIGGER {QuoteIdentifier((string)r[0]!)}"));
		List<string> dc = [.. ColumnsOf(sq).Where(c => IsDate(c.Decl)).Select(c => QuoteIdentifier(c.Name))];
		if (create && dc.Count > 0)
		{
			string body = $"ON {QuoteIdentifier(sq)} BEGIN UPDATE {QuoteIdentifier(sq)} SET {string.Join(", ", dc.Select(c => $"{c} = __todate(NEW.{c})"))} WHERE rowid = NEW.rowid; END";
			NonQuery($"CREATE TRIGGER {QuoteIdentifier("__dti_" + sq)} AFTER INSERT {body}; CREATE TRIGGER {QuoteIdentifier("__dtu_" + sq)} AFTER UPDATE OF {string.Join(", ", dc)} {body}");
		}
	}

	/// <summary>
	/// An identity column always becomes SQLite's INTEGER PRIMARY KEY AUTOINCREMENT, so its values
	/// are unique and not null even when no key is declared; in SQL Server, IDENTITY alone enforces
	/// no uniqueness.
	/// </summary>
	private static string Def(Col c) => c.Ident ? $"{QuoteIdentifier(c.Name)} INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT"
		: $"{QuoteIdentifier(c.Name)} {c.Decl}{(c.NotNull ? " NOT NULL" : "")}{(c.Dflt is null ? "" : " DEFAULT " + c.Dflt)} {c.Extra}{(IsText(c.Decl) || c.Decl.StartsWith("uniqueidentifier", Ci) ? " COLLATE NOCASE" : "")}";

	/// <summary>A T-SQL column definition; its key, foreign-key and named default constraints go to cons.</summary>
	private Col ColDef(string e, List<string> cons, out long seed)
	{
		Match m = Regex.Match(e.Trim(), @"^(\[(?:[^\]]|\]\])*\]|""[^""]*""|[\w#@$]+)\s*(.*)$", I);
		string name = Unq(m.Groups[1].Value), r = m.Groups[2].Value;
		seed = 1;
		if (Regex.IsMatch(r, @"^AS\b", I))
		{
			return new Col(name, "", Extra: "GENERATED ALWAYS " + Sql(Regex.Replace(r, @"\bPERSISTED\b", "", I)));
		}

		Match t = Regex.Match(r, @"^(?:\[(?<t>[^\]]+)\]|(?<t>\w+))(?:\s*\((?<a>[^)]*)\))?", I);
		(string type, string a) = (t.Groups["t"].Value.ToLowerInvariant(), t.Groups["a"].Value.Replace(" ", "")) switch
		{
			("integer", string x) => ("int", x),
			("sysname", _) => ("nvarchar", "128"),
			("timestamp", string x) => ("rowversion", x),
			(string y, string x) => (y, x.Equals("max", Ci) ? "-1" : x),
		};
		r = r[t.Length..];
		// Only the seed of IDENTITY(seed, increment) is captured; the increment is matched and
		// then discarded, so values always step by one here, whereas SQL Server applies the
		// declared increment.
		Match id = Regex.Match(r, @"\bIDENTITY\b(?:\s*\(\s*(-?\d+)\s*,\s*-?\d+\s*\))?", I);
		if (id.Success)
		{
			seed = id.Groups[1].Success ? long.Parse(id.Groups[1].Value, Inv) : 1;
			r = r.Remove(id.Index, id.Length);
		}

		const string Key = @"(?:\bCONSTRAINT\s+(" + N + @")\s+)?\b(PRIMARY\s+KEY|UNIQUE)(?:\s+(NONCLUSTERED|CLUSTERED))?";
		const string Fk = @"(?:\bCONSTRAINT\s+(" + N + @")\s+)?(?:FOREIGN\s+KEY\s+)?\bREFERENCES\s+(" + N + @"\s*(?:\([^)]*\))?(?:\s+ON\s+(?:DELETE|UPDATE)\s+(?:NO\s+ACTION|CASCADE|SET\s+NULL|SET\s+DEFAULT))*)";
		cons.AddRange(Regex.Matches(r, Key, I).Select(k => $"{(k.Groups[1].Success ? "CONSTRAINT " + k.Groups[1].Value : "")} {k.Groups[2].Value} {k.Groups[3].Value} ({QuoteIdentifier(name)})"));
		cons.AddRange(Regex.Matches(r, Fk, I).Select(k => $"{(k.Groups[1].Success ? "CONSTRAINT " + k.Groups[1].Value : "")} FOREIGN KEY ({QuoteIdentifier(name)}) REFERENCES {k.Groups[2].Value}"));
		r = Regex.Replace(Regex.Replace(r, Key, "", I), Fk, "", I);
		string? dflt = null;
		Match d = Regex.Match(r, @"(?:\bCONSTRAINT\s+(" + N + @")\s+)?\bDEFAULT\s+", I);
		if (d.Success)
		{
			int s = d.Index + d.Length, en = r[s] == '(' ? Close(r, s) + 1 : s + Regex.Match(r[s..], @"^(?:N?'(?:[^']|'')*'|[-+]?[\w.]+(?:\s*\(\s*\))?)").Length;
			dflt = Sql(r[s..en]).Trim();
			dflt = dflt.StartsWith('(') ? dflt : "(" + dflt + ")";
			cons.AddRange(d.Groups[1].Success ? [$"CONSTRAINT {d.Groups[1].Value} DEFAULT {dflt} FOR {QuoteIdentifier(name)}"] : []);
			r = r[..d.Index] + r[en..];
		}

		// The column's COLLATE clause is removed, and Def then gives every text or
		// uniqueidentifier column NOCASE; SQL Server applies the declared collation instead.
		// ROWGUIDCOL, SPARSE and NOT FOR REPLICATION are also dropped without any effect.
		r = Regex.Replace(r, @"\bCOLLATE\s+\w+|\bROWGUIDCOL\b|\bSPARSE\b|\bNOT\s+FOR\s+REPLICATION\b", "", I);
		bool nn = Regex.IsMatch(r, @"\bNOT\s+NULL\b", I);
		r = Regex.Replace(r, @"\b(?:NOT\s+)?NULL\b", "", I).Trim();
		return new Col(name, a.Length > 0 ? $"{type}({a})" : type, nn || id.Success, dflt, id.Success, r.Length > 0 ? Sql(r) : "");
	}

	private void CreateTable(string s)
	{
		Match m = Regex.Match(s, @"^CREATE\s+TABLE\s+(" + N + @")\s*\(", I);
		(string sc, string nm) = m.Success ? Resolve(m.Groups[1].Value) : throw Syntax("TABLE");
		string sq = SqlName(sc, nm);
		List<string> cons = [];
		List<Col> cols = [];
		long seed = 1;
		foreach (string e in SplitTop(s[m.Length..Close(s, m.Length - 1)]))
		{
			if (Regex.IsMatch(e, @"^(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN|CHECK)\b", I))
			{
				cons.Add(e);
				continue;
			}

			cols.Add(ColDef(e, cons, out long sd));
			seed = cols[^1].Ident ? sd : seed;
		}

		long id = AddObj(sc, nm, "U", 0, sq);
		NonQuery($"CREATE TABLE {QuoteIdentifier(sq)} ({string.Join(", ", cols.Select(Def))})");
		Created(id, sq, cols, seed);
		cons.ForEach(e => Constraint(e, id, sc, nm, sq));
	}

	/// <summary>Catalogue rows of a new table: identity, heap index row; and its date triggers.</summary>
	private void Created(long id, string sq, List<Col> cols, long seed)
	{
		foreach (Col c in cols.Where(c => c.Ident))
		{
			NonQuery("INSERT INTO __sys_identity VALUES (@p0, @p1, @p2, @p3)", id, c.Name, c.Decl, seed);
			Reseed(sq, seed);
		}

		Heap(id);
		SyncDates(sq);
	}

	private void Reseed(string sq, long seed)
	{
		if (Scalar("SELECT 1 FROM sqlite_master WHERE name = 'sqlite_sequence'") is not null)
		{
			NonQuery("DELETE FROM sqlite_sequence WHERE name = @p0; INSERT INTO sqlite_sequence (name, seq) SELECT @p0, @p1 WHERE @p1 <> 0", sq, seed - 1);
		}
	}

	/// <summary>A table constraint: PK and UQ become unique indexes; FK, CHECK and DEFAULT are kept in the catalogue only.</summary>
	private void Constraint(string e, long tid, string sc, string nm, string sq)
	{
		Match m = Regex.Match(e.Trim(), @"^(?:CONSTRAINT\s+(" + N + @")\s+)?(PRIMARY\s+KEY|UNIQUE|FOREIGN\s+KEY|CHECK|DEFAULT)\s*(NONCLUSTERED|CLUSTERED)?\s*(.*)$", I);
		string k = m.Success ? m.Groups[2].Value.ToUpperInvariant()[..2] : throw Syntax(e), r = m.Groups[4].Value;
		string name = m.Groups[1].Success ? Unq(m.Groups[1].Value)
			: $"{k switch { "PR" => "PK", "UN" => "UQ", "FO" => "FK", "CH" => "CK", _ => "DF" }}__{nm}__{Guid.NewGuid().ToString("N")[..16].ToUpperInvariant()}";
		if (k is "PR" or "UN")
		{
			bool pk = k == "PR", cl = m.Groups[3].Success ? m.Groups[3].Value.Equals("CLUSTERED", Ci) : pk && Scalar("SELECT 1 FROM __sys_indexes WHERE object_id = @p0 AND index_id = 1", tid) is null;
			_ = pk && Scalar("SELECT 1 FROM __sys_indexes WHERE object_id = @p0 AND is_primary_key", tid) is not null ? throw new SqlServerError(1779, $"Table '{nm}' already has a primary key defined on it.") : 0;
			string cols = r[1..Close(r, 0)];
			AddObj(sc, name, pk ? "PK" : "UQ", tid);

			// A primary key on the identity column alone is SQLite's INTEGER PRIMARY KEY: no index of its own.
			bool rowid = pk && Unq(Regex.Replace(cols.Trim(), @"\s+(ASC|DESC)$", "", I)).Equals(Scalar("SELECT col FROM __sys_identity WHERE object_id = @p0", tid) as string, Ci);
			AddIndex(tid, nm, name, cl, true, pk, rowid ? null : $"ON {QuoteIdentifier(sq)} ({Sql(cols)})", sq);
		}
		else
		{
			Match f = Regex.Match(r, @"^\(.*?\)\s*REFERENCES\s+(" + N + ")", I);
			_ = k != "FO" || Table(f.Groups[1].Value) is not null ? 0 : throw new SqlServerError(1767, $"Foreign key '{name}' references invalid table '{f.Groups[1].Value}'.");
			// Foreign key, CHECK and DEFAULT constraints become catalogue rows only, keeping their
			// text in extra. Apart from checking that a referenced table exists, they are not
			// enforced here, so rows that break them are accepted, whereas SQL Server rejects such
			// rows.
			AddObj(sc, name, k == "FO" ? "F" : k == "CH" ? "C" : "D", tid, null, null, e.Trim());
		}
	}

	/// <summary>Creates the SQLite index ('on' null: none) and its catalogue row.</summary>
	private void AddIndex(long tid, string table, string name, bool clustered, bool unique, bool pk, string? on, string sq, bool constraint = true)
	{
		_ = Index(tid, name) is null ? 0 : throw new SqlServerError(1913, $"The operation failed because an index or statistics with name '{name}' already exists on table '{table}'.");
		_ = !clustered || Scalar("SELECT 1 FROM __sys_indexes WHERE object_id = @p0 AND index_id = 1", tid) is null ? 0
			: throw new SqlServerError(1902, $"Cannot create more than one clustered index on table '{table}'. Drop the existing clustered index before creating another.");
		string? idx = on is null ? null : sq + "." + name, sql = on is null ? null : $"CREATE {(unique ? "UNIQUE " : "")}INDEX {QuoteIdentifier(idx!)} {on}";
		if (sql is not null)
		{
			NonQuery(sql);
		}

		NonQuery("DELETE FROM __sys_indexes WHERE object_id = @p0 AND index_id = 0 AND @p1", tid, clustered);
		NonQuery("INSERT INTO __sys_indexes SELECT @p0, @p1, CASE WHEN @p2 THEN 1 ELSE max(ifnull(max(index_id), 1) + 1, 2) END, @p3, @p4, @p5, @p6, 0, @p7, @p8 FROM __sys_indexes WHERE object_id = @p0",
			tid, name, clustered, clustered ? "CLUSTERED" : "NONCLUSTERED", unique, pk && constraint, !pk && constraint, idx, sql);
	}

	/// <summary>The index_id 0 row (HEAP) of a table without a clustered index, as on SQL Server.</summary>
	private void Heap(long tid) => NonQuery("INSERT INTO __sys_indexes SELECT @p0, NULL, 0, 'HEAP', 0, 0, 0, 0, NULL, NULL WHERE NOT EXISTS (SELECT 1 FROM __sys_indexes WHERE object_id = @p0 AND index_id < 2)", tid);

	private void CreateIndex(string s)
	{
		Match m = Regex.Match(s, @"^CREATE\s+(UNIQUE\s+)?(?:(NONCLUSTERED|CLUSTERED)\s+)?INDEX\s+(" + N + @")\s+ON\s+(" + N + @")\s*\(([^)]*)\)", I);
		SysObject t = m.Success ? TableOr(m.Groups[4].Value, 1088) : throw Syntax("INDEX");
		AddIndex(t.Id, Resolve(m.Groups[4].Value).Name, Unq(m.Groups[3].Value), m.Groups[2].Value.Equals("CLUSTERED", Ci), m.Groups[1].Success, false, $"ON {QuoteIdentifier(t.Sql!)} ({Sql(m.Groups[5].Value)})", t.Sql!, false);
	}

	private void DropIndex(string s)
	{
		Match m = Regex.Match(s, @"^DROP\s+INDEX\s+(IF\s+EXISTS\s+)?(" + N + @")(?:\s+ON\s+(" + N + "))?", I);
		List<string> p = RawParts(m.Groups[2].Value);
		string table = m.Groups[3].Success ? m.Groups[3].Value : string.Join(".", p[..^1]), name = Unq(p[^1]), what = $"{Resolve(table).Name}.{name}";
		SysObject? t = Table(table);
		if ((t is null ? null : Index(t.Id, name)) is not { } ix)
		{
			_ = m.Groups[1].Success ? 0 : throw new SqlServerError(3701, $"Cannot drop the index '{what}', because it does not exist or you do not have permission.");
			return;
		}

		_ = !ix.Pk && !ix.Uq ? 0 : throw new SqlServerError(3723, $"An explicit DROP INDEX is not allowed on index '{what}'. It is being used for {(ix.Pk ? "PRIMARY KEY" : "UNIQUE KEY")} constraint enforcement.");
		DropIdx(t!.Id, name, ix);
	}

	private void DropIdx(long tid, string name, SysIndex ix)
	{
		if (!ix.Disabled && ix.SqlName is not null)
		{
			NonQuery($"DROP INDEX IF EXISTS {QuoteIdentifier(ix.SqlName)}");
		}

		NonQuery("DELETE FROM __sys_indexes WHERE object_id = @p0 AND name = @p1", tid, name);
		Heap(tid);
	}

	/// <summary>ALTER INDEX … DISABLE drops the SQLite index; REBUILD creates it again (or reindexes it).</summary>
	private void AlterIndex(string s)
	{
		Match m = Regex.Match(s, @"^ALTER\s+INDEX\s+(" + N + @")\s+ON\s+(" + N + @")\s+(\w+)", I);
		SysObject t = m.Success ? TableOr(m.Groups[2].Value, 1088) : throw Syntax("INDEX");
		string name = Unq(m.Groups[1].Value), op = m.Groups[3].Value.ToUpperInvariant();
		List<string> names = [.. Rows("SELECT name FROM __sys_indexes WHERE object_id = @p0 AND (name = @p1 OR @p1 = 'ALL')", t.Id, name).Select(r => (string)r[0]!)];
		_ = names.Count > 0 ? 0 : throw new SqlServerError(1088, $"Cannot find index '{name}' on table '{m.Groups[2].Value}'.");
		foreach (string n in names)
		{
			SysIndex ix = Index(t.Id, n)!;
			// Disabling an index only drops its SQLite index and marks the catalogue row. The
			// table stays readable even when the disabled index is the clustered one, unlike SQL
			// Server, where disabling the clustered index makes the table's data inaccessible.
			if (op == "DISABLE" && !ix.Disabled && ix.SqlName is not null)
			{
				NonQuery($"DROP INDEX IF EXISTS {QuoteIdentifier(ix.SqlName)}");
			}
			else if (op == "REBUILD" && ix.Sql is not null)
			{
				NonQuery(ix.Disabled ? ix.Sql : $"REINDEX {QuoteIdentifier(ix.SqlName!)}");
			}

			NonQuery("UPDATE __sys_indexes SET is_disabled = @p2 WHERE object_id = @p0 AND name = @p1", t.Id, n, op == "DISABLE" || (op != "REBUILD" && ix.Disabled));
		}
	}

	private void AlterTable(string s)
	{
		Match m = Regex.Match(s, @"^ALTER\s+TABLE\s+(" + N + @")\s+(?:WITH\s+(?:NO)?CHECK\s+)?(\w+)\b\s*(.*)$", I);
		SysObject o = m.Success ? TableOr(m.Groups[1].Value, 4902) : throw Syntax("TABLE");
		(string sc, string nm) = Resolve(m.Groups[1].Value);
		string sq = o.Sql!, r = m.Groups[3].Value, op = m.Groups[2].Value.ToUpperInvariant();
		if (op == "ADD" && Regex.IsMatch(r, @"^(CONSTRAINT|PRIMARY|UNIQUE|FOREIGN|CHECK|DEFAULT)\b", I))
		{
			SplitTop(r).ForEach(e => Constraint(e, o.Id, sc, nm, sq));
		}
		else if (op == "ADD")
		{
			foreach (string e in SplitTop(Regex.Replace(r, @"^COLUMN\s+", "", I)))
			{
				List<string> cons = [];
				Col c = ColDef(e, cons, out _);
				_ = !ColumnsOf(sq).Any(x => x.Name.Equals(c.Name, Ci)) ? 0
					: throw new SqlServerError(2705, $"Column names in each table must be unique. Column name '{c.Name}' in table '{nm}' is specified more than once.");
				try
				{
					NonQuery($"ALTER TABLE {QuoteIdentifier(sq)} ADD COLUMN {Def(c)}");
				}
				catch (SqliteException ex) when (!c.Ident && Regex.IsMatch(ex.Message, "non-constant default|NOT NULL"))
				{
					Rebuild(o, sc, nm, cols => cols.Add(c));
				}

				cons.ForEach(k => Constraint(k, o.Id, sc, nm, sq));
			}

			SyncDates(sq);
		}
		else if (op == "DROP")
		{
			Match d = Regex.Match(r, @"^(COLUMN|CONSTRAINT)?\s*(IF\s+EXISTS\s+)?(.*)$", I);
			foreach (string n in SplitTop(d.Groups[3].Value).Select(x => Unq(Regex.Replace(x, @"^(COLUMN|CONSTRAINT)\s+", "", I))))
			{
				if (d.Groups[1].Value.Equals("COLUMN", Ci) && ColumnsOf(sq).Any(c => c.Name.Equals(n, Ci)))
				{
					SyncDates(sq, false);
					NonQuery($"ALTER TABLE {QuoteIdentifier(sq)} DROP COLUMN {QuoteIdentifier(n)}");
					NonQuery("DELETE FROM __sys_extprops WHERE class = 1 AND major_id = @p0 AND col = @p1", o.Id, n);
					SyncDates(sq);
				}
				else if (!d.Groups[1].Value.Equals("COLUMN", Ci) && Obj((sc, n)) is { } k && k.Parent == o.Id)
				{
					if (Index(o.Id, n) is { } ix)
					{
						DropIdx(o.Id, n, ix);
					}

					NonQuery("DELETE FROM __sys_objects WHERE object_id = @p0", k.Id);
				}
				else if (!d.Groups[2].Success)
				{
					throw d.Groups[1].Value.Equals("COLUMN", Ci) ? new SqlServerError(4924, $"ALTER TABLE DROP COLUMN failed because column '{n}' does not exist in table '{nm}'.")
						: new SqlServerError(3728, $"'{n}' is not a constraint.");
				}
			}
		}
		else if (op == "ALTER")
		{
			Col nc = ColDef(Regex.Replace(r, @"^COLUMN\s+", "", I), [], out _);
			Rebuild(o, sc, nm, cols =>
			{
				int i = cols.FindIndex(c => c.Name.Equals(nc.Name, Ci));
				cols[i >= 0 ? i : throw new SqlServerError(4924, $"ALTER TABLE ALTER COLUMN failed because column '{nc.Name}' does not exist in table '{nm}'.")]
					= cols[i] with { Decl = cols[i].Ident ? cols[i].Decl : nc.Decl, NotNull = nc.NotNull || cols[i].Ident };
			});
		}
		else if (op == "REBUILD")
		{
			// ALTER TABLE … REBUILD only reindexes the SQLite table. NOCHECK, CHECK, ENABLE,
			// DISABLE and SET are accepted by the next test and have no effect here, whereas SQL
			// Server changes constraint checking, trigger state or table options.
			NonQuery($"REINDEX {QuoteIdentifier(sq)}");
		}
		else if (op is not ("NOCHECK" or "CHECK" or "ENABLE" or "DISABLE" or "SET"))
		{
			throw Syntax(op);
		}
	}

	/// <summary>Rebuilds a table with edited columns (SQLite has no ALTER COLUMN), keeping rows, indexes and identity.</summary>
	private void Rebuild(SysObject o, string sc, string nm, Action<List<Col>> edit)
	{
		string sq = o.Sql!, tmp = "__rebuild_" + sq;
		List<Col> cols = ColumnsOf(sq);
		string keep = string.Join(", ", cols.Select(c => QuoteIdentifier(c.Name)));
		edit(cols);
		List<object?[]> idx = Rows("SELECT sql FROM sqlite_master WHERE type = 'index' AND tbl_name = @p0 AND sql IS NOT NULL", sq);
		object? seq = Scalar("SELECT 1 FROM sqlite_master WHERE name = 'sqlite_sequence'") is null ? null : Scalar("SELECT seq FROM sqlite_sequence WHERE name = @p0", sq);
		NonQuery($"CREATE TABLE {QuoteIdentifier(tmp)} ({string.Join(", ", cols.Select(Def))})");
		try
		{
			NonQuery($"INSERT INTO {QuoteIdentifier(tmp)} ({keep}) SELECT {keep} FROM {QuoteIdentifier(sq)}");
		}
		catch (SqliteException ex) when (Regex.Match(ex.Message, @"NOT NULL constraint failed: [^.]*\.(\w+)") is { Success: true } g)
		{
			throw new SqlServerError(515, $"Cannot insert the value NULL into column '{g.Groups[1].Value}', table '{Database}.{sc}.{nm}'; column does not allow nulls. UPDATE fails.");
		}

		// legacy_alter_table: views that name the table are left as they are while it is swapped.
		NonQuery($"DROP TABLE {QuoteIdentifier(sq)}; PRAGMA legacy_alter_table = ON; ALTER TABLE {QuoteIdentifier(tmp)} RENAME TO {QuoteIdentifier(sq)}; PRAGMA legacy_alter_table = OFF");
		idx.ForEach(r => NonQuery((string)r[0]!));
		NonQuery(seq is null ? "SELECT 0" : "UPDATE sqlite_sequence SET seq = max(seq, @p1) WHERE name = @p0", sq, seq);
		SyncDates(sq);
	}

	/// <summary>SELECT … INTO: a new table with the source columns' declared types, then the rows.</summary>
	private StatementOutcome SelectInto(Match m)
	{
		string sel = Sql(m.Groups[1].Value + " " + m.Groups[3].Value);
		(string sc, string nm) = Resolve(m.Groups[2].Value);
		string sq = SqlName(sc, nm);
		List<Col> cols = [];
		foreach (ResultColumn d in Describe(sel))
		{
			Col? b = d.Table is null ? null : ColumnsOf(d.Table).FirstOrDefault(c => c.Name.Equals(d.Col, Ci));
			cols.Add(b is null ? new Col(d.Name, d.Decl ?? "") : b with { Name = d.Name, Dflt = null, Ident = b.Ident && !cols.Any(c => c.Ident) });
		}

		long id = AddObj(sc, nm, "U", 0, sq);
		NonQuery($"CREATE TABLE {QuoteIdentifier(sq)} ({string.Join(", ", cols.Select(Def))})");
		Created(id, sq, cols, 1);
		using SqliteCommand cmd = UserCmd($"INSERT INTO {QuoteIdentifier(sq)} ({string.Join(", ", cols.Select(c => QuoteIdentifier(c.Name)))}) {sel}");
		int n = cmd.ExecuteNonQuery();
		return new(null, _noCount ? null : n);
	}

	/// <summary>CREATE / ALTER of a view, procedure, function or trigger: the definition is kept exactly as written.</summary>
	private void Module(string s, string text)
	{
		Match m = Regex.Match(s, @"^(CREATE\s+OR\s+ALTER|CREATE|ALTER)\s+(VIEW|PROC|PROCEDURE|FUNCTION|TRIGGER)\s+(" + N + @")(.*)$", I);
		(string sc, string nm) = Resolve(m.Groups[3].Value);
		string op = m.Groups[1].Value.ToUpperInvariant(), rest = m.Groups[4].Value, sq = SqlName(sc, nm);
		string type = m.Groups[2].Value.ToUpperInvariant() switch
		{
			"VIEW" => "V",
			"TRIGGER" => "TR",
			"FUNCTION" => Regex.IsMatch(rest, @"\bRETURNS\s+TABLE\b", I) ? "IF" : Regex.IsMatch(rest, @"\bRETURNS\s+@\w+\s+TABLE\b", I) ? "TF" : "FN",
			_ => "P",
		};
		SysObject? o = Obj((sc, nm));
		_ = op != "ALTER" || o is not null ? 0 : throw new SqlServerError(208, $"Invalid object name '{m.Groups[3].Value}'.");
		_ = op != "CREATE" || o is null ? 0 : throw new SqlServerError(2714, $"There is already an object named '{nm}' in the database.");
		Match on = Regex.Match(rest, @"^\s*ON\s+(" + N + ")", I);
		long parent = type != "TR" ? 0 : (on.Success ? Table(on.Groups[1].Value) : null)?.Id
			?? throw new SqlServerError(8197, $"The object '{on.Groups[1].Value}' does not exist or is invalid for this operation.");
		if (type == "V")
		{
			// Views are also made in SQLite so that they can be selected from.
			Match v = Regex.Match(rest, @"^\s*(\([^)]*\))?\s*(?:WITH\s+\w+(?:\s*,\s*\w+)*\s+)?AS\s+(.*)$", I);
			NonQuery($"DROP VIEW IF EXISTS {QuoteIdentifier(sq)}");
			NonQuery($"CREATE VIEW {QuoteIdentifier(sq)} {Sql(v.Groups[1].Value)} AS {Sql(v.Groups[2].Value).Trim().TrimEnd(';')}");
		}

		if (o is null)
		{
			AddObj(sc, nm, type, parent, type == "V" ? sq : null, text.Trim());
		}
		else
		{
			NonQuery("UPDATE __sys_objects SET definition = @p1, type = @p2, parent_object_id = @p3, modify_date = @p4 WHERE object_id = @p0", o.Id, text.Trim(), type, parent, DateTime.Now.ToString(Iso, Inv));
		}
	}

	/// <summary>DROP TABLE / VIEW / PROCEDURE / FUNCTION / TRIGGER / SYNONYM / SCHEMA [IF EXISTS] a[, b].</summary>
	private void Drop(string s)
	{
		Match m = Regex.Match(s, @"^DROP\s+(\w+)\s+(IF\s+EXISTS\s+)?(.*)$", I);
		string k = m.Groups[1].Value.ToUpperInvariant();
		string[] types = k switch
		{
			"TABLE" => ["U"],
			"VIEW" => ["V"],
			"PROC" or "PROCEDURE" => ["P"],
			"FUNCTION" => ["FN", "IF", "TF"],
			"TRIGGER" => ["TR"],
			"SYNONYM" => ["SN"],
			"SCHEMA" => [],
			_ => throw Syntax(k),
		};
		foreach (string n in SplitTop(m.Groups[3].Value))
		{
			(string sc, string nm) = Resolve(n);
			long? sid = k == "SCHEMA" ? SchemaId(nm) : null;
			SysObject? o = k == "SCHEMA" ? null : Obj((sc, nm)) is { } x && types.Contains(x.Type) ? x : null;
			if (o is null && sid is null)
			{
				_ = m.Groups[2].Success ? 0 : throw new SqlServerError(3701, $"Cannot drop the {(k == "PROC" ? "procedure" : k.ToLowerInvariant())} '{string.Join(".", RawParts(n).Select(Unq))}', because it does not exist or you do not have permission.");
			}
			else if (sid is { } id)
			{
				// Schema ids 1 to 4 are the built-in schemas seeded by Tables, so they can never
				// be dropped. Any other schema is refused while any catalogue object still belongs
				// to it, and the error names one such object.
				_ = id > 4 && Scalar("SELECT name FROM __sys_objects WHERE schema_id = @p0", id) is null ? 0
					: throw new SqlServerError(3729, $"Cannot drop schema '{nm}' because it is being referenced by object '{Scalar("SELECT name FROM __sys_objects WHERE schema_id = @p0", id) ?? nm}'.");
				NonQuery("DELETE FROM __sys_schemas WHERE schema_id = @p0", id);
				_schemas = null;
			}
			else
			{
				NonQuery(o!.Type switch { "U" => $"DROP TABLE {QuoteIdentifier(o.Sql!)}", "V" => $"DROP VIEW IF EXISTS {QuoteIdentifier(o.Sql!)}", _ => "SELECT 0" });
				DropObj(o.Id);
			}
		}
	}

	private void CreateSchema(string s)
	{
		Match m = Regex.Match(s, @"^CREATE\s+SCHEMA\s+(" + N + @")(?:\s+AUTHORIZATION\s+(" + N + "))?", I);
		string n = Unq(m.Groups[1].Value);
		_ = SchemaId(n) is null ? 0 : throw new SqlServerError(2714, $"There is already an object named '{n}' in the database.");
		NonQuery("INSERT INTO __sys_schemas (name, owner) VALUES (@p0, @p1)", n, m.Groups[2].Success ? Unq(m.Groups[2].Value) : "dbo");
		_schemas = null;
	}

	private void Truncate(string s)
	{
		SysObject o = TableOr(Regex.Replace(s, @"^TRUNCATE\s+TABLE\s+", "", I), 4701);
		NonQuery($"DELETE FROM {QuoteIdentifier(o.Sql!)}");
		// The SQLite sequence is reset from the stored identity seed, defaulting to 1, so the next
		// inserted row takes the seed again, as after TRUNCATE on SQL Server.
		Reseed(o.Sql!, Scalar("SELECT seed FROM __sys_identity WHERE object_id = @p0", o.Id) as long? ?? 1);
	}

	/// <summary>sp_addextendedproperty / sp_updateextendedproperty / sp_dropextendedproperty, named or positional arguments.</summary>
	private void ExtProp(string op, List<(string? Name, object? Val)> a)
	{
		string[] pos = ["name", "value", "level0type", "level0name", "level1type", "level1name", "level2type", "level2name"];
		Dictionary<string, object?> d = new(StringComparer.OrdinalIgnoreCase);
		for (int i = 0; i < a.Count; i++)
		{
			d[a[i].Name?.TrimStart('@') ?? pos[op == "drop" && i > 0 ? i + 1 : i]] = a[i].Val;
		}

		string? V(string k) => d.GetValueOrDefault(k) is { } v ? Convert.ToString(v, Inv) : null;
		SqlServerError Bad(string t) => new(15135, $"Object is invalid. Extended properties are not permitted on '{t}', or the object does not exist.");
		(long cls, long major, string? col, string target, string name) = (0, 0, null, "object specified", V("name") ?? "");
		if (V("level0name") is { } s0)
		{
			(cls, major, target) = (3, SchemaId(s0) ?? throw Bad(s0), s0);
			if (V("level1name") is { } s1)
			{
				SysObject o = Obj((s0, s1)) ?? throw Bad($"{s0}.{s1}");
				(cls, major, target) = (1, o.Id, $"{s0}.{s1}");
				if (V("level2name") is { } s2)
				{
					target += "." + s2;
					bool column = V("level2type")?.Equals("COLUMN", Ci) == true;
					col = !column ? null : o.Sql is not null && ColumnsOf(o.Sql).Any(c => c.Name.Equals(s2, Ci)) ? s2 : throw Bad(target);
					major = column ? major : (Obj((s0, s2)) ?? throw Bad(target)).Id;
				}
			}
		}

		object? row = Scalar("SELECT rowid FROM __sys_extprops WHERE class = @p0 AND major_id = @p1 AND col IS @p2 AND name = @p3", cls, major, col, name);
		NonQuery(op == "add" ? row is null ? "INSERT INTO __sys_extprops VALUES (@p0, @p1, @p2, @p3, @p4)" : throw new SqlServerError(15233, $"Property cannot be added. Property '{name}' already exists for '{target}'.")
			: row is null ? throw new SqlServerError(15217, $"Property cannot be updated or deleted. Property '{name}' does not exist for '{target}'.")
			: op == "update" ? "UPDATE __sys_extprops SET value = @p4 WHERE rowid = @p5" : "DELETE FROM __sys_extprops WHERE rowid = @p5", cls, major, col, name, d.GetValueOrDefault("value"), row);
	}

	/// <summary>sp_rename of a table (in SQLite too), a column (in SQLite too) or another object (catalogue only).</summary>
	private void Rename(List<(string? Name, object? Val)> a)
	{
		string obj = Convert.ToString(a[0].Val, Inv) ?? "", nn = Unq(Convert.ToString(a[1].Val, Inv) ?? ""), type = a.Count > 2 ? (Convert.ToString(a[2].Val, Inv) ?? "").ToUpperInvariant() : "OBJECT";
		List<string> p = [.. RawParts(obj).Select(Unq)];
		SqlServerError bad = new(15248, $"Either the parameter @objname is ambiguous or the claimed @objtype ({type}) is wrong.");
		if (type == "COLUMN")
		{
			SysObject t = (p.Count > 1 ? Obj(Resolve(p[..^1])) : null) is { Type: "U" } x && ColumnsOf(x.Sql!).Any(c => c.Name.Equals(p[^1], Ci)) ? x : throw bad;
			NonQuery($"ALTER TABLE {QuoteIdentifier(t.Sql!)} RENAME COLUMN {QuoteIdentifier(p[^1])} TO {QuoteIdentifier(nn)}");
			NonQuery("UPDATE __sys_extprops SET col = @p2 WHERE class = 1 AND major_id = @p0 AND col = @p1; UPDATE __sys_identity SET col = @p2 WHERE object_id = @p0 AND col = @p1", t.Id, p[^1], nn);
			return;
		}

		(string s, string n) = Resolve(p);
		SysObject o = Obj((s, n)) ?? throw bad;
		_ = Obj((s, nn)) is null ? 0 : throw new SqlServerError(15335, $"Error: The new name '{nn}' is already in use as a {type} name and would cause a duplicate that is not permitted.");
		if (o.Type == "U")
		{
			NonQuery($"ALTER TABLE {QuoteIdentifier(o.Sql!)} RENAME TO {QuoteIdentifier(SqlName(s, nn))}");
		}

		NonQuery("UPDATE __sys_indexes SET name = @p2 WHERE object_id = @p0 AND name = @p1 AND @p3 IN ('PK', 'UQ')", o.Parent, n, nn, o.Type);
		NonQuery("UPDATE __sys_objects SET name = @p1, sqlname = @p2, modify_date = @p3 WHERE object_id = @p0", o.Id, nn, o.Type == "U" ? SqlName(s, nn) : o.Sql, DateTime.Now.ToString(Iso, Inv));
	}
}
