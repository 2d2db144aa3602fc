/*
 * Holds one record, most often a database row, as an ordered list of QItem entries that each carry
 * a key, a value and a type name. Static loaders fill it from delimited text, a list of key=value
 * strings, the first row of a query, a two-column query or an XML node. Typed accessors find
 * entries by key through tt.Comp or by position and convert them, returning 0, false, "",
 * DateTime.MinValue or a fallback string when an entry is missing or null. Writing back goes
 * through SQL text built from QItem.ToSql or ToKey/ToVal against the Table property, or by
 * reflection onto an object's properties or fields.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Text;
using System.Xml;
using System.Reflection;

namespace EvvoRix
{
    /// <summary>
    /// Derives from List&lt;QItem&gt;, so positional indexing, FindIndex and the base Add come
    /// straight from the list; Add appends while Set replaces, so the same key can occur more than
    /// once.
    /// </summary>
    public class QRow : List<QItem>
    {
        /// <summary>
        /// Target table for GetInsertQuery when no table is passed, and for SaveWithID and
        /// SaveWithID2; among the loaders only Load(int, string) sets it.
        /// </summary>
        public string Table { get; set; }
        public QRow(string table)
        {
            Table = table;
        }

        public QRow(){}

        public bool IsEmpty()
        {
            return Count == 0;
        }

        /// <summary>
        /// A null row counts as empty, so callers can test a load result without a separate null
        /// check.
        /// </summary>
        public static bool IsEmpty(QRow qrow)
        {
            if (qrow == null) return true;
            return qrow.IsEmpty();
        }

        /// <summary>
        /// The getter returns "" for a missing or null entry. The setter appends a String item
        /// through Add even when the key exists, so assigning twice leaves two items and the getter
        /// keeps returning the first one.
        /// </summary>
        public string this[string param]
        {
            get { return AsString(param); }
            set { Add(param, value); }
        }

        /// <summary>
        /// Splits data by sep with tt.ToList and parses each piece as key=value through
        /// Load(List&lt;string&gt;).
        /// </summary>
        public static QRow LoadFromString(string data, string sep)
        {
            List<string> list = tt.ToList(data, sep, true, true);
            return Load(list);
        }

        public static QRow Load(List<string> list)
        {
            QRow qrow = new QRow();
            foreach (string str in list)
            {
                string key, value;
                // Each string is split at "=" by tt.Div and becomes one String-typed item;
                // repeated keys stay as separate items because Add does not replace.
                tt.Div(str, out key, out value, "=", false, false);
                qrow.Add(key, value);
            }
            return qrow;
        }

        /// <summary>
        /// The query goes through String.Format, so literal braces in the SQL must be doubled. Only
        /// the first row is read. Each column becomes an item keyed by its column name and typed by
        /// the CLR name of its field type, such as Int32, String or DateTime, which is what the As*
        /// accessors switch on. A null reader or an empty result gives an empty row.
        /// </summary>
        public static QRow Load(string query, params object[] args)
        {
            query = String.Format(query, args);
            QRow qrow = new QRow();
            SqlDataReader reader= db.conn.rs(query);
            if (reader == null) return qrow;
            
	        if (reader.Read())
            {
	            for (int i = 0; i < reader.FieldCount; ++i)
	            {
	                // A database NULL arrives as DBNull.Value; AsObject later reports such items
	                // as null.
	                qrow.Add(reader.GetName(i), reader[i], reader.GetFieldType(i).Name);
	            }
	        }
	        reader.Close();
            return qrow;
        }


        /// <summary>
        /// Reads every row of a result whose first column is the key and second the value, both
        /// turned into strings, so a NULL value becomes "". Because Set replaces by key, a later
        /// row with the same key overwrites an earlier one.
        /// </summary>
        public static QRow Load2(string query, params object[] args)
        {
            query = String.Format(query, args);
            QRow qrow = new QRow();
            SqlDataReader reader = db.conn.rs(query);
            if (reader == null) return qrow;

            try
            {
                while (reader.Read())
                {
                    qrow.Set(reader[0].ToString(), reader[1].ToString());
	            }
            }
            catch (Exception ex)
            {
                tt.Logout(ex.Message, "QRow.Load", "", query);
                throw;
            }
            finally
            {
                reader.Close();
            }
            return qrow;
        }

        /// <summary>
        /// Loads the row by its ID column; for example, id 5 and table T give "SELECT * FROM T
        /// WHERE ID=5". Setting Table afterwards lets SaveWithID write back to the same table.
        /// </summary>
        public static QRow Load(int id, string table)
        {
            QRow qRow = Load("SELECT * FROM {0} WHERE ID={1}", table, id);
            qRow.Table = table;
            return qRow;
        }

        /// <summary>
        /// Copies Table and clones each item through QItem.Clone, so later changes to the copy's
        /// items do not reach this row.
        /// </summary>
        public QRow Clone()
        {
            QRow qRow = new QRow();
            qRow.Table = Table;
            foreach (QItem item in this)
            {
                qRow.Add(item.Clone());
            }
            return qRow;
        }

        /// <summary>
        /// The type strings "String" and "Int32" match the CLR type names that the accessors
        /// compare against.
        /// </summary>
        public QItem Add(string str, string val)
        {
            return Add(str, val, "String");
        }

        public QItem Add(string str, int val)
        {
            return Add(str, val, "Int32");
        }

        public QItem Add(string str, object obj, string type)
        {
            QItem item = new QItem(str, obj, type);
            base.Add(item);
            return item;
        }

        /// <summary>
        /// Takes the type from the runtime type name; a null object is typed "DBNull", which
        /// AsObject treats as null.
        /// </summary>
        public QItem AddObject(string key, object obj)
        {
            string type = "DBNull";
            if (obj != null) type = obj.GetType().Name;

            QItem item = new QItem(key, obj, type);
	        base.Add(item);
	        return item;
        }

        /// <summary>
        /// Returns a new empty QItem instead of null when the key is absent, so callers can read
        /// its members without a null check.
        /// </summary>
        public QItem AsItem(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            if (pos < 0 || pos >= Count) return new QItem();
            return this[pos];
        }

        public QItem AsItem(int index)
        {
            if (index < 0 || index >= Count) return new QItem();
            return this[index];
        }

        /// <summary>
        /// Returns -1 when no key matches through tt.Comp.
        /// </summary>
        public int GetIndex(string key)
        {
            return this.FindIndex(x => tt.Comp(x.Key, key) == 0);
        }

        public object AsObject(string key)
        {
            return AsObject(this.FindIndex(x => tt.Comp(x.Key, key) == 0));
        }

        public bool IsNull(int index)
        {
            object obj = AsObject(index);
            return obj == null;
        }

        public bool IsNull(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return IsNull(pos);
        }

        /// <summary>
        /// An out-of-range index, including the -1 from a failed key lookup, gives null, and so
        /// does a DBNull value; this is why every key-based overload can pass its FindIndex result
        /// straight through.
        /// </summary>
        public object AsObject(int index)
        {
            if (index < 0 || index >= Count) return null;

            object obj = this[index].Val;
            if (obj == null || obj.GetType().Name == "DBNull") 
                return null;
            return obj;
        }

        /// <summary>
        /// Converts only items typed Int32 or String; an item typed Int64, Decimal or Double
        /// returns 0 even when it holds a number. String values go through tt.ToInt with 0 as the
        /// fallback.
        /// </summary>
        public int AsInt(int index)
        {
            object obj = AsObject(index);
            if (obj == null) return 0;

            if (this[index].Type == "Int32") 
                return (int)obj;
            if (this[index].Type == "String") 
                return tt.ToInt(obj.ToString(), 0);

            return 0;
        }

        /// <summary>
        /// Boolean items are returned as they are, Int32 items are true when non-zero (2 gives
        /// true), String items go through tt.ToBool with false as the fallback, and any other type
        /// gives false.
        /// </summary>
        public bool AsBool(int index)
        {
            object obj = AsObject(index);
            if (obj == null) return false;

            string s;
            if (this[index].Type == "Boolean")
            {
                return (bool)obj;
            }
            if (this[index].Type == "Int32")
            {
                return ((int)obj != 0);
            }
            else if (this[index].Type == "String")
            {
                s = (string)obj;
                return tt.ToBool(s, false);
            }

            return false;
        }

        /// <summary>
        /// Returns "" for a missing or null entry; otherwise the text comes from QItem.ToString, so
        /// formatting of dates and numbers is up to QItem.
        /// </summary>
        public string AsString(int index)
        {
            object obj = AsObject(index);
            if (obj == null) return "";
            return this[index].ToString();
        }

        /// <summary>
        /// String items are parsed by tt.ParseDate, Double items are read as OLE Automation day
        /// counts, DateTime items are returned as they are, and other types or missing entries give
        /// DateTime.MinValue.
        /// </summary>
        public DateTime AsDateTime(int index)
        {
            object obj = AsObject(index);
            if (obj == null) return DateTime.MinValue;

            if (this[index].Type == "String")
                return tt.ParseDate(this[index].Val.ToString());
            if (this[index].Type == "Double")
                return DateTime.FromOADate((double)this[index].Val);
            if (this[index].Type == "DateTime")
                return (DateTime)obj;
            return DateTime.MinValue;
        }

        public string AsDate(int index, bool bTime = false, bool bTodayDefault = false)
        {
            DateTime dt = AsDateTime(index);
            // Both DateTime.MinValue and the OLE Automation epoch (OADate 0) count as no date.
            if (dt == DateTime.MinValue || dt.ToOADate() == 0)
            {
                // With bTodayDefault a missing date is replaced by the current time when bTime is
                // set, otherwise by today's date.
                if (bTodayDefault)
                {
                    dt = bTime ? DateTime.Now : DateTime.Today;
                }
                else
                {
                    return "";
                }
            }
            // Without bTime the date is formatted by tt.ToStr; with bTime DateTime.ToString uses
            // the current culture.
            if (!bTime)
            {
                return tt.ToStr(dt);
            }
            return dt.ToString();
        }

        /// <summary>
        /// Formats only double values, with two decimals and the en-US culture, so 12.5 gives
        /// "12.50" whatever the thread culture is. Values of any other type, such as Int32 or
        /// Decimal, give "0.00", or "" when bZero is false.
        /// </summary>
        public string AsPrice(int index, bool bZero = true)
        {
            string sDef = bZero ? "0.00" : "";
            object obj = AsObject(index);
            if (obj == null || !(obj is double)) return sDef;
            return ((double)obj).ToString("F2", System.Globalization.CultureInfo.CreateSpecificCulture("en-US"));
        }

        public double AsDouble(int index)
        {
            double dd = 0;
            object obj = AsObject(index);
            if (obj == null) return dd;
            if (obj is double)
            {
                return (double)obj;
            }
            return tt.ToDouble(obj.ToString());
        }

        public double AsDouble(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return AsDouble(pos);
        }

        public int AsInt(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return AsInt(pos);
        }

        public bool AsBool(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return AsBool(pos);
        }

        public string AsString(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return AsString(pos);
        }

        public DateTime AsDateTime(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return AsDateTime(pos);
        }
        public string AsDate(string key, bool bTime = false, bool bTodayDefault = false)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return AsDate(pos, bTime, bTodayDefault);
        }

        public string AsPrice(string key, bool bZero = true)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            return AsPrice(pos, bZero);
        }

        /// <summary>
        /// Fills the public properties of obj from entries whose key matches the property name
        /// through tt.Comp; properties without a non-null entry keep their value. DateTime
        /// properties accept String (empty becomes null), Double as an OLE Automation date, or
        /// DateTime. Boolean properties accept Int32 (non-zero is true) or Boolean. String, Int32,
        /// Double and enum properties get the stored value unchanged, so it must already be of a
        /// type the property accepts.
        /// </summary>
        public void ToProperties(object obj)
        {
            foreach (PropertyInfo pi in obj.GetType().GetProperties())
            {
                if (obj == null) break;
                object val = AsObject(pi.Name);
                if (val == null) continue;
                if (pi.PropertyType.Name == "DateTime")
                {
                    if (val.GetType().Name == "String")
                    {
                        if (string.IsNullOrEmpty((string)val))
                        {
                            val = null;
                        }
                        else
                        {
                            val = tt.ParseDate ((string)val);
                        }
                    }
                    else if (val.GetType().Name == "Double")
                    {
                        val = DateTime.FromOADate((double)val);
                    }
                    else if (val.GetType().Name != "DateTime")
                    {
                        continue;
                    }
                    pi.SetValue(obj, val, null);
                }

                else if (pi.PropertyType.Name == "Boolean")
                {
                    if (val.GetType().Name.ToLower() == "int32")
                    {
                        val = ((int)val != 0);
                    }
                    else if (val.GetType().Name.ToLower() != "boolean")
                    {
                        continue;
                    }
                    pi.SetValue(obj, val, null);
                }
                else if (pi.PropertyType.Name == "String" || pi.PropertyType.Name == "Int32" || pi.PropertyType.Name == "Double" || pi.PropertyType.IsEnum)
                {
                    pi.SetValue(obj, val, null);
                }
            }
        }

	    /// <summary>
	    /// Same mapping as ToProperties but onto public fields. DateTime fields take a double, a
	    /// string or a DateTime and skip anything else. A Boolean field is set only from an Int32
	    /// value; a stored Boolean is skipped. ReaderDataColumns.BRANCH_ID is a field, so this
	    /// method reaches it and ToProperties does not.
	    /// </summary>
	    public void ToMembers(object obj)
        {
            if (obj == null) return;
            foreach (FieldInfo fi in obj.GetType().GetFields())
            {
                object val = AsObject(fi.Name);
                if (val == null) continue;
                
                if (fi.FieldType.Name == "DateTime")
                {
                    if (val is double) val = DateTime.FromOADate((double)val);
                    else if (val is string) val = tt.ParseDate((string)val);
                    if (val is DateTime) fi.SetValue(obj, val);
                }
                else if(fi.FieldType.Name == "Boolean")
                {
                    if (val.GetType().Name.ToLower() == "int32")
                    {
                        bool bVal = ((int)val != 0);
                        fi.SetValue(obj, bVal);
                    }
                }
                else if(fi.FieldType.Name == "String" || fi.FieldType.Name == "Int32" || fi.FieldType.Name == "Double")
                {
                    fi.SetValue(obj, val);
                }
            }
        }

        /// <summary>
        /// Joins key=ToSql pairs with ", ", leaving out the item whose key equals id by exact
        /// match. With id "ID" and items ID and NAME the result holds only the NAME pair; the
        /// default "" leaves out only items with an empty key.
        /// </summary>
        public string ToUpdateClause(string id = "")
        {
            List<string> list = new List<string>();
            foreach (QItem it in this)
            {
                if (it.Key == id) continue;
                list.Add(string.Format("{0}={1}", it.Key, it.ToSql()));
            }
            return tt.ToStr(list, ", ");
        }

        /// <summary>
        /// Falls back to Table when no table is given, and includes every item, the ID too.
        /// </summary>
        public string GetInsertQuery(string table = "")
        {
            if (table == "") table = Table;
            List<string> keys = this.ConvertAll(x => x.Key);
            List<string> vals = this.ConvertAll(x => x.ToSql());
            return String.Format("INSERT INTO {0}({1}) VALUES({2})", table, tt.ToStr(keys, ", "), tt.ToStr(vals, ", "));
        }

        public string ToSqlValueList()
        {
            StringBuilder sb = new StringBuilder();
            foreach (QItem item in this)
            {
                tt.Append(sb, item.ToSql(), ",");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads the id from idCol through AsInt, so a missing, null or non-numeric id counts as 0
        /// and means insert. Only items whose ToKey appears in the column list of Table are
        /// written.
        /// </summary>
        public int SaveWithID(string idCol = "ID")
        {
            int id = AsInt(idCol);

            List<string> aCol = db.conn.GetTableColumns(Table);
            List<QItem> list = this.FindAll(x => aCol.IndexOf(x.ToKey()) >= 0);

            if (id == 0)
            {
                // The id item is dropped so the database assigns the id; db.conn.Insert returns
                // it, and only a positive value is written back into the row.
                list = list.FindAll(x => x.Key != idCol);
                List<string> keys = list.ConvertAll(x => x.ToKey());
                List<string> vals = list.ConvertAll(x => x.ToVal());
                id = db.conn.Insert(String.Format("INSERT INTO {0}({1}) VALUES({2})", Table, tt.ToStr(keys, ", "), tt.ToStr(vals, ", ")));
                if (id > 0)
                {
                    Set(idCol, id);
                }
                return id;
            }

            List<string> cols = list.ConvertAll(x => x.ToKey() + "=" + x.ToVal());
            // Removes the idCol pair from SET and puts the id in WHERE; for example, idCol ID, id
            // 7 and table T give "UPDATE T SET NAME=..., ... WHERE ID=7".
            int pos = cols.FindIndex(x => x.StartsWith(idCol + "="));
            if (pos >= 0) cols.RemoveAt(pos);
            string query = String.Format("UPDATE {0} SET {1} WHERE {2}={3}", Table, tt.ToStr(cols, ", "), idCol, id);
            int result = Exec(query);
            // When no row is affected, such as when no row has that id, the result is -1 rather
            // than the id.
            if (result > 0) return id;
            return -1;
        }

        /// <summary>
        /// Unlike SaveWithID, this one writes every item without checking the table's columns, and
        /// on insert it computes the new id in SQL.
        /// </summary>
        public int SaveWithID2(string idCol = "ID")
        {
            int id = AsInt(idCol);

            if (id == 0)
            {
                // the next id is taken in the same statement, under a lock, so that two callers can't take the same one
                List<QItem> list = this.FindAll(x => x.ToKey() != idCol);
                List<string> keys = list.ConvertAll(x => x.ToKey());
                List<string> vals = list.ConvertAll(x => x.ToVal());
                // With idCol ID, table T and one item NAME this gives "INSERT INTO T(ID, NAME)
                // OUTPUT inserted.ID SELECT isnull(MAX(ID), 0) + 1, <NAME value> FROM T WITH
                // (UPDLOCK, HOLDLOCK)". An empty table yields id 1, because MAX over no rows is
                // NULL and becomes 0.
                id = GetInt("INSERT INTO {1}({0}, {2}) OUTPUT inserted.{0} SELECT isnull(MAX({0}), 0) + 1, {3} FROM {1} WITH (UPDLOCK, HOLDLOCK)", idCol, Table, tt.ToStr(keys, ", "), tt.ToStr(vals, ", "));
                Set(idCol, id);
                return id;
            }

            // The update path has the same SET/WHERE layout as SaveWithID but is built from all
            // items.
            List<string> cols = this.ConvertAll(x => x.ToKey() + "=" + x.ToVal());
            int pos = cols.FindIndex(x => x.StartsWith(idCol + "="));
            if (pos >= 0) cols.RemoveAt(pos);
            string query = String.Format("UPDATE {0} SET {1} WHERE {2}={3}", Table, tt.ToStr(cols, ", "), idCol, id);
            int result = Exec(query);
            if (result > 0) return id;
            return -1;
        }

        /// <summary>
        /// Writes every value as a JSON-style string: backslashes and double quotes are escaped and
        /// CR/LF removed, so a"b becomes "a\"b". Keys are inserted unchanged, and an empty row
        /// gives "{}".
        /// </summary>
        public string ToJavaScriptObject()
        {
            if (this.IsEmpty()) return "{}";
            List<string> list = new List<string>();
            foreach (QItem item in this)
            {
                list.Add(string.Format("\"{0}\":\"{1}\"", item.Key, item.ToString().Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "")));
            }
            return "{" + tt.ToStr(list, ", ") + "}";
        }

        /// <summary>
        /// Matches the key with ==, not through tt.Comp as the accessors do. A match replaces the
        /// item object at its position; otherwise the item is appended.
        /// </summary>
        public void Set(QItem qitem)
        {
            int pos = FindIndex(x => x.Key == qitem.Key);
            if (pos >= 0)
            {
                this[pos] = qitem;
                return;
            }
            base.Add(qitem);
        }

        public void Set(QRow qrow)
        {
            // Copies each item of qrow in through Set, so matching keys are replaced and the QItem
            // objects become shared by both rows.
            qrow.ForEach(x => Set(x));
        }

        /// <summary>
        /// The type is the runtime type name of val, or "DBNull" for null.
        /// </summary>
        public void Set(string key, object val)
        {
            string sType = val == null ? "DBNull" : val.GetType().Name;
            Set(new QItem(key, val, sType));
        }

        /// <summary>
        /// Same as Set, but returns the row so calls can be chained.
        /// </summary>
        public QRow Append(string key, object val)
        {
            Set(key, val);
            return this;
        }

        /// <summary>
        /// With dup the items of qrow are appended as they are, keeping duplicate keys and sharing
        /// the same QItem objects; otherwise each one goes through Set and replaces by key.
        /// </summary>
        public void Join(QRow qrow, bool dup = false)
        {
            foreach (QItem item in qrow)
            {
                if (dup)
                {
                    base.Add(item);
                }
                else
                {
                    Set(item);
                }
	        }
        }

        /// <summary>
        /// Removes only the first match and returns its raw Val, which can be DBNull, unlike
        /// AsObject; a missing key returns null.
        /// </summary>
        public object RemoveItem(string key)
        {
            int pos = this.FindIndex(x => tt.Comp(x.Key, key) == 0);
            if (pos >= 0)
            {
                object obj = this[pos].Val;
                this.RemoveAt(pos);
                return obj;
            }
            return null;
        }

        /// <summary>
        /// The static query helpers from here down format the query with the given arguments and
        /// pass it to the matching db.conn method.
        /// </summary>
        public static bool IsEmpty(string query, params object[] args)
        {
            query = String.Format(query, args);
            return db.conn.IsEmpty(query);
        }

        public static string GetString(string query, params object[] args)
        {
            query = String.Format(query, args);
            return db.conn.GetString(query);
        }

        public static int GetInt(string query, params object[] args)
        {
            query = String.Format(query, args);
            return db.conn.GetInt(query);
        }

        public static int? GetIntOrNull(string query, params object[] args)
        {
            query = String.Format(query, args);
            return db.conn.GetIntOrNull(query);
        }

        public static List<string> GetStringList(string query, params object[] args)
        {
            query = String.Format(query, args);
            return db.conn.GetStringList(query);
        }

        public static List<int> GetIntList(string query, params object[] args)
        {
            query = String.Format(query, args);
            return db.conn.GetIntList(query);
        }

        public static int  Exec(string query, params object[] args)
        {
            query = String.Format(query, args);
            return db.conn.Exec(query);
        }

        /// <summary>
        /// A DOC_ID of 0 or less gives an empty MarcRecord. When the row has a non-null ITEM entry
        /// the record is built from this row; otherwise it is loaded by the id.
        /// </summary>
        public MarcRecord GetRecord()
        {
            int doc_id = AsInt("DOC_ID");
            if (doc_id <= 0) return new MarcRecord();

            if (!IsNull("ITEM"))
            {
                return MarcRecord.Load(this);
            }
            return MarcRecord.Load(doc_id);
        }

        /// <summary>
        /// Builds the record from this row and renders it with bold tags; bLight joins the parts
        /// with spaces instead of line breaks.
        /// </summary>
        public string GetBiblio(bool bFull = true, bool bBold = true, bool bLight = false)
        {
            MarcRecord imarc = MarcRecord.Load(this);
            Biblio ibiblio = new Biblio(imarc);
            string sep = bLight ? " " : "<br />";
            return ibiblio.GetBiblio(bFull, bBold, "<b>", "</b>", sep);
        }
        
        /// <summary>
        /// Makes one table row with a cell per item, in list order, with each value HTML-encoded;
        /// an empty row gives "".
        /// </summary>
        public string ToHtmlTR()
        {
            if (this.IsEmpty()) return "";
            StringBuilder sb = new StringBuilder();
            foreach (QItem item in this)
            {
                sb.AppendFormat("<td>{0}</td>", System.Net.WebUtility.HtmlEncode(item.ToString()));
            }
            return String.Format("<tr>{0}</tr>", sb.ToString());
        }

        public void SetType(string key, string stype)
        {
            SetType(this.FindIndex(x => tt.Comp(x.Key, key) == 0), stype);
        }
        /// <summary>
        /// A missing key or index, or an empty item, leaves the row unchanged.
        /// </summary>
        public void SetType(int index, string stype)
        {
            if (index < 0 || index >= Count) return;
            QItem item = this.AsItem(index);
            if (item.IsEmpty()) return;
            item.SetType(stype);
        }

        /// <summary>
        /// Normalises each item in place through QItem.Norm and returns the same row for chaining.
        /// </summary>
        public QRow Norm(bool bSmart = false)
        {
            foreach (QItem item in this)
            {
                item.Norm(bSmart);
            }
            return this;
        }
        /// <summary>
        /// Falls back to defaultValue when tt.IsOff reports the text as off, which includes a
        /// missing key, since the index overload returns "" for it.
        /// </summary>
        public string AsText(string key, string defaultValue = "")
        {
            string ss = AsText(this.FindIndex(x => tt.Comp(x.Key, key) == 0));
            if (tt.IsOff(ss)) ss = defaultValue;
            return ss;
        }
        public string AsText(int index)
        {
            if (index < 0 || index >= Count) return "";
            return this[index].AsText();
        }

        /// <summary>
        /// The first item holds the node text under textTag, followed by one item per attribute; a
        /// null node gives an empty row.
        /// </summary>
        public static QRow LoadFromXmlNode(XmlNode node, string textTag = "InnerText")
        {
            QRow qrow = new QRow();
            if (node == null) return qrow;
            qrow.Add(textTag, node.InnerText);
            XmlAttributeCollection col = node.Attributes;
            foreach (XmlAttribute attr in col)
            {
                qrow.Add(attr.Name, attr.InnerText);
            }
            return qrow;
        }

        /// <summary>
        /// Trims values whose runtime type is String in place; the item's Type is not touched, and
        /// the same row is returned.
        /// </summary>
        public QRow Trim()
        {
            foreach (QItem item in this)
            {
                if (item.Val != null && item.Val.GetType().Name == "String")
                    item.Val = item.Val.ToString().Trim();
            }
            return this;
        }

        /// <summary>
        /// Checks with an exact == key match, like Set, not through tt.Comp.
        /// </summary>
        public bool IsExists(string key)
        {
            return FindIndex(x => x.Key == key) >= 0;
        }
    }

}
