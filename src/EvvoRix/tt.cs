/*
 * Shared helpers for the library: joining, splitting and comparing strings that may be null,
 * parsing that falls back to a default instead of throwing, SQL literals built with invariant
 * culture, and reflection that lists or resets an object's public fields and properties. Settings
 * are read through the replaceable GetProp delegate, and logging goes to Trace.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace EvvoRix
{
	/// <summary>
	/// Общие утилиты: строки, списки, SQL-литералы, даты, настройки
	/// </summary>
	public static class tt
	{
		/// <summary>
		/// The default GetProp ignores name and uid and returns defaultValue, so until a caller
		/// replaces it every setting reads as its default.
		/// </summary>
		public delegate string GetPropFunc(string name, string defaultValue = "", int uid = -1);

		/// <summary>
		/// Настройки пользователя; вызывающая программа может подменить, по умолчанию - значение по умолчанию
		/// </summary>
		public static GetPropFunc GetProp { get; set; } = (name, defaultValue, uid) => defaultValue;

		/// <summary>
		/// ini-файлы процесса
		/// </summary>
		public static IniFiles ini = new IniFiles();

		/// <summary>
		/// Invariant culture keeps a dot as the decimal separator in SQL literals and parsed
		/// numbers, whatever the machine's locale.
		/// </summary>
		static readonly CultureInfo inv = CultureInfo.InvariantCulture;

		//_________ пустота ___________________

		public static bool IsEmpty(string s) { return string.IsNullOrEmpty(s); }
		/// <summary>
		/// Both DateTime.MinValue and the OLE Automation zero date (30.12.1899) count as empty;
		/// Empty below returns the first of these.
		/// </summary>
		public static bool IsEmpty(DateTime d) { return d == DateTime.MinValue || d.ToOADate() == 0; }
		/// <summary>
		/// Unlike IsEmpty, this treats a string of spaces as off.
		/// </summary>
		public static bool IsOff(this string s) { return string.IsNullOrWhiteSpace(s); }
		public static bool IsOff(object o) { return o == null; }
		public static bool IsOn(string s) { return !IsOff(s); }
		public static DateTime Empty(DateTime d) { return new DateTime(0); }
		public static DateTime Clone(DateTime d) { return new DateTime(d.Ticks, d.Kind); }

		//_________ склейка ___________________

		public static string MT(string a, string b, string sep)
		{
			// The separator is added only when both parts are present: MT("", "b", " ") is b, and
			// MT(null, null, " ") is an empty string. RusCurrency relies on this to join words
			// without doubled spaces.
			if (IsEmpty(a)) return b ?? "";
			if (IsEmpty(b)) return a;
			return a + sep + b;
		}
		public static string Append(string a, string b, string sep) { return MT(a, b, sep); }
		public static void Append(StringBuilder sb, string val, string sep)
		{
			// The separator goes before every value except the first, even before an empty value.
			// An empty first value, however, leaves no separator for the next one.
			if (sb.Length > 0) sb.Append(sep);
			sb.Append(val);
		}
		public static string CT(string s, string before, string after = "") { return IsEmpty(s) ? "" : before + s + after; }

		//_________ списки ___________________

		public static List<string> ToList(this string s, string seps, bool dropEmpty = true, bool trim = false)
		{
			// seps is a set of single characters, and empty items are dropped by default. ToList1
			// splits on a whole string, keeps empty items by default and takes trim before
			// dropEmpty: "a;;b" gives [a, b] here and [a, , b] there.
			return Norm(s == null ? new string[0] : s.Split(seps.ToCharArray()), trim, dropEmpty);
		}
		public static List<string> ToList1(string s, string sep, bool trim = false, bool dropEmpty = false)
		{
			return Norm(s == null ? new string[0] : s.Split(new[] { sep }, StringSplitOptions.None), trim, dropEmpty);
		}
		static List<string> Norm(IEnumerable<string> items, bool trim, bool dropEmpty)
		{
			// Trimming runs first, so with both flags set an item made only of spaces is dropped.
			var list = trim ? items.Select(x => x.Trim()).ToList() : items.ToList();
			if (dropEmpty) list.RemoveAll(x => x.Length == 0);
			return list;
		}
		public static string ToStr<T>(this IEnumerable<T> list, string sep) { return string.Join(sep, list); }
		public static string ToIn<T>(IEnumerable<T> list, string sep, string ifEmpty) { return list.Any() ? ToStr(list, sep) : ifEmpty; }

		//_________ деление строки по разделителю ___________________

		public static bool Div(string s, out string before, out string after, string sep, bool trim = true, bool anyChar = false)
		{
			s = s ?? "";
			// Only the first occurrence splits. With anyChar, any one character of sep matches and
			// one character is skipped. Without a match, the whole string goes to before, after is
			// empty and the result is false.
			int pos = anyChar ? s.IndexOfAny(sep.ToCharArray()) : s.IndexOf(sep, StringComparison.Ordinal);
			before = pos < 0 ? s : s.Substring(0, pos);
			after = pos < 0 ? "" : s.Substring(pos + (anyChar ? 1 : sep.Length));
			if (trim) { before = before.Trim(); after = after.Trim(); }
			return pos >= 0;
		}
		public static KeyValue Div(string s, string sep, bool trim = true, bool anyChar = false)
		{
			string before, after;
			Div(s, out before, out after, sep, trim, anyChar);
			return new KeyValue(before, after);
		}
		public static string Div1(string s, string sep, bool trim = true, bool anyChar = false) { return Div(s, sep, trim, anyChar).Key; }
		public static string Div2(string s, string sep, bool trim = true, bool anyChar = false) { return Div(s, sep, trim, anyChar).Value; }

		//_________ строки ___________________

		public static string Left(string s, int n) { return s == null ? "" : s.Length <= n ? s : s.Substring(0, n); }
		public static bool Starts(string s, string start) { return s != null && start != null && s.StartsWith(start, StringComparison.OrdinalIgnoreCase); }
		public static int Comp(string a, string b) { return string.Compare(a, b, StringComparison.OrdinalIgnoreCase); }
		public static bool Equ(string a, string b) { return Comp(a, b) == 0; }
		public static bool ObjEqu(object a, object b) { return Equals(a, b); }
		public static bool IsSubtagCode(char c) { return (c >= 'a' && c <= 'z') || char.IsDigit(c); }

		//_________ преобразования ___________________

		public static int ToInt(string s, int def = 0)
		{
			int n;
			// Surrounding spaces are ignored; anything int.TryParse rejects, such as 12a or null,
			// gives def.
			return int.TryParse((s ?? "").Trim(), out n) ? n : def;
		}
		public static int ToInt(bool b) { return b ? 1 : 0; }
		public static double ToDouble(string s)
		{
			double d;
			// A comma is read as the decimal point, so 1,5 and 1.5 both give 1.5; text that still
			// fails to parse, such as 1,000.5, gives 0.
			return double.TryParse((s ?? "").Trim().Replace(',', '.'), NumberStyles.Float, inv, out d) ? d : 0d;
		}
		public static bool ToBool(string s, bool def)
		{
			// Case is ignored; any text outside the six listed words gives def.
			switch ((s ?? "").Trim().ToLower())
			{
				case "yes": case "true": case "1": return true;
				case "no": case "false": case "0": return false;
			}
			return def;
		}
		public static string ToStr(double d, bool twoDecimals, bool invariant)
		{
			var culture = invariant ? inv : CultureInfo.CurrentCulture;
			return twoDecimals ? d.ToString("F2", culture) : d.ToString("R", culture);
		}
		public static string ToStr(DateTime d) { return d.ToString("dd.MM.yyyy", inv); }
		public static string ToStrDate(double oaDate) { return ToStr(DateTime.FromOADate(oaDate)); }
		public static DateTime ParseDate(string s)
		{
			DateTime d;
			string[] formats = { "dd.MM.yyyy", "d.M.yyyy", "dd.MM.yyyy HH:mm:ss", "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-dd HH:mm:ss" };
			if (DateTime.TryParseExact((s ?? "").Trim(), formats, inv, DateTimeStyles.None, out d)) return d;
			return DateTime.MinValue;
		}
		public static string GetMarcDate() { return DateTime.Now.ToString("yyyyMMddHHmmss.f", inv); }

		//_________ SQL ___________________

		public static string ToSql(string s, bool quote = true, bool unicode = false)
		{
			string esc = (s ?? "").Replace("'", "''");
			return quote ? (unicode ? "N'" : "'") + esc + "'" : esc;
		}
		public static string ToSql(int n) { return n.ToString(inv); }
		public static string ToSql(DateTime d, bool quote)
		{
			// Quoted gives a text literal; unquoted gives the OLE Automation day number, so noon
			// of 31.12.1899 becomes 1.5.
			return quote ? "'" + d.ToString("yyyyMMdd HH:mm:ss", inv) + "'" : ToStr(d.ToOADate(), false, true);
		}
		public static string ToSql(object o)
		{
			if (o == null || o is DBNull) return "null";
			if (o is string) return ToSql((string)o, true, true);
			// Through this overload a date is always written as its unquoted day number, and an
			// empty date as null.
			if (o is DateTime) return IsEmpty((DateTime)o) ? "null" : ToSql((DateTime)o, false);
			if (o is double) return ToStr((double)o, false, true);
			if (o is bool) return (bool)o ? "1" : "0";
			return Convert.ToString(o, inv);
		}
		public static string ToSqlDate(string s, bool nullIfEmpty)
		{
			DateTime d = ParseDate(s);
			// Text that ParseDate cannot read becomes the empty date, so this gives null when
			// nullIfEmpty is set and 0 otherwise.
			return IsEmpty(d) && nullIfEmpty ? "null" : ToStr(d.ToOADate(), false, true);
		}
		public static string ToSqlDouble(string s) { return ToStr(ToDouble(s), false, true); }

		//_________ отражение: колонки = поля/свойства ___________________

		public static string MembersToString(object obj)
		{
			return ToStr(obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Select(x => x.Name), ", ");
		}
		public static string PropertiesToString(Type type)
		{
			return ToStr(type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Select(x => x.Name), ", ");
		}
		static object EmptyOf(Type type)
		{
			// Strings reset to an empty string rather than null, and dates to tick 0, which
			// IsEmpty counts as empty.
			if (type == typeof(string)) return "";
			if (type == typeof(DateTime)) return new DateTime(0);
			return type.IsValueType ? Activator.CreateInstance(type) : null;
		}
		public static void ClearMembers(object obj)
		{
			foreach (var f in obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)) f.SetValue(obj, EmptyOf(f.FieldType));
		}
		public static void ClearProperties(object obj)
		{
			foreach (var p in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
			{
				// Read-only properties and indexers are skipped, since setting them without a
				// setter or an index would throw.
				if (p.CanWrite && p.GetIndexParameters().Length == 0) p.SetValue(obj, EmptyOf(p.PropertyType), null);
			}
		}

		//_________ окружение ___________________

		public static void Logout(string message, string where = "", string info = "", string query = "")
		{
			// Writes to Trace listeners only; empty parts still leave their spaces in the line.
			Trace.WriteLine(string.Format("{0} {1}: {2} {3} {4}", DateTime.Now.ToString("s"), where, message, info, query));
		}
		public static string XmlFilePath(string file, bool marcFolder)
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, marcFolder ? "Marc" : "", file);
		}
		public static string ToRusPrice(double price) { return RusCurrency.ToRusPrice(price); }
	}
}
