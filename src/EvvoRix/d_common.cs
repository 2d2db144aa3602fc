/*
 * Builds SQL fragments from typed name–value items and lists of search conditions. QItem holds one
 * named value together with a type name and converts it between strings, numbers, OLE Automation
 * dates, SQL literals and printable text. A key prefix such as "i_", "d_" or "p_" can force a
 * type. QCond is either one comparison, rendered through the sqlOp templates, or a bracket or
 * logical connector, rendered through sqlBind. QQuery chains these in order, inserting AND between
 * adjacent conditions, and can be split at its top-level connector into a QBiQuery pair.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Globalization;

namespace EvvoRix
{
  /// <summary>
  /// A named value whose Type string holds a runtime type name such as "String", "Double" or
  /// "Int32", or one of the labels "Date", "Money" or "RusMoney" that mark a double with a special
  /// format.
  /// </summary>
  public class QItem
  {
    public string Key {get;set;}
    public object Val {get;set;}
    public string Type {get;set;}

    public QItem(){}

    public QItem(string key, object val, string type)
    {
      Key = key;
      Val = val;
      // When type is null the name comes from val's runtime type, so val must then be non-null or
      // GetType throws.
      Type = type == null? val.GetType().Name : type;
    }

    public QItem Clone()
    {
      return new QItem(Key,Val,Type);
    }

    public bool IsEmpty()
    {
      return Key==null;
    }

    public bool IsNull()
    {
      if(IsEmpty()) return true;
      // DBNull is matched by type name, so database nulls count as null just like a C# null.
      if (Val == null || Val.GetType().Name == "DBNull") return true;
      return false;
    }
    public override string ToString()
    {
      if (Val == null || Val.GetType().Name == "DBNull") return "";
      string tp = SmartType();
      if (tp == "Double") return tt.ToStr((double)Val, false, true);
      if (tp == "Date") return tt.ToStrDate((double)Val);
      if (tp == "Money") return tt.ToStr((double)Val,true,true);
      if (tp == "RusMoney") return tt.ToRusPrice((double)Val);
      return Val.ToString();
    }

    // Старт Val - вычислен из базы
    public string SmartType()
    {
      // Only doubles are refined by key name, for example a Double under "OrderDate" gives "Date"
      // and one under "UnitPrice" gives "Money"; the "date" test runs first.
      if (Type != "Double") return Type;
      if (Key.ToLower().IndexOf("date") >= 0) return "Date";
      if (Key.ToLower().IndexOf("price") >= 0 || Key.ToLower().IndexOf("cost") >= 0 || Key.ToLower().IndexOf("money") >= 0) return "Money";
      return Type;
    }

    // может прятать Double в Date и Money
    public bool ConvertToDouble(string stype = "Double")
    {
      if(IsEmpty()) return false;
      double d = 0d;
      // Only string values are parsed; a value of any other type becomes 0 while Type is still set
      // to stype.
      if(Type == "String") d = tt.ToDouble((string)Val);
      Val = d;
      Type = stype;
      return true;
    }

    public bool ConvertToInt()
    {
      if(IsEmpty()) return false;
      int i = 0;
      if(Type == "String") i = tt.ToInt((string)Val);
      Val = i;
      Type = "Int32";
      return true;
    }

    public bool ConvertToDate()
    {
      if(IsEmpty()) return false;
      // Non-string values start from DateTime.MinValue's OLE date, but values already typed Double
      // or Date keep their number.
      double d = DateTime.MinValue.ToOADate();
      if(Type == "String") {
        DateTime dd = tt.ParseDate((string)Val);
        d = dd.ToOADate();
      }
      if(Type != "Double" && Type != "Date") Val = d; // Если Double|Date, то оставляем
      Type = "Date";
      return true;
    }
    public string ToSql()
    {
      if(Type == "DBNull") return "null";
      // A Date whose OLE value maps to an empty date is written as SQL null rather than as a date
      // literal.
      if(Type == "Date" && tt.IsEmpty(DateTime.FromOADate((double)Val))) return "null";
      return tt.ToSql(Val);
    }
    public bool IsTypedKey()
    {
      // A typed key is a lowercase letter plus '_' plus at least one more character: "i_count"
      // qualifies, and ToKey gives "count"; "i_" is too short.
      return Key.Length > 2 && char.IsLower(Key[0]) && Key[1] == '_';
    }
    public string ToKey()
    {
      return IsTypedKey()? Key.Substring(2) : Key;
    }
    // преобразует Val и стирает префикс типа
    public void Norm(bool bSmart = false)
    {
      if(IsTypedKey()) {
        char ch = Key[0];
        // The prefix is removed for every letter, but only 'i', 'd' and 'p' change Val and Type;
        // other letters leave them as they are.
        Key = Key.Substring(2);
        switch(ch) {
          case 'i':
            Type = "Int32";
            Val = tt.ToInt(Val.ToString(), 0);
            break;
          case 'd':
            Type = "Double";
            Val = tt.ParseDate(Val.ToString()).ToOADate();
            break;
          case 'p':
            Type = "Double";
            Val = tt.ToDouble(Val.ToString());
            break;
        }
        // A prefixed key is never also converted by name, even when bSmart is set.
        return;
      }
      // Name-based conversion applies only to strings: "DATE" gives an OLE date double, "PRICE" or
      // "COST" gives a double, and "INT" followed by a digit, for example "INT1", gives an Int32.
      if(bSmart && Type == "String") { // конверсия по имени !
        string key = Key.ToUpper();
        if(key.IndexOf("DATE") >= 0) { Type = "Double"; Val = tt.ParseDate(Val.ToString()).ToOADate(); }
        else if(key.IndexOf("PRICE") >= 0 || key.IndexOf("COST") >= 0) { Type = "Double"; Val = tt.ToDouble((string)Val); }
        else if(tt.Starts(key,"INT") && key.Length > 3 && char.IsDigit(key[3])) { Type = "Int32"; Val = tt.ToInt(Val.ToString()); }
      }
    }
    public string ToVal()
    {
      // Keys without a prefix fall back to ToSql; prefixed keys are formatted from the text of Val
      // by the prefix letter.
      if(!IsTypedKey()) return ToSql();
      if(Type == "DBNull") return "null";
      char ch = Key[0];
      switch(ch) {
        case 'i': return tt.ToInt(Val.ToString()).ToString();
        case 'd': return tt.ToSqlDate(Val.ToString(), true);
        case 'p': return tt.ToSqlDouble(Val.ToString());
        default: return ToSql();
      }
    }

    public void SetType(string stype)
    {
      // Only string items are converted; items of any other type keep their Val and Type. "Money"
      // and "RusMoney" call ConvertToDouble with its default, so Type becomes "Double".
      if(Type == "String") {
        if(stype == "Date") ConvertToDate();
        else if(stype == "Double" || stype == "Money" || stype == "RusMoney") ConvertToDouble();
        else if(tt.Starts(stype, "int")) ConvertToInt();
      }
    }

    public string AsText() // Форматирование Val для печати
    {
          if(Val == null) return "";
      if(Val is double) {
        if(IsTypedKey()) {
          switch(Key[0]) {
            case 'd':
              DateTime d = DateTime.FromOADate((double)Val);
              // A zero or minimum date prints as an empty string instead of 1899-12-30 or year 1.
              if(d == DateTime.MinValue || d.ToOADate() == 0) return "";
              return tt.ToStr(d);
            case 't':
              d = DateTime.FromOADate((double)Val);
              if(d == DateTime.MinValue || d.ToOADate() == 0) return "";
              return d.ToString();
            // Prices use two decimals with a '.' separator whatever the current culture, for
            // example 3.5 gives "3.50".
            case 'p': return ((double)Val).ToString("F2", CultureInfo.CreateSpecificCulture("en-US"));
          }
        } else {
          // Without a prefix the format is chosen by upper-cased key: DATE or TIME gives a date,
          // and PRICE or COST gives the two-decimal format.
          string ckey = Key.ToUpper();
          if(ckey.IndexOf("DATE") >= 0) {
            DateTime dt = DateTime.FromOADate((double)Val);
            if(dt == DateTime.MinValue || dt.ToOADate() == 0) return "";
            return tt.ToStr(dt);
          } else if(ckey.IndexOf("TIME") >= 0) {
            DateTime dt = DateTime.FromOADate((double)Val);
            if(dt == DateTime.MinValue || dt.ToOADate() == 0) return "";
            return tt.ToStr(dt);
          } else if(ckey.IndexOf("PRICE") >= 0 || ckey.IndexOf("COST") >= 0) {
            return ((double)Val).ToString("F2", CultureInfo.CreateSpecificCulture("en-US"));
          }
        }
      }
      // Values that are not doubles, and doubles that match no rule, use plain ToString.
      return Val.ToString();
    }
  } // QItem

  // Запрос (QQuery/QCond) можно построить двумя способами - через аргументы или используя конструктор q|name|val
  public class QCond
  {
    public string Name {get;set;}
    public qop Oper {get;set;}
    public object Val {get;set;}
    public qbind bind {get;set;} // 'b'-begin,'e'-end,'a'-and and etc
    public string Table {get;set;} // Таблица для условия

    public static qop GetOper(string op)
    {
      // A name is matched by its position among the enum names, and that position is cast back to
      // qop, so this relies on the values running 0, 1, 2 in declaration order.
      int n = Array.IndexOf(Enum.GetNames(typeof(qop)), op);
      if(n < 0) throw new Exception("QCond.GetOper Несуществующий код операции");
      return (qop)n;
    }

    public static qbind GetBind(string bd)
    {
      int n = Array.IndexOf(Enum.GetNames(typeof(qbind)), bd);
      if(n < 0) throw new Exception("QCond.GetBind: Несуществующая операции связывания условий поиска");
      return (qbind)n;
    }

    /// <summary>
    /// Indexed by (int)Oper, so the entries must line up with the qop values. "&amp;val" takes
    /// sqlVal and "&amp;strval" takes strVal inside an N'...' LIKE pattern; the two IS NULL forms
    /// take no value.
    /// </summary>
    public static string[] sqlOp = {"= &val", "> &val", ">= &val", "< &val", "<= &val", "<> &val",
      "LIKE N'&strval%'", "LIKE N'%&strval'", "LIKE N'%&strval%'",
      "IS NOT NULL", "IS NULL", 
      "NOT LIKE N'&strval%'", "NOT LIKE N'%&strval'", "NOT LIKE N'%&strval%'"
    };
    /// <summary>
    /// Indexed by (int)bind; the empty first entry is the slot of qbind.none, which marks a plain
    /// condition.
    /// </summary>
    public static string[] sqlBind  = { "", "(", ")", "AND", "OR", "AND NOT"}; 

    public string strVal {
      get {
        if(Val == null) return "";
        else if(Val is DateTime) return tt.ToStr(((DateTime)Val).ToOADate(),false,true);
        else if(Val is int) return tt.ToSql((int)Val);
        else if(Val is double) return tt.ToStr((double)Val,false,true);
        else return tt.ToSql(Val.ToString(),false,true);
      }
    }

    public bool bBind {
      // True for connectors, which relies on and and the values after it in qbind being the
      // logical links rather than brackets.
      get { return bind >= qbind.and; }
    }

    public bool bCond {
      get { return bind == qbind.none; }
    }

    public string sqlVal {
      get { return Val is string? tt.ToSql((string)Val, true, true) : strVal; }
    }

    public QCond(string name, object val, qop op = qop.eq) : this (name, op, val)
    {
    }

    public bool IsEmpty()
    {
      return string.IsNullOrEmpty(Name) && bind == qbind.none;
    }

    public QCond(string name, qop op, object val = null)
    {
      Name = name;
      Oper = op;
      Val = val;
      Table = "";
      // Operators whose template has no '&' take no value, so any value passed with them is
      // dropped.
      if(sqlOp[(int)op].IndexOf('&') < 0) Val = null;
    }

    public QCond(string name, string op, object val)
    {
      Name = name;
      Oper = GetOper(op);
      Val = val;
      Table = "";
      if(sqlOp[(int)Oper].IndexOf('&') < 0) Val = null;
    }

    public QCond(qbind qb)
    {
      bind = qb;
      Table = "";
      Name = "";
    }

    public QCond SetTable(string table)
    {
      Table = table;
      return this;
    }

    public QCond ConvToDict()
    {
      // Names starting with "IDX" are moved into Table and the column becomes TERM, so the
      // condition reads IDX....TERM.
      if(tt.Starts(Name, "IDX")) {
        Table = Name;
        Name = "TERM";
      }
      return this;
    }

    public string SqlCond(string pref = "")
    {
      // A condition that needs a value but has none renders as an empty string and so drops out of
      // the SQL.
      if(Val == null && bind == qbind.none && sqlOp[(int)Oper].IndexOf('&') >= 0) return "";
      // A non-empty Table replaces any pref the caller passed: Table "T", Name "AGE" and "= &val"
      // give "T.AGE = " followed by sqlVal.
      if(!string.IsNullOrEmpty(Table)) pref = Table + ".";
      if(bCond) return string.Format("{0}{1} {2}", pref, Name, sqlOp[(int)Oper].Replace("&val", sqlVal).Replace("&strval", strVal));
      // Brackets and connectors are padded with spaces, for example " AND ", so that pieces can be
      // joined directly.
      return string.Format(" {0} ", sqlBind[(int)bind]);
    }

    /// <summary>
    /// A new object on every read; it counts as empty, so Append(QCond) ignores it.
    /// </summary>
    static public QCond Empty { get {return new QCond(qbind.none);} }

  } // class QCond

  public class QQuery: List<QCond>
  {
    // Для запроса, строящегося из сложного выражения языка запросов
    public string Table {get;set;} // Таблица для всех условий запроса
    public List<KeyValuePair<string,qdir>> OrderBy {get;set;} // Список полей сортировки

    public QQuery()
    {
      Table = ""; 
      OrderBy = new List<KeyValuePair<string, qdir>>();
    }

    public QQuery(List<QCond> qc)
    {
      // This constructor leaves Table and OrderBy unset, so both stay null.
      AddRange(qc);
    }

    public static QQuery Set(string name, qop oper, object val)
    {
      return new QQuery().Append(name, oper, val);
    }

    public static QQuery Set(string name, object val, qop oper = qop.eq)
    {
      return new QQuery().Append(name, oper, val);
    }

    public QQuery Append(string name, qop oper, object val)
    {
      return Append(new QCond(name, oper, val));
    }

    public QQuery Append(string name, object val, qop oper = qop.eq)
    {
      return Append(name,oper,val);
    }

    public QQuery Append(qbind qb)
    {
      Add(new QCond(qb));
      return this;
    }

    public QQuery Append(QCond qc)
    {
      if(qc.IsEmpty()) return this;
      // Puts AND after a condition or ")" so that two conditions appended in a row become "A AND
      // B"; empty conditions are skipped before this point.
      if(Count > 0) if(this[Count-1].bCond || this[Count-1].bind == qbind.be) Append(qbind.and);
      Add(qc);
      return this;
    }

    public QQuery AppendOrderBy(string name, qdir dir = qdir.asc)
    {
      OrderBy.Add(new KeyValuePair<string, qdir>(name, dir));
      return this;
    }

    public QBiQuery Split()
    {
      // Splits only at the top level: [c1, and, c2, or, c3] gives qq1=[c1], bind and, qq2=[c2, or,
      // c3]. [(, c1, or, c2, ), and, c3] gives qq1=[c1, or, c2], and qq2=[c3].
      if(Count < 3) return null; 
      var biq = new QBiQuery();
      if(this[0].bCond) {
        if(!this[1].bBind) return null;
        biq.qq1.Add(this[0]);
        biq.bind = this[1].bind;
        biq.qq2.AddRange(GetRange(2,Count-2));
        return biq;
      } else if(this[0].bind == qbind.bb) {
        int depth = 1;
        for(var i=1; i<Count; i++) {
          if(this[i].bind == qbind.bb) { depth++; continue; }
          if(this[i].bind == qbind.be) { 
            depth--;
            if(depth != 0) continue;
            if(i < 2) return null;  // нет даже места для одного условия
            // When the closing bracket ends the list the whole query was wrapped, so the brackets
            // are removed and the inner part is split again.
            if(i + 1 == Count) return new QQuery(GetRange(1,Count - 2)).Split();
            if(i + 2 >= Count) return null; // После ) нет ни слова
            if(!this[i+1].bBind) return null; // необходимо связывание скобок и условий
            biq.qq1.AddRange(GetRange(1,i-1));
            biq.bind = this[i+1].bind;
            biq.qq2.AddRange(GetRange(i+2,Count-i-2));
            return biq;
          }
        }
      }
      // Reached for unbalanced brackets, or when the first item is neither a condition nor an
      // opening bracket.
      return null;
    }

    public string SqlCond(string pref = "")
    {
      if(Count == 0) return "";
      string tpref = string.IsNullOrEmpty(Table)? "" : Table + ".";
      var buf = new StringBuilder();
      // Each item gets the query-level table prefix; a condition with its own Table still
      // overrides it.
      ForEach((qc)=>{buf.Append(qc.SqlCond(tpref));});
      if(tt.IsOn(pref)) pref += " ";
      return pref + buf.ToString(); // Если и запрос и окружение распространяют pref, то пробел будет лишним
    }

    // Получить неупакованный порядок сортировки
    public string sqlOrderBy()
    {
      if(OrderBy.Count == 0) return "";
      var so = new StringBuilder();
      foreach(var ss in OrderBy) {
        if(so.Length > 0) so.Append(", ");
        // Directions are written as qdir names, so two ascending fields give "ORDER BY NAME asc,
        // ID asc".
        so.AppendFormat("{0} {1}", ss.Key, ss.Value);
      }
      return  "ORDER BY " + so.ToString();
    }

    // Оборачивает скобками все выражение - аналог С-шной конструкции if(TRUE) {&all;}
    public QQuery ToBracket()
    {
      // Lists of two items or fewer are returned unchanged. The brackets are added directly,
      // without an automatic AND.
      if(Count <= 2) return this;
      Insert(0, new QCond(qbind.bb));
      Append(qbind.be);
      return this;
    }
  } // class QQuery

  /// <summary>
  /// The two sides of one top-level split from QQuery.Split, joined by the connector in bind.
  /// </summary>
  public class QBiQuery
  {
    public QQuery qq1 {get;set;}
    public qbind bind {get;set;} // and or
    public QQuery qq2 {get;set;}
    public QBiQuery()
    {
      qq1 = new QQuery();
      qq2 = new QQuery();
    }

  } // class BiQuery

}
