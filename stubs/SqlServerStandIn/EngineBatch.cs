// Stand-in for SQL Server: runs a T-SQL batch statement by statement (IF / BEGIN…END included),
// rewrites what SQLite can run itself, and handles SET, DBCC, EXEC and the database statements.
using System.Text.RegularExpressions;

using Microsoft.Data.Sqlite;

using static SqlServerStandIn.TSql;

namespace SqlServerStandIn;

public sealed partial class Session
{
	private static readonly Regex SelectIntoRx = new(@"^(SELECT\s.*?)\s+INTO\s+(" + N + @")\s+(FROM\s.*)$", I);

	private void Batch(string sql, List<StatementOutcome> outs)
	{
		List<Tok> t = Lex(sql);
		Run(sql, t, 0, t.Count, 0, outs);
	}

	/// <summary>Runs the tokens [i, end): IF … [ELSE …], BEGIN … END blocks and statements (text from pos keeps leading comments).</summary>
	private void Run(string sql, List<Tok> t, int i, int end, int pos, List<StatementOutcome> outs)
	{
		while (i < end)
		{
			int next;
			if (t[i].U == ";")
			{
				next = i + 1;
			}
			else if (t[i].U == "IF")
			{
				int c = StmtEnd(t, i + 1, end, true), e = c > i + 1 ? UnitEnd(t, c, end) : throw Syntax("IF"), k = e;
				while (k < end && t[k].U == ";")
				{
					k++;
				}

				next = k < end && t[k].U == "ELSE" ? UnitEnd(t, k + 1, end) : e;
				string cond = Sql(sql[t[i + 1].S..t[c - 1].E]);
				Refresh(cond);
				using SqliteCommand cmd = UserCmd($"SELECT CASE WHEN {cond} THEN 1 ELSE 0 END");
				if (cmd.ExecuteScalar() is 1L)
				{
					Run(sql, t, c, e, t[c].S, outs);
				}
				else if (next != e)
				{
					Run(sql, t, k + 1, next, t[k + 1].S, outs);
				}
			}
			else if (BlockBegin(t, i))
			{
				next = MatchEnd(t, i, end) + 1;
				Run(sql, t, i + 1, next - 1, t[i].E, outs);
			}
			else
			{
				next = StmtEnd(t, i, end, false);
				Exec1(sql[pos..t[next - 1].E], outs);
			}

			pos = t[next - 1].E;
			i = next;
		}
	}

	/// <summary>One statement; text keeps its leading comments, as module definitions are stored as written.</summary>
	private void Exec1(string text, List<StatementOutcome> outs)
	{
		string s = Strip(text).Trim().TrimEnd(';').TrimEnd();
		string[] w = Words(s);
		Match m;
		switch (w[0], w[1])
		{
			// PRINT, GRANT, DENY, REVOKE and RETURN do nothing here, and statements after RETURN
			// still run; SQL Server sends the PRINT message, changes permissions and ends the
			// batch at RETURN.
			case ("", _) or ("PRINT" or "GRANT" or "DENY" or "REVOKE" or "RETURN", _):
				break;
			case ("SELECT", _) when (m = SelectIntoRx.Match(s)).Success:
				outs.Add(Atomic(() => SelectInto(m)));
				break;
			case ("INSERT", "BULK"):
				m = Regex.Match(s, @"^INSERT\s+BULK\s+(" + N + ")", I);
				PendingBulkTable = Table(m.Groups[1].Value)?.Sql ?? throw new SqlServerError(208, $"Invalid object name '{m.Groups[1].Value}'.");
				_keepIdentity = Regex.IsMatch(s, @"\bKEEP_IDENTITY\b", I);
				outs.Add(new(null, null));
				break;
			case ("SELECT" or "WITH" or "INSERT" or "UPDATE" or "DELETE", _):
				Generic(s, outs);
				break;
			case ("CREATE" or "ALTER", "DATABASE"):
				DatabaseDdl(s);
				break;
			case ("CREATE" or "ALTER" or "DROP" or "TRUNCATE", _):
				Atomic(() =>
				{
					switch (w[0], w[1])
					{
						case ("CREATE", "TABLE"):
							CreateTable(s);
							break;
						case ("CREATE", "SCHEMA"):
							CreateSchema(s);
							break;
						case ("CREATE", "SYNONYM"):
							Match y = Regex.Match(s, @"^CREATE\s+SYNONYM\s+(" + N + @")\s+FOR\s+(" + N + ")$", I);
							(string sc, string nm) = y.Success ? Resolve(y.Groups[1].Value) : throw Syntax("SYNONYM");
							AddObj(sc, nm, "SN", 0, null, null, string.Join(".", RawParts(y.Groups[2].Value).Select(p => "[" + Unq(p) + "]")));
							break;
						case ("CREATE", "UNIQUE" or "CLUSTERED" or "NONCLUSTERED" or "INDEX"):
							CreateIndex(s);
							break;
						case ("CREATE" or "ALTER", "VIEW" or "PROC" or "PROCEDURE" or "FUNCTION" or "TRIGGER" or "OR"):
							Module(s, text);
							break;
						case ("ALTER", "TABLE"):
							AlterTable(s);
							break;
						case ("ALTER", "INDEX"):
							AlterIndex(s);
							break;
						case ("DROP", "INDEX"):
							DropIndex(s);
							break;
						case ("DROP", _):
							Drop(s);
							break;
						case ("TRUNCATE", _):
							Truncate(s);
							break;
						default:
							throw Syntax(w[1]);
					}
				});
				outs.Add(new(null, null));
				break;
			case ("EXEC" or "EXECUTE", _):
				Exec(s, outs);
				break;
			case ("SET", _):
				Set(s);
				break;
			case ("DBCC", _):
				Dbcc(s, outs);
				break;
			case ("BEGIN", _):
				BeginTransaction();
				break;
			case ("SAVE", _):
				string sp = Unq(Regex.Replace(s, @"^SAVE\s+TRAN(SACTION)?\s+", "", I));
				NonQuery(_tx is not null ? $"SAVEPOINT {QuoteIdentifier(sp)}" : throw new SqlServerError(628, "Cannot issue SAVE TRANSACTION when there is no active transaction."));
				_savepoints.Add(sp);
				break;
			case ("COMMIT" or "ROLLBACK", _):
				_ = _tx ?? throw new SqlServerError(w[0] == "COMMIT" ? 3902 : 3903, $"The {w[0]} TRANSACTION request has no corresponding BEGIN TRANSACTION.");
				string to = Unq(Regex.Replace(s, @"^\w+(\s+(TRANSACTION|TRAN|WORK)\b)?\s*", "", I));
				if (w[0] == "ROLLBACK" && _savepoints.Contains(to))
				{
					NonQuery($"ROLLBACK TO {QuoteIdentifier(to)}");
				}
				else if (w[0] == "ROLLBACK")
				{
					Rollback();
				}
				else if (--_depth <= 0)
				{
					Commit();
				}

				break;
			case ("USE", _):
				// USE of any other database fails in this stub, while SQL Server switches the
				// session to that database.
				_ = Unq(s[3..].Trim()).Equals(Database, Ci) ? 0 : throw new SqlServerError(50000, "The stand-in keeps each session on the database of its login.");
				break;
			default:
				throw w[0] == "DECLARE" ? new SqlServerError(50000, "The stand-in does not run T-SQL variables.") : Syntax(w[0]);
		}
	}

	/// <summary>CREATE DATABASE (a new file) and ALTER DATABASE … SET RECOVERY (kept in master's catalogue).</summary>
	private void DatabaseDdl(string s)
	{
		Match m = Regex.Match(s, @"^(\w+)\s+DATABASE\s+(" + N + @")\s*(.*)$", I);
		string op = m.Groups[1].Value.ToUpperInvariant(), name = Unq(m.Groups[2].Value), r = m.Groups[3].Value;
		_ = _tx is null ? 0 : throw new SqlServerError(226, $"{op} DATABASE statement not allowed within multi-statement transaction.");
		if (op == "CREATE")
		{
			string c = Regex.Match(r, @"\bCOLLATE\s+(.*)$", I).Groups[1].Value.Trim();
			_engine.Create(name, c.Length == 0 ? Engine.Collation : Regex.IsMatch(c, @"^\w+_(BIN2?|C[IS]_A[IS]\w*)$", RegexOptions.IgnoreCase) ? c
				: throw new SqlServerError(448, $"Invalid collation '{c}'."));
			return;
		}

		string db = _engine.Find(name.Equals("CURRENT", Ci) ? Database : name) ?? throw new SqlServerError(911, $"Database '{name}' does not exist. Make sure that the name is entered correctly.");
		if (Regex.Match(r, @"^SET\s+RECOVERY\s+(SIMPLE|FULL|BULK_LOGGED)", I) is { Success: true } rec)
		{
			_engine.Master("UPDATE __sys_databases SET recovery_model_desc = @p0 WHERE name = @p1", rec.Groups[1].Value.ToUpperInvariant(), db);
		}
	}

	/// <summary>sys.databases is a temp table, filled from master's catalogue when a statement reads it.</summary>
	private void Refresh(string sql)
	{
		if (sql.Contains("\"sys.databases\"", Ci))
		{
			NonQuery("DELETE FROM temp.\"sys.databases\"");
			_engine.Master("SELECT name, database_id, collation_name, recovery_model_desc FROM __sys_databases").ForEach(r => NonQuery("INSERT INTO temp.\"sys.databases\" VALUES (@p0, @p1, @p2, @p3)", r));
		}
	}

	private void Set(string s)
	{
		Match m = Regex.Match(s, @"^SET\s+(@?\w+)\s*(.*)$", I);
		string o = m.Groups[1].Value.ToLowerInvariant(), v = Regex.Replace(m.Groups[2].Value.Trim(), @"^N?'|'$|^\[|\]$", ""), vl = v.ToLowerInvariant();
		switch (o)
		{
			case "nocount" or "fmtonly":
				(_noCount, _fmtOnly) = o == "nocount" ? (vl == "on", _fmtOnly) : (_noCount, vl == "on");
				break;
			case "dateformat":
				_dateFormat = vl is "mdy" or "dmy" or "ymd" or "ydm" or "myd" or "dym" ? vl : throw new SqlServerError(2741, $"SET DATEFORMAT date order '{v}' is invalid.");
				break;
			case "language":
				(_language, _dateFormat) = (v, vl is "us_english" or "english" ? "mdy" : "dmy");
				break;
			case "identity_insert":
				TableOr(Regex.Replace(v, @"\s+(ON|OFF)$", "", RegexOptions.IgnoreCase), 1088);
				break;
			case ['@', ..]:
				throw new SqlServerError(137, $"Must declare the scalar variable \"{m.Groups[1].Value}\".");
			default:
				// Any other option name is kept as an ON flag without a check, where SQL Server
				// gives a syntax error for an unknown SET option.
				_flags.Remove(o);
				_flags.AddRange(vl == "on" ? [o] : []);
				break;
		}
	}

	private void Dbcc(string s, List<StatementOutcome> outs)
	{
		Match m = Regex.Match(s, @"^DBCC\s+(\w+)\s*(?:\((.*)\))?", I);
		string arg = Args(m.Groups[2].Value, Var).Select(a => Convert.ToString(a.Val, Inv)).FirstOrDefault() ?? "";
		switch (m.Groups[1].Value.ToUpperInvariant())
		{
			case "USEROPTIONS":
				ResultSet rs = new();
				rs.Columns.AddRange([new("Set Option", SqlColumnType.NVarChar, false, 128), new("Value", SqlColumnType.NVarChar, false, 128)]);
				// Here datefirst follows the date format, and textsize, lock_timeout and isolation
				// level are fixed values, while SQL Server reports the session's actual settings.
				rs.Rows.AddRange(new[] { ("textsize", "2147483647"), ("language", _language), ("dateformat", _dateFormat), ("datefirst", _dateFormat == "mdy" ? "7" : "1"), ("lock_timeout", "-1") }
					.Concat(_flags.Select(f => (f, "SET"))).Append(("isolation level", "read committed")).Select(x => new object?[] { x.Item1, x.Item2 }));
				outs.Add(new(rs, rs.Rows.Count));
				break;
			case "SHRINKDATABASE" when arg is "" or "0" || arg.Equals(Database, Ci):
			case "SHRINKFILE" when arg.Equals(Database, Ci) || arg == "1":
				// Shrinking runs SQLite VACUUM and returns no result set, unlike SQL Server, which
				// returns a row of file sizes.
				NonQuery("VACUUM");
				break;
			case "SHRINKFILE" when arg.Equals(Database + "_log", Ci) || arg == "2":
				NonQuery("PRAGMA wal_checkpoint(TRUNCATE)");
				break;
			case "SHRINKDATABASE" or "SHRINKFILE":
				throw new SqlServerError(8985, $"Could not locate file or database '{arg}' for database '{Database}'.");
			default:
				throw new SqlServerError(2526, "Incorrect DBCC statement. Check the documentation for the correct DBCC syntax and options.");
		}
	}

	/// <summary>EXEC of the system procedures the library calls; EXEC ('…') runs the text as a batch.</summary>
	private void Exec(string s, List<StatementOutcome> outs)
	{
		if (Regex.Match(s, @"^EXEC(?:UTE)?\s*\((.*)\)$", I) is { Success: true } dyn)
		{
			Batch(string.Concat(Lex(dyn.Groups[1].Value).Where(t => t.K == 's').Select(t => Unstr(t.T))), outs);
			return;
		}

		Match m = Regex.Match(s, @"^EXEC(?:UTE)?\s+(?:@\w+\s*=\s*)?(" + N + @")\s*(.*)$", I);
		string p = Unq(RawParts(m.Groups[1].Value)[^1]).ToLowerInvariant();
		List<(string? Name, object? Val)> a = Args(m.Groups[2].Value, Var);
		switch (p)
		{
			case "sp_addextendedproperty" or "sp_updateextendedproperty" or "sp_dropextendedproperty":
				Atomic(() => ExtProp(p[3..^16], a));
				break;
			case "sp_rename":
				Atomic(() => Rename(a));
				break;
			case "sp_tablecollations_100" or "sp_tablecollations_90":
				ResultSet rs = new();
				rs.Columns.AddRange([new("colid", SqlColumnType.Int, false), new("name", SqlColumnType.NVarChar, false, 128), new("tds_collation", SqlColumnType.VarBinary, true, 5),
					new("collation", SqlColumnType.NVarChar, true, 128)]);
				rs.Rows.AddRange(ColumnsOf(SqlName(Resolve(Convert.ToString(a[0].Val, Inv) ?? ""))).Select((c, i) => IsText(c.Decl)
					? new object?[] { i + 1, c.Name, new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }, Engine.Collation } : [i + 1, c.Name, null, null]));
				outs.Add(new(rs, rs.Rows.Count));
				break;
			default:
				throw Obj(Resolve(m.Groups[1].Value)) is { Type: "P" } ? new SqlServerError(50000, "The stand-in keeps procedures but does not run them.")
					: new SqlServerError(2812, $"Could not find stored procedure '{m.Groups[1].Value}'.");
		}
	}

	private object? Var(string name) => _params.FirstOrDefault(p => p.Key.TrimStart('@').Equals(name.TrimStart('@'), Ci)).Value;

	// ---- T-SQL → SQLite rewrite -----------------------------------------------------------

	/// <summary>Rewrites a T-SQL statement or expression for SQLite: names, N'…', 0x…, TOP, @@globals, ISNULL.</summary>
	private string Sql(string s)
	{
		List<Tok> t = Lex(s, true);
		string[] o = [.. t.Select((k, i) => k.K switch
		{
			'c' => " ",
			's' => k.T[0] is 'N' or 'n' ? k.T[1..] : k.T,
			'x' => "X'" + k.T[2..] + "'",
			'v' when k.T.StartsWith("@@") => Global(k.T[2..].ToUpperInvariant()),
			'n' => Name(k.T, t.Skip(i + 1).FirstOrDefault(x => x.K != 'w').T == "("),
			_ => k.T,
		})];

		// TOP n / TOP (n) becomes LIMIT n at the end of its SELECT (before the ')' closing a subquery).
		List<int> sig = [.. Enumerable.Range(0, t.Count).Where(i => t[i].K is not ('w' or 'c'))];
		for (int a = 1; a < sig.Count - 1; a++)
		{
			if (t[sig[a]].U != "TOP" || t[sig[a - 1]].U is not ("SELECT" or "DISTINCT" or "ALL"))
			{
				continue;
			}

			int c = a + 1, depth = 0;
			while (t[sig[a + 1]].T == "(" && c < sig.Count - 1 && !(t[sig[c]].T == ")" && --depth == 0))
			{
				depth += t[sig[c++]].T == "(" ? 1 : 0;
			}

			string val = string.Concat(o[sig[a + 1]..(sig[c] + 1)]);
			Array.Fill(o, "", sig[a], sig[c] - sig[a] + 1);
			int e = c + 1;
			for (depth = 0; e < sig.Count && !((t[sig[e]].T == ")" && depth-- == 0) || (t[sig[e]].T == ";" && depth == 0)); e++)
			{
				depth += t[sig[e]].T == "(" ? 1 : 0;
			}

			o[e < sig.Count ? sig[e] : ^1] = e < sig.Count ? $" LIMIT {val} {o[sig[e]]}" : $"{o[^1]} LIMIT {val}";
		}

		return string.Concat(o);
	}

	private string Global(string g) => g switch
	{
		"TRANCOUNT" => _tx is null ? "0" : Math.Max(1, _depth).ToString(Inv),
		"ROWCOUNT" => "changes()",
		"IDENTITY" => "last_insert_rowid()",
		"VERSION" => $"'Microsoft SQL Server stand-in (SQLite {SQLitePCL.raw.sqlite3_libversion().utf8_to_string()})'",
		_ => throw new SqlServerError(137, $"Must declare the scalar variable \"@@{g}\"."),
	};

	/// <summary>A (multi-part) name: dbo.T → "T", app.T → "app.T", sys.x and INFORMATION_SCHEMA.x → the catalogue views.</summary>
	private string Name(string text, bool call)
	{
		static string Part(string x) => x.Length > 0 && x[0] is '[' or '"' ? QuoteIdentifier(Unq(x)) : x;
		List<string> raw = RawParts(text), p = [.. raw.Select(Unq)];
		if (raw.Count == 1)
		{
			return !call ? Part(text) : text.ToUpperInvariant() switch { "ISNULL" => "ifnull", "SCOPE_IDENTITY" => "last_insert_rowid", _ => text };
		}

		_schemas ??= new(Rows("SELECT name FROM __sys_schemas").Select(r => (string)r[0]!), StringComparer.OrdinalIgnoreCase);
		bool Sys(string x) => x.Equals("sys", Ci) || x.Equals("INFORMATION_SCHEMA", Ci);
		int s = _schemas.Contains(p[0]) ? 0 : p.Count > 2 && (p[1].Length == 0 || _schemas.Contains(p[1])) ? 1 : -1;
		if (s >= 0)
		{
			string sch = p[s].Length == 0 ? "dbo" : p[s], obj = p[s + 1];
			string sq = Sys(sch) ? sch + "." + obj : obj.Equals("sysobjects", Ci) && sch.Equals("dbo", Ci) ? "sys.sysobjects" : SqlName(sch, obj);

			// Another schema's name before a dot may be an alias: taken as a schema only when that table exists.
			if (Sys(sch) || sch.Equals("dbo", Ci) || Scalar("SELECT 1 FROM sqlite_master WHERE name = @p0 UNION ALL SELECT 1 FROM sqlite_temp_master WHERE name = @p0", sq) is not null)
			{
				return QuoteIdentifier(sq) + string.Concat(raw.Skip(s + 2).Select(x => "." + Part(x)));
			}
		}

		return string.Join(".", raw.Select(Part));
	}
}
