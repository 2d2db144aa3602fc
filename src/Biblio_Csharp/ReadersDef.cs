using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;

namespace EvvoRix
{
    /// <summary>
    /// Параметры читателя и методы работы с БД
    /// </summary>
    /// <example>
    /// 
    /// Подгрузка данных из базы
    ///string rdrCode = tbCode.Text;
    ///string rdrId = ReaderDef.GetRdrIdByCode(rdrCode);
    ///ReaderDef rd = ReaderDef.Load(rdrId);
    /// 
    /// </example>
    public class ReaderDef : ReaderColumns
    {
        public delegate string GetReaderNameFunc(string id);
        /// <summary>
        /// Null means not counted yet. DebtCount and HandCount fill these on first read; Clear
        /// resets both, and ResetDebt resets only debtCount.
        /// </summary>
        private int? debtCount;
        private int? handCount;
        public RdrCodeDef Rdc { get; set; }
        /// <summary>
        /// Признак наличия просроченных экземпляров на руках у читателя
        /// </summary>
        public bool Debtor { get; set; }
        /// <summary>
        /// Признак, что пользователю запрещено <see cref="OrderColumns"/>
        /// </summary>
        public bool DenyOrder { get; set; }
        /// <summary>
        /// Метод получения имени юзера по ID. По-умолчанию равен null
        /// </summary>
        public static GetReaderNameFunc GetReaderName { get; set; }
        public List<int> aBranch { get; set; }
        /// <summary>
        /// Кол-во просроченных книг на руках у читателя
        /// </summary>
        public int DebtCount
        {
            get
            {
                if (debtCount.HasValue)
                    return debtCount.Value;

                // The count is cached until ResetDebt or Clear, so returns or renewals made later
                // are not seen without a reset. Only rows with RETDATE before today count.
                debtCount = QRow.GetInt("SELECT COUNT(*) FROM BOOKSTATES WHERE RDR_ID={0} AND STATE=4 AND RETDATE < {1}", tt.ToSql(RDR_ID, true, true), tt.ToSql(DateTime.Today, false));
                return debtCount.Value;
            }
        }
        /// <summary>
        /// Turns a column name into an equality with a placeholder: "CODE" becomes "CODE= {0}",
        /// which string.Format fills in later.
        /// </summary>
        static Converter<string, string> toColumnCond = x => x + "= {0}";
        /// <summary>
        /// Кол-во книг на руках у читателя
        /// </summary>
        public int HandCount
        {
            get
            {
                if (handCount.HasValue)
                    return handCount.Value;

                // Cached like DebtCount but reset only by Clear. GetHandBooksCount queries on
                // every call instead.
                handCount = QRow.GetInt("SELECT COUNT(*) FROM BOOKSTATES WHERE RDR_ID={0} AND STATE=4", tt.ToSql(RDR_ID, true, true));
                return handCount.Value;
            }
        }
        /// <summary>
        /// Очистка всей информации 
        /// </summary>
        public void Clear()
        {
            tt.ClearProperties(this);
            // The cached counts and derived flags are reset too, so a reused instance recounts on
            // next access.
            debtCount = null;
            handCount = null;
            Debtor = false;
            DenyOrder = false;
            Rdc = null;
        }
        /// <summary>
        /// Сброс данных о задолженности при изменении параметров задолженности (например, при продлении или возврате книг)
        /// </summary>
        public void ResetDebt()
        {
            debtCount = null;
        }
        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(RDR_ID);
        }
        /// <summary>
        /// Проверка существования читателя по коду  
        /// </summary>
        public static bool IsReaderExists(string code)
        {
            // Matches the same columns as GetRdrCond, so a card code or RFID value also counts as
            // an existing reader.
            string rdrId = GetRdrIdByCode(code);
            return !tt.IsEmpty(rdrId);
        }
        
        /// <summary>
        /// Загрузка данных читателя из базы данных по заданным колонкам условий поиска
        /// </summary>
        /// <param name="id">ID читателя</param>
        /// <param name="ReaderSearchColumns">Столбцы условий поиска читателя</param>
        public static ReaderDef Load(string id, string ReaderSearchColumns = "")
        {
            // Without a column list, the search is by RDR_ID only.
            if (tt.IsOff(ReaderSearchColumns))
                ReaderSearchColumns = "RDR_ID";

            // Example: "RDR_ID,CODE" gives "RDR_ID= {0} OR CODE= {0}", and the format below puts
            // the same escaped id into both places.
            string colsCond = tt.ToStr(tt.ToList(ReaderSearchColumns, ",", true, true).ConvertAll(toColumnCond), " OR ");
            string rdrCond = string.Format(colsCond, tt.ToSql(id, true, true));

            var rd = LoadByCond(rdrCond);

            // Uses the loaded RDR_ID rather than the input id, so a search by another column still
            // finds the reader's branches through RDRBP and BOOKPOINTS.
            string aBranchQuery = string.Format("SELECT DISTINCT b.BRANCH_ID " +
                                                "FROM READERS r " +
                                                "JOIN RDRBP rb ON r.RDR_ID=rb.RDR_ID " +
                                                "JOIN BOOKPOINTS b ON b.IDP=rb.IDP " +
                                                "WHERE r.RDR_ID={0}", tt.ToSql(rd.RDR_ID, true, true));
            rd.aBranch = db.conn.GetIntList(aBranchQuery);

            return rd;
        }
        /// <summary>
        /// Получить условия по коду читателя из разных вариантов хранения кодов читательских билетов
        /// </summary>
        public static string GetRdrCond(string code)
        {
            // The code is escaped once and compared with RDR_ID. It is also compared with the
            // columns named by the RdrDefColumn and RFIDColumn settings when those are set, e.g.
            // "RDR_ID=x OR CODE=x".
            string escCode = tt.ToSql(code, true, true);
            string rdrCond = "RDR_ID=" + escCode;

            string rdrCodeCol = tt.GetProp("RdrDefColumn", "");
            if (!tt.IsEmpty(rdrCodeCol))
                rdrCond += " OR " + rdrCodeCol + "=" + escCode;

            rdrCodeCol = tt.GetProp("RFIDColumn", "");
            if (!tt.IsEmpty(rdrCodeCol))
                rdrCond += " OR " + rdrCodeCol + "=" + escCode;

            return rdrCond;
        }
        /// <summary>
        /// Получить id читателя по коду
        /// </summary>
        /// <param name="code">код читателя</param>
        /// <returns>id читателя</returns>
        public static string GetRdrIdByCode(string code)
        {
            string rdrCond = GetRdrCond(code);

            string q = "SELECT RDR_ID FROM READERS WHERE " + rdrCond;
            return db.conn.GetString(q);
        }
        /// <summary>
        /// Загрузка данных читателя по выбранному условию
        /// </summary>
        public static ReaderDef LoadByCond(string cond)
        {
            var rd = new ReaderDef();
            rd.loadByCond(cond);
            return rd;
        }

        public bool loadByCond(string cond)
        {
            // Only ReaderColumns properties are selected, so ReaderDef's own members never come
            // from READERS.
            string q = string.Format("SELECT {0} FROM READERS WHERE {1}", tt.PropertiesToString(typeof(ReaderColumns)), cond);
            bool bLoaded = db.LoadRowToProperties(q, this);

            // A failed load clears the instance, so no values from an earlier load remain.
            if (bLoaded)
            {
                // NAME falls back to GetReaderName only when the stored value is off and the
                // delegate is assigned.
                if (tt.IsOff(NAME) && GetReaderName != null)
                    NAME = GetReaderName(RDR_ID);

                // Order matters: IsDebtor reads Rdc.DEBT, so Rdc must be loaded first. IsDebtor
                // returns false whenever Rdc.DEBT is false, so DenyOrder here always equals
                // Debtor.
                Rdc = RdrCodeDef.LoadByName(CODE);
                Debtor = IsDebtor();
                DenyOrder = Debtor && Rdc.DEBT;
            }
            else
                Clear();

            return bLoaded;
        }
        public static string GetNameById(string rdrId)
        {
            string q = "SELECT NAME FROM READERS WHERE RDR_ID=" + tt.ToSql(rdrId, true, true);
            return db.conn.GetString(q);
        }
        public static int GetReadersCount()
        {
            return db.conn.GetInt("SELECT COUNT(*) from READERS");
        }

        public static string GetTextData(string rdrId, string column)
        {
            return db.conn.GetString(string.Format("SELECT {0} FROM READERS WHERE RDR_ID={1}", column, tt.ToSql(rdrId, true, true)));
        }
        public static bool IsBPAccessibleForReader(string rdrId, int idp)
        {
            // Access means at least one RDRBP row links the reader to the point.
            string q = string.Format("SELECT RDR_ID FROM RDRBP WHERE RDR_ID={0} AND IDP={1}", tt.ToSql(rdrId, true, true), idp);
            return !db.conn.IsEmpty(q);
        }

        /// <summary>
        /// Проверка на наличие просроненных книг у данного читателя
        /// </summary>
        /// <param name="bIgnoreForbidOnDebts">Не учитывать флаг запрета на выдачу читателю с задолженностью</param>
        public bool IsDebtor(bool bIgnoreForbidOnDebts = false)
        {
            // With the default argument, Rdc must be set because Rdc.DEBT is read. Passing true
            // skips that check and leaves Rdc untouched.
            if (!bIgnoreForbidOnDebts && !Rdc.DEBT)
                return false;

            return DebtCount > 0;
        }
        /// <summary>
        /// Количество выданных на руки книг
        /// </summary>
        public int GetHandBooksCount(int idp=0)
        {
            string q = string.Format("SELECT COUNT(*) FROM BOOKSTATES WHERE RDR_ID={0} AND STATE=4", tt.ToSql(RDR_ID, true, true));

            // An idp of zero or below counts across all points; a positive one filters by IDP.
            if (idp > 0)
                q += " AND IDP=" + idp;

            return db.conn.GetInt(q);
        }
        public bool Insert()
        {
            var lCols = new List<string>();
            var lValues = new List<string>();
            Type myType = typeof(ReaderColumns);
            // Only public instance properties of ReaderColumns are taken, so the static delegate
            // and ReaderDef's extra members are excluded.
            PropertyInfo[] props = myType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var p in props)
            {
                object val = p.GetValue(this, null);
                // Null properties are left out of the column list and get the database's own
                // value. Empty strings are still inserted.
                if (val != null)
                {
                    lCols.Add(p.Name);
                    lValues.Add(tt.ToSql(val));
                }
            }

            string q = string.Format("INSERT INTO READERS({0}) VALUES({1})", tt.ToStr(lCols, ", "), tt.ToStr(lValues, ", "));
            int cnt = db.conn.Exec(q);
            return cnt > 0;
        }
        /// <summary>
        /// Принимает на вход юзера времени до обновления
        /// </summary>
        /// <param name="rdSrc"></param>
        public bool Update(ReaderDef rdSrc)
        {
            var lCols = new List<string>();
            Type myType = typeof(ReaderColumns);
            PropertyInfo[] props = myType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
            foreach (var p in props)
            {
                object val = p.GetValue(this, null);
                object src = p.GetValue(rdSrc, null);

                // Strings for which tt.IsOff holds count as null on both sides, so a change
                // between such a value and null is not written.
                if (val is string && tt.IsOff(val.ToString()))
                    val = null;

                if (src is string && tt.IsOff(src.ToString()))
                    src = null;

                // Only columns that differ are written, each with the value from this instance.
                if (!object.Equals(val, src))
                    lCols.Add(string.Format("{0}={1}", p.Name, tt.ToSql(val)));
            }

            // With no differences, returns true without touching the database.
            if (lCols.Count() == 0)
                return true;

            // The row is matched by rdSrc.RDR_ID, so a changed RDR_ID on this instance is written
            // into the row found by the old id.
            string q = string.Format("UPDATE READERS SET {0} WHERE RDR_ID={1}", tt.ToStr(lCols, ", "), tt.ToSql(rdSrc.RDR_ID, true, true));
            int cnt = db.conn.Exec(q);
            return cnt > 0;
        }
        /// <summary>
        ///  Получение значений полей данных читателя
        /// </summary>
        /// <param name="col">Название столбца. Преобразование работает только для типов int, string, double, DateTime</param>
        public int AsInt(string col)
        {
            // Only a property whose type is exactly int matches. Every ReaderColumns property is a
            // string, so for those, and for unknown names, this returns 0.
            PropertyInfo pro = base.GetType().GetProperty(col, typeof(int));
            if (pro == null)
                return 0;

            int res = (int)pro.GetValue(this, null);
            return res;
        }

        public string AsString(string col)
        {
            PropertyInfo pro = base.GetType().GetProperty(col, typeof(string));
            if (pro == null)
                return "";

            string res = (string)pro.GetValue(this, null);
            return res;
        }
        public double AsDouble(string col)
        {
            PropertyInfo pro = base.GetType().GetProperty(col, typeof(double));
            if (pro == null)
                return 0;

            double res = (double)pro.GetValue(this, null);
            return res;
        }
        public DateTime AsDateTime(string col)
        {
            // A missing or non-DateTime property gives DateTime.MinValue, which AsDate then
            // formats.
            PropertyInfo pro = base.GetType().GetProperty(col, typeof(DateTime));
            if (pro == null)
                return DateTime.MinValue;

            DateTime res = (DateTime)pro.GetValue(this, null);
            return res;
        }
        public string AsDate(string col)
        {
            return tt.ToStr(AsDateTime(col));
        }
        /// <summary>
        /// Получить значение любой колонки как строки с форматировнием
        /// </summary>
        public string AsText(string col)
        {
            // Any failure, including an unknown column name, is logged and yields an empty string
            // instead of an exception. The indexer relies on this.
            try
            {
                PropertyInfo pro = base.GetType().GetProperty(col);
                object val = pro.GetValue(this, null);
                if (val == null)
                    return "";

                if (val is DateTime)
                    return tt.ToStr((DateTime)val);
                else
                    return val.ToString();
            }
            catch (Exception e)
            {
                tt.Logout(e.Message, "ReadersDef.AsText");
            }
            return "";
        }


        /// <summary>
        /// Искользовать вместе с конструкцией: using EvvoRix;
        /// </summary>
        /// <param name="param"></param>
        public string this[string param] { get { return this.AsText(param); } }
    }
}
