// Stand-in for Microsoft SQL Server: rewrites the few T-SQL idioms that EvvoRix sends into SQLite's SQL.
// These idioms only; it is no general T-SQL translator.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
	public static class SqlRewriter
	{
		const RegexOptions I = RegexOptions.IgnoreCase | RegexOptions.Singleline;
		const char Split = '\u0001';

		const string SysObjects = "(SELECT name, CASE type WHEN 'table' THEN 'U' ELSE 'V' END AS type, name AS object_id "
			+ "FROM sqlite_master WHERE type IN ('table', 'view'))";
		const string SysColumns = "(SELECT p.name AS name, m.name AS object_id "
			+ "FROM sqlite_master m JOIN pragma_table_info(m.name) p WHERE m.type IN ('table', 'view'))";

		// declare @v as int update T set @v=C=C+1 WHERE ... select @v AS X
		static readonly Regex Counter = new Regex(
			@"^declare\s+@(\w+)\s+as\s+int\s+update\s+(\w+)\s+set\s+@\1\s*=\s*(\w+)\s*=\s*(.+?)\s+(where\s.+?)\s+select\s+@\1\s+as\s+(\w+)$", I);
		// INSERT INTO T(...) OUTPUT inserted.C SELECT ...
		static readonly Regex Output = new Regex(@"^(INSERT\s+INTO\s+\w+\s*\([^)]*\))\s+OUTPUT\s+inserted\.(\w+)\s+(.+)$", I);
		static readonly Regex Top = new Regex(@"^SELECT\s+TOP\s+(\d+)\s+", I);

		/// <summary>T-SQL batch to the SQLite statements that do the same</summary>
		public static List<string> Rewrite(string tsql)
		{
			string sql = Code(tsql, c =>
			{
				c = Regex.Replace(c, @"--[^\n]*", "");
				c = Regex.Replace(c, @"=\s*ANY\s*\(", "IN (", I);
				c = Regex.Replace(c, @"\bisnull\s*\(", "ifnull(", I);
				c = Regex.Replace(c, @"\)\s*\+\s*(?=ifnull\()", ") || ", I);
				c = Regex.Replace(c, @"\bscope_identity\s*\(\s*\)", "last_insert_rowid()", I);
				c = Regex.Replace(c, @"\bsys\.objects\b", SysObjects, I);
				c = Regex.Replace(c, @"\bsys\.columns\b", SysColumns, I);
				c = Regex.Replace(c, @"\bINT\s+IDENTITY\s*\(\s*1\s*,\s*1\s*\)(\s+NOT\s+NULL)?\s+PRIMARY\s+KEY\b", "INTEGER PRIMARY KEY AUTOINCREMENT", I);
				c = Regex.Replace(c, @"\(\s*MAX\s*\)", "", I);
				// SQL Server holds an update lock to the end of the transaction for this hint.
				// Here the hint is dropped and no such lock is taken.
				c = Regex.Replace(c, @"\bWITH\s*\(\s*UPDLOCK\s*,\s*HOLDLOCK\s*\)", "", I);
				// two statements with no ';' between them: INSERT ... SELECT ... DELETE FROM ...
				c = Regex.Replace(c, @"(?<=\S)\s+(?=DELETE\s+FROM\s)", ";", I);
				return c.Replace(';', Split);
			});
			var list = new List<string>();
			foreach (string part in sql.Split(Split))
			{
				string stmt = Counter.Replace(part.Trim(), "UPDATE $2 SET $3=$4 $5 RETURNING $3 AS $6");
				stmt = Output.Replace(stmt, "$1 $3 RETURNING $2");
				Match top = Top.Match(stmt);
				if (top.Success) stmt = "SELECT " + stmt.Substring(top.Length) + " LIMIT " + top.Groups[1].Value;
				if (stmt.Length > 0) list.Add(stmt);
			}
			return list;
		}

		// applies f to the text outside string literals; N'...' loses its N
		static string Code(string sql, Func<string, string> f)
		{
			var sb = new StringBuilder();
			var code = new StringBuilder();
			int i = 0;
			while (i < sql.Length)
			{
				if (sql[i] != '\'')
				{
					code.Append(sql[i++]);
					continue;
				}
				int n = code.Length;
				if (n > 0 && char.ToUpper(code[n - 1]) == 'N' && (n == 1 || !(char.IsLetterOrDigit(code[n - 2]) || code[n - 2] == '_' || code[n - 2] == '@')))
					code.Length--;
				sb.Append(f(code.ToString()));
				code.Clear();
				int j = i + 1;
				while (j < sql.Length)
				{
					if (sql[j] == '\'' && !(j + 1 < sql.Length && sql[j + 1] == '\'')) break;
					j += sql[j] == '\'' ? 2 : 1;
				}
				j = Math.Min(j + 1, sql.Length);
				sb.Append(sql, i, j - i);
				i = j;
			}
			return sb.Append(f(code.ToString())).ToString();
		}
	}
}
