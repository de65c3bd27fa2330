// Stand-in for SQL Server: T-SQL text helpers (tokens, statement boundaries, multi-part names).
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

/// <summary>One token: K is w(hite), c(omment), s(tring), v(ariable), x (hex), d(igits), n(ame), p(unctuation).</summary>
internal readonly record struct Tok(char K, string T, int S)
{
	public int E => S + T.Length;

	public string U => K == 'n' ? T.ToUpperInvariant() : T;
}

internal static class TSql
{
	private const string P = @"(?:\[(?:[^\]]|\]\])*\]|""(?:[^""]|"""")*""|[\p{L}_#][\p{L}\d_#$@]*)";

	/// <summary>A multi-part name in a regex: a, [a b].c, db..t.</summary>
	public const string N = @"(?:(?:\[(?:[^\]]|\]\])*\]|""[^""]*""|[\w#@$]+)?\.{1,2})*(?:\[(?:[^\]]|\]\])*\]|""[^""]*""|[\w#@$]+)";

	public const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;

	/// <summary>
	/// Block comments do not nest, and an unclosed string or comment runs to the end of the text,
	/// while SQL Server nests block comments and reports an unclosed quotation mark as an error.
	/// </summary>
	private static readonly Regex LexRx = new(@"(?<w>\s+)|(?<c>--[^\n]*|/\*[\s\S]*?(?:\*/|$))|(?<s>[Nn]?'(?:[^']|'')*'?)|(?<v>@@?[\w#$@]*)|(?<x>0[xX][0-9a-fA-F]*)|(?<d>\d+(?:\.\d*)?(?:[eE][-+]?\d+)?)|(?<n>"
		+ P + @"?(?:\.{1,2}" + P + ")+|" + P + @")|(?<p>.)", RegexOptions.Singleline);

	private static readonly HashSet<string> Starters = ["SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "CREATE", "ALTER", "DROP", "EXEC", "EXECUTE", "SET", "DBCC",
		"TRUNCATE", "IF", "ELSE", "BEGIN", "END", "DECLARE", "PRINT", "USE", "GRANT", "DENY", "REVOKE", "RETURN", "COMMIT", "ROLLBACK", "SAVE", "THROW", "RAISERROR"];

	public static List<Tok> Lex(string s, bool all = false)
	{
		List<Tok> t = [];
		foreach (Match m in LexRx.Matches(s))
		{
			char k = "wcsvxdnp".First(g => m.Groups[g.ToString()].Success);
			if (all || k is not ('w' or 'c'))
			{
				t.Add(new Tok(k, m.Value, m.Index));
			}
		}

		return t;
	}

	/// <summary>The text without its comments.</summary>
	public static string Strip(string s) => string.Concat(Lex(s, true).Select(t => t.K == 'c' ? " " : t.T));

	public static string[] Words(string s) => [.. Lex(s).Take(3).Select(t => t.U).Concat(["", "", ""]).Take(3)];

	public static string Unstr(string s) => (s[0] is 'N' or 'n' ? s[2..^1] : s[1..^1]).Replace("''", "'");

	/// <summary>The parts of a multi-part name as written (brackets kept); empty parts for "..".</summary>
	public static List<string> RawParts(string n)
	{
		List<string> p = [];
		StringBuilder b = new();
		for (int i = 0; i < n.Length; i++)
		{
			char c = n[i];
			if (c is '[' or '"')
			{
				int e = n.IndexOf(c == '[' ? ']' : '"', i + 1);
				while (c == '[' && e + 1 < n.Length && n[e + 1] == ']')
				{
					e = n.IndexOf(']', e + 2);
				}

				e = e < 0 ? n.Length - 1 : e;
				b.Append(n, i, e - i + 1);
				i = e;
			}
			else if (c == '.')
			{
				p.Add(b.ToString().Trim());
				b.Clear();
			}
			else
			{
				b.Append(c);
			}
		}

		p.Add(b.ToString().Trim());
		return p;
	}

	public static string Unq(string p) => p.Length > 1 && p[0] == '[' ? p[1..^1].Replace("]]", "]") : p.Length > 1 && p[0] == '"' ? p[1..^1] : p;

	/// <summary>(schema, name) of a one-, two- or three-part name; dbo when no schema is given.</summary>
	public static (string Schema, string Name) Resolve(string n) => Resolve([.. RawParts(n.Trim()).Select(Unq)]);

	/// <summary>
	/// A name without a schema always falls to dbo, while SQL Server first tries the user's default
	/// schema.
	/// </summary>
	public static (string Schema, string Name) Resolve(IList<string> p) => (p.Count > 1 && p[^2].Length > 0 ? p[^2] : "dbo", p[^1]);

	/// <summary>Index of the parenthesis closing the one at 'open', skipping quoted text.</summary>
	public static int Close(string s, int open)
	{
		int d = 0;
		for (int i = open; i < s.Length; i++)
		{
			char c = s[i];
			if (c is '\'' or '"' or '[')
			{
				i = s.IndexOf(c == '[' ? ']' : c, i + 1);
				if (i < 0)
				{
					break;
				}
			}
			else if (c == '(')
			{
				d++;
			}
			else if (c == ')' && --d == 0)
			{
				return i;
			}
		}

		throw new SqlServerError(102, "Incorrect syntax near '('.");
	}

	/// <summary>Splits at the commas that are outside parentheses and quotes.</summary>
	public static List<string> SplitTop(string s)
	{
		List<string> r = [];
		int d = 0, start = 0;
		for (int i = 0; i < s.Length; i++)
		{
			char c = s[i];
			if (c is '\'' or '"' or '[')
			{
				int e = s.IndexOf(c == '[' ? ']' : c, i + 1);
				i = e < 0 ? s.Length : e;
			}
			else if (c == '(')
			{
				d++;
			}
			else if (c == ')')
			{
				d--;
			}
			else if (c == ',' && d == 0)
			{
				r.Add(s[start..i].Trim());
				start = i + 1;
			}
		}

		r.Add(s[start..].Trim());
		return [.. r.Where(x => x.Length > 0)];
	}

	/// <summary>Arguments of an EXEC: (name or null, literal value).</summary>
	public static List<(string? Name, object? Val)> Args(string a, Func<string, object?> vars) => [.. SplitTop(a).Select(x =>
	{
		Match m = Regex.Match(x, @"^(@\w+)\s*=\s*(.*)$", RegexOptions.Singleline);
		return m.Success ? (m.Groups[1].Value, Lit(m.Groups[2].Value, vars)) : ((string?)null, Lit(x, vars));
	})];

	private static object? Lit(string v, Func<string, object?> vars)
	{
		v = Regex.Replace(v.Trim(), @"\s+OUT(PUT)?$", "", RegexOptions.IgnoreCase);
		return v.StartsWith('@') ? vars(v) : Regex.IsMatch(v, @"^[Nn]?'.*'$", RegexOptions.Singleline) ? Unstr(v)
			: v.Equals("NULL", StringComparison.OrdinalIgnoreCase) ? null
			: long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out long l) ? l
			: decimal.TryParse(v, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal m) ? m : Unq(v);
	}

	/// <summary>End (exclusive) of the statement starting at t[i]: a ';' or the next statement's first word.</summary>
	public static int StmtEnd(List<Tok> t, int i, int end, bool cond)
	{
		string first = cond ? "" : t[i].U;
		if (!cond && first is "CREATE" or "ALTER")
		{
			int k = i + 1;
			while (k < end && t[k].U is "OR" or "ALTER")
			{
				k++;
			}

			if (k < end && t[k].U is "VIEW" or "PROC" or "PROCEDURE" or "FUNCTION" or "TRIGGER")
			{
				return end;
			}
		}

		int depth = 0, cases = 0;
		bool claimed = false;
		for (int j = cond ? i : i + 1; j < end; j++)
		{
			string u = t[j].U, prev = j > i ? t[j - 1].U : "";
			if (u == "(")
			{
				depth++;
			}
			else if (u == ")")
			{
				depth--;
			}

			if (depth > 0 || (t[j].K != 'n' && u != ";"))
			{
				continue;
			}

			if (u == ";")
			{
				return j;
			}

			if (u == "CASE" || (u is "END" or "ELSE" && cases > 0))
			{
				cases += u == "CASE" ? 1 : u == "END" ? -1 : 0;
				continue;
			}

			claimed |= u == "VALUES";
			if (!Starters.Contains(u))
			{
				continue;
			}

			bool part = u switch
			{
				"SELECT" => prev is "UNION" or "ALL" or "EXCEPT" or "INTERSECT" or "AS" || Claim(first is "INSERT" or "WITH"),
				"INSERT" or "UPDATE" or "DELETE" or "MERGE" => prev is "ON" or "THEN" or "," || first is "GRANT" or "DENY" or "REVOKE" || Claim(first == "WITH"),
				"SET" => prev is "DELETE" or "UPDATE" || first == "ALTER" || Claim(first == "UPDATE"),
				"EXEC" or "EXECUTE" => prev == "WITH" || Claim(first == "INSERT"),
				"IF" => prev is "TABLE" or "VIEW" or "SYNONYM" or "PROC" or "PROCEDURE" or "FUNCTION" or "TRIGGER" or "INDEX" or "SCHEMA" or "COLUMN" or "CONSTRAINT" or "DATABASE",
				"DROP" => first == "ALTER",
				"ALTER" => first == "ALTER" && j + 1 < end && t[j + 1].U == "COLUMN",
				_ => false,
			};
			if (!part)
			{
				return j;
			}
		}

		return end;

		bool Claim(bool ok)
		{
			if (!ok || claimed)
			{
				return false;
			}

			claimed = true;
			return true;
		}
	}

	public static bool BlockBegin(List<Tok> t, int i) => t[i].U == "BEGIN" && (i + 1 >= t.Count || t[i + 1].U is not ("TRAN" or "TRANSACTION" or "DISTRIBUTED"));

	/// <summary>Index of the END closing the BEGIN at t[i].</summary>
	public static int MatchEnd(List<Tok> t, int i, int end)
	{
		int d = 0;
		for (int j = i; j < end; j++)
		{
			d += BlockBegin(t, j) || t[j].U == "CASE" ? 1 : t[j].U == "END" ? -1 : 0;
			if (d == 0)
			{
				return j;
			}
		}

		throw new SqlServerError(102, "Incorrect syntax near 'BEGIN'.");
	}

	/// <summary>End of one unit: a BEGIN…END block, an IF with its branches, or a statement.</summary>
	public static int UnitEnd(List<Tok> t, int i, int end)
	{
		if (i >= end)
		{
			throw new SqlServerError(102, "Incorrect syntax near the end of the batch.");
		}

		if (BlockBegin(t, i))
		{
			return MatchEnd(t, i, end) + 1;
		}

		if (t[i].U != "IF")
		{
			return StmtEnd(t, i, end, false);
		}

		int e = UnitEnd(t, StmtEnd(t, i + 1, end, true), end), k = e;
		while (k < end && t[k].U == ";")
		{
			k++;
		}

		return k < end && t[k].U == "ELSE" ? UnitEnd(t, k + 1, end) : e;
	}
}
