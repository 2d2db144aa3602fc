/*
 * Holds query results as an in-memory table: QData is a list of QRow rows, and each row is a list
 * of keyed, typed QItem values. Rows come from SQL through Load, from XML elements through
 * LoadFromXElements or LoadFromXFile, or are appended by hand. The table can then be sorted,
 * searched, summed or merged, or rendered as JSON, JavaScript or HTML text. Sort stores the column
 * and direction in SortItem and SortAsc, and QComparer reads them on every comparison. FindFast
 * and FindFastIndex are only correct on a list already ordered ascending by the searched column.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using System.IO;

namespace EvvoRix
{
	public class QData : List<QRow>
	{
		/// <summary>
		/// These are the type names Load records from the reader's field types. FindRow and
		/// Renumber match items against these exact strings.
		/// </summary>
		public const string strType = "String";
		public const string intType = "Int32";

		public string SortItem { get; set; }
		public bool SortAsc { get; set; }

		public QData() { }
		public QData(List<QRow> qr) { AddRange(qr); }

		/// <summary>
		/// Deep copy: each row is cloned through QRow.Clone, and the sort settings are carried
		/// over.
		/// </summary>
		public QData Clone() {
			QData nqs = new QData();
			nqs.SortAsc = SortAsc;
			nqs.SortItem = SortItem;
			foreach (QRow qrow in this) { nqs.Add(qrow.Clone()); }
			return nqs;
		}

		// возвращает новый QData, содержащий только ссылки на элементы копируемого QData
		// обеспечена для целей, типа сортировки результатов поиска, оригинал не меняем (внутри не меняем - это не значит, что в вызывающей!)
		public QData CloneList() {
			QData nqs = new QData();
			nqs.SortAsc = SortAsc;
			nqs.SortItem = SortItem;
			nqs.AddRange(this);
			return nqs;
		}

		// подготовленная нами функция для упращения запросов
		public static QData Load(string query, params object[] args)
		{
			// The arguments are spliced into the SQL text by string.Format, so any literal braces
			// in the query must be doubled.
			query = string.Format(query, args);
			QData rez = new QData();
			SqlDataReader rdr = db.conn.rs(query);
            // A null reader yields an empty QData instead of an exception.
            if (rdr == null) return rez;
			try
			{
				while (rdr.Read())
				{
					QRow row = new QRow();
					for (int i = 0; i < rdr.FieldCount; i++)
					{
						// Each item keeps the column name, the raw value (DBNull.Value for SQL
						// NULL) and the CLR type name, for example "Int32" for an int column.
						row.Add(rdr.GetName(i), rdr[i], rdr.GetFieldType(i).Name);
					}
					rez.Add(row);
				}
			}
			catch (Exception ex)
			{
				// The formatted query is logged with the message before the exception is rethrown.
				// The finally block still closes the reader.
				tt.Logout(ex.Message, "QData.Load", "", query);
				throw;
			}
			finally
			{
				rdr.Close();
			}
			return rez;
		}

		public bool IsEmpty() { return Count == 0; }

		public QRow Append() // добавить в конце пустую(!) строку
		{
			QRow row = new QRow();
			Add(row);
			return row;
		}
		public QRow Append(QRow qrow) // добавить заданную строку
		{
			Add(qrow);
			return qrow;
		}
		public QRow Append(string key, string val) // добавить в конце  строку
		{
			QRow row = new QRow();
			row.Add(key, val);
			Add(row);
			return row;
		}
		public QRow Append(string key, int val) // добавить в конце  строку
		{
			QRow row = new QRow();
			row.Add(key, val);
			Add(row);
			return row;
		}
		// старый вариант - для совместимости
		public QData AddRow(QRow qr = null)
		{
			if (qr == null)
				qr = new QRow();
			Add(qr);
			return this;
		}

		/// <summary>
		/// Returns the first row whose item under key equals val, ignoring case. When no row
		/// matches, a new empty row is returned rather than null.
		/// </summary>
		public QRow GetRow(string key, string val)
		{
			foreach (QRow qrow in this)
			{
				if (string.Compare(val, qrow.AsString(key), StringComparison.OrdinalIgnoreCase) == 0)
				{
					return qrow;
				}
			}
			return new QRow();
		}

		/// <summary>
		/// Every value is written as a JSON string whatever its type, and keys are written
		/// unescaped.
		/// </summary>
		public string ToJsonArray()
		{
			if (IsEmpty()) { return "[]"; }
			StringBuilder sb = new StringBuilder();

			sb.Append("[");
			for (int i = 0; i < Count; i++)
			{
				QRow qr = this[i];
				if (i > 0) sb.Append(",\r\n");
				StringBuilder sr = new StringBuilder();
				for (int j = 0; j < qr.Count; j++)
				{
					QItem itm = qr[j];
					if (j > 0) sr.Append(",");
					// Backslashes are doubled before quotes are escaped, so the backslash added
					// for a quote is not doubled again; line breaks are dropped. Example: a"b\c
					// becomes a\"b\\c.
					sr.AppendFormat("\"{0}\":\"{1}\"", itm.Key, itm.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", ""));
				}
				sb.Append("{" + sr.ToString() + "}");
			}
			sb.Append("]");

			return sb.ToString();
		}

		/// <summary>
		/// Produces the same object text as ToJsonArray, wrapped as a JavaScript new Array(...)
		/// statement. An empty table still returns "[]".
		/// </summary>
		public string ToJavaScriptArray()
		{
			if (IsEmpty()) { return "[]"; }
			StringBuilder sb = new StringBuilder();

			sb.Append("new Array(\r\n");
			for (int i = 0; i < Count; i++)
			{
				QRow qr = this[i];
				if (i > 0) sb.Append(",\r\n");
				StringBuilder sr = new StringBuilder();
				for (int j = 0; j < qr.Count; j++)
				{
					QItem itm = qr[j];
					if (j > 0) sr.Append(",");
					sr.AppendFormat("\"{0}\":\"{1}\"", itm.Key, itm.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", ""));
				}
				sb.Append("{" + sr.ToString() + "}");
			}
			sb.Append("\r\n);");
			return sb.ToString();
		}
		public string ToJavaScriptArrayN()
		{
			if (IsEmpty()) { return "[]"; }
			StringBuilder sb = new StringBuilder();

			sb.Append("new Array(\r\n");
			for (int i = 0; i < Count; i++)
			{
				QRow qr = this[i];
				if (i > 0) sb.Append(",\r\n");
				StringBuilder sr = new StringBuilder();
				for (int j = 0; j < qr.Count; j++)
				{
					QItem itm = qr[j];
					if (j > 0) sr.Append(",");
					// Keys are positional (c0, c1, ...), so readers of this output address columns
					// by order, not by name.
					sr.AppendFormat("\"{0}\":\"{1}\"", "c" + j, itm.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", ""));
				}
				sb.Append("{" + sr.ToString() + "}");
			}
			sb.Append("\r\n);");
			return sb.ToString();
		}

		//_________ сортировка ___________________

		// сортирует QData по заданной в добавлении фамилии колонке
		public void Sort(string sortItem, bool sortAsc = true) 
		{
			SortItem = sortItem;
			SortAsc = sortAsc;
			// base.Sort calls QComparer, which reads the SortItem and SortAsc values assigned just
			// above, so they must be set first.
			base.Sort(QComparer);
		}
		
		// компаратор для сортировки QData по колонке SortItem
		public int QComparer(QRow qrow1, QRow qrow2)
		{
			object ob1 = qrow1.AsObject(SortItem); 
			object ob2 = qrow2.AsObject(SortItem);
			// Missing values sort after present ones in ascending order. The negation at the end
			// puts them first in descending order.
			if (ob1 == null && ob2 == null) { return 0; }
			if (ob1 == null) { return 1; }
			if (ob2 == null) { return -1; }
			Type t1 = ob1.GetType();
			Type t2 = ob2.GetType();
			// Values of different types, or of any type other than string, Int32, Double and
			// DateTime, compare as equal.
			if (t1.Name != t2.Name) { return 0; }
			int rez = 0;
			string tn = t1.Name.ToLower();
			if (tn == "string") { rez = ((string)ob1).ToLower().CompareTo(((string)ob2).ToLower()); }
			else if (tn == "int32") { rez = (int)ob1 - (int)ob2; }
			else if (tn == "double")
			{
				// Only the sign of the difference is kept, because the comparer must return an
				// int. For example, 2.5 against 2.25 gives 1.
				double d = (double)ob1 - (double)ob2;
				if (d > 0) { rez = 1; }
				else if (d < 0) { rez = -1; }
			}
			else if (tn == "datetime") { rez = ((DateTime)ob1).CompareTo((DateTime)ob2); }

			return SortAsc ? rez : -rez;
		}

		// ищет строку, содержащую элемент с заданным ключом name(из добавления new) и с заданным значением val
		// эта функция ищет в порядке упорядоченности массива данных. 
		// очень быстрый, но вполне коректный бинарный поиск. заодно очень простой для восприятия
		public QRow FindFast(string name, string val)
		{
			// Precondition: rows are ordered ascending under tt.Comp by the named column. The
			// first and last rows are checked up front, so a value outside that range returns null
			// without entering the loop.
			if (Count == 0) return null;
			if (tt.Comp(this[0].AsString(name), val) > 0) return null;
			if (tt.Comp(this[Count - 1].AsString(name), val) < 0) return null;
			int slo = 0;
			int shi = Count - 1;
			while (true)
			{
				if (slo > shi) return null;
				// The midpoint is computed as an offset from slo; for example, slo 4 and shi 9
				// give 6.
				int smid = (shi - slo) / 2 + slo;
				int rc = tt.Comp(this[smid].AsString(name), val);
				if (rc == 0) { return this[smid]; }
				else if (rc > 0) { shi = smid - 1; }
				else { slo = smid + 1; }
			}
		}
		/// <summary>
		/// Same search as FindFast, but it returns the row position, or -1 when the value is
		/// absent.
		/// </summary>
		public int FindFastIndex(string name, string val)
		{
			if (Count == 0) return -1;
			if (tt.Comp(this[0].AsString(name), val) > 0) return -1;
			if (tt.Comp(this[Count - 1].AsString(name), val) < 0) return -1;
			int slo = 0;
			int shi = Count - 1;
			while (true)
			{
				if (slo > shi) return -1;
				int smid = (shi - slo) / 2 + slo;
				int rc = tt.Comp(this[smid].AsString(name), val);
				if (rc == 0) { return smid; }
				else if (rc > 0) { shi = smid - 1; }
				else { slo = smid + 1; }
			}
		}

		public QRow FindRow(string name, int val)
		{
			// Matches only items whose recorded Type is exactly "Int32". A miss returns an empty
			// row, not null.
			QRow rez = Find(qrow => qrow.Find(qitem => qitem.Type == intType && qitem.Key == name && val == (int)qitem.Val) != null);
			if (rez == null) rez = new QRow();
			return rez;
		}

		public QRow FindRow(string name, double val)
		{
            QRow rez = Find(qrow => qrow.Find(qitem => qitem.Type == "Double" && qitem.Key == name && val == (double)qitem.Val) != null);
			if (rez == null) rez = new QRow();
			return rez;
		}

		public QRow FindRow(string name, string val)
		{
			QRow rez = Find(qrow => qrow.Find(qitem => qitem.Type == strType && qitem.Key == name && tt.Comp(val, (string)qitem.Val) == 0) != null); 
			if (rez == null) rez = new QRow();
			return rez;
		}
		/// <summary>
		/// Compares with tt.ObjEqu whatever the item type. Merge relies on this overload to match
		/// key values.
		/// </summary>
		public QRow FindRow(string name, object val)
		{
			QRow rez = Find(qrow => qrow.Find(qitem => qitem.Key == name && tt.ObjEqu(qitem.Val, val)) != null);
			if (rez == null) rez = new QRow();
			return rez;
		}

		//__________ грузка из моих стандартных xml ___________

		// XML example: ИМЯ_ТЭГА([атрибут="атрибутное_значение"])*>ТЕКСТОВЫЙ КОНТЕНТ</>
		public static QData LoadFromXElements(IEnumerable<XElement> xelems, string textTag = "InnerText")
		{
			// Each element becomes one row: its text goes first under textTag, followed by one
			// item per attribute, keyed by local name.
			QData rez = new QData();
			if (xelems == null) return rez;
			foreach (XElement xe in xelems)
			{
				QRow rw = new QRow();
				rez.Add(rw);
				rw.Add(textTag, xe.Value);
				foreach (XAttribute xa in xe.Attributes())
				{
					rw.Add(xa.Name.LocalName, xa.Value);
				}
			}
			return rez;
		}

		public static QData LoadFromXFile(string xmlFile, string elemName, string textTag = "InnerText", bool bMarcFolder = true)
		{
			QData rez = new QData();
			if (elemName == null) return rez;
			XmlReaderSettings xrs = new XmlReaderSettings();
			// DTDs are ignored and no resolver is set, so external references are not fetched
			// while reading.
			xrs.DtdProcessing = DtdProcessing.Ignore;
			xrs.XmlResolver = null;
			XDocument doc;
			using (XmlReader xr = XmlReader.Create(tt.XmlFilePath(xmlFile, bMarcFolder), xrs)) { doc = XDocument.Load(xr); }
			// Descendants matches elemName at any depth, with no namespace.
			IEnumerable<XElement> xelems = doc.Descendants(elemName);
			return LoadFromXElements(xelems, textTag);
		}

		//__________ разные штучки _________

		public string ToHtmlTable()
		{
			if (IsEmpty()) return "";
			StringBuilder sb = new StringBuilder();
			sb.Append("<thead><tr>");
			// Header cells come from the first row's keys only, so all rows are expected to share
			// its columns. The result has thead and tbody but no enclosing table element.
			foreach (QItem qitem in this[0])
			{
				sb.AppendFormat("<th>{0}</th>", qitem.Key);
			}
			sb.Append("</tr></thead>");
			sb.Append("<tbody>");

			foreach (QRow qrow in this)
			{
				sb.Append(qrow.ToHtmlTR());
			}
			sb.Append("</tbody>");
			return sb.ToString();
		}

		public void SetType(string key, string stype)
		{
			if (IsEmpty()) return;
			// The column index is looked up in the first row, then applied by position to every
			// row.
			SetType(this[0].FindIndex(x => tt.Comp(x.Key, key) == 0), stype);
		}
		public void SetType(int index, string stype)
		{
			foreach (QRow rw in this)
			{
				rw.SetType(index, stype);
			}
		}
		public int iSum(string name)
		{
			int isum = 0;
			foreach (QRow qrw in this)
			{
				isum += qrw.AsInt(name); 
			}
			return isum;
		}
		public double dSum(string name)
		{
			double dsum = 0;
			foreach (QRow qrw in this)
			{
				dsum += qrw.AsDouble(name);
			}
			return dsum;
		}

		public void SaveWithId(string idCol = "ID")
		{
			foreach (QRow qrow in this) { qrow.SaveWithID(idCol); }
		}

		public QData Renumber(string col = "num", int from = 1)
		{
			// Inserts a running number as the first item of each row; with from 1 and three rows,
			// the rows get 1, 2 and 3.
			foreach (QRow qrow in this) { qrow.Insert(0, new QItem(col, from++, intType)); }
			return this;
		}

		// обрезает повторяющиеся колонки, типа группирующих групп
		public QData Once(string name)
		{
			// Blanks a value equal to the previous row's original value, so A, A, B, B becomes A,
			// "", B, "". oldv keeps the original value, so every repeat in a longer run is blanked
			// too.
			string oldv = "";
			foreach (QRow qrow in this)
			{
				QItem qitm = qrow.AsItem(name);
				if (qitm.Val.ToString() == oldv) { qitm.Val = ""; }
				else oldv = qitm.Val.ToString();
			}
			return this;
		}

		// Вернуть инсерт-строку со значениями для таблицы. 
		// Проблема в захвате нетекстовых значений
		// параметры colList - список колонок, аналогично Select col1, col2, ... from Table
		// ident - колонка идентитета, который не вставляется
		public static string GetTableContentScript(string table, string colList = "", string identCol = "")
		{
            // The column list comes from the table schema. It then loses the identity column and
            // keeps only the columns named in colList, in table order.
            List<string> col = db.conn.GetTableColumns(table);
            if (tt.IsOn(identCol)) { col = new List<string>(col.Where(x => x != identCol)); }
			if (tt.IsOn(colList)) { col = new List<string>(col.Join(colList.ToList(",", true, true), c => c, cc => cc, (c, cc) => c)); }
			// With no columns left, the query becomes SELECT top 0 * FROM table, which returns no
			// rows, so only the header line is produced.
			if (col.Count == 0) { col.Add("top 0 *"); }
			QData qd = QData.Load("SELECT {0} FROM {1}", col.ToStr(", "), table);
			// Lines are separated by HTML br tags so the script can be shown in a page.
			StringBuilder sb = new StringBuilder().AppendFormat("-- Скрипт для заполнения таблицы {0}<br />", table);
			foreach (QRow qrow in qd)
			{
				sb.AppendFormat("{0}<br />", qrow.GetInsertQuery(table));
			}
			return sb.ToString();
		}

		// merge () - объединяет оба соответствующие qrow, тем самым добавляя значения не-key к первому
		public QData Merge(QData qd, string key)
		{
			foreach (QRow q in qd)
			{
				// Rows are matched on the key value through the object overload of FindRow. An
				// unmatched row from qd is added itself, not copied, so both tables then share it.
				QRow qm = FindRow(key, q.AsObject(key));
				if (qm.IsEmpty()) { Add(q); }
				else
				{
					// The non-key items of the incoming row are appended to the matched row, so a
					// column present in both rows then appears twice.
					qm.AddRange(q.FindAll(x => x.Key != key));
				}
			}
			return this;
		}

	} // end class QData
}
