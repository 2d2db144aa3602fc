using System;
using System.Collections.Generic;


namespace EvvoRix {
  public class MarcStat {
    private const int NULL_INT = -3;

    public delegate string GetUserFunc();

    public static GetUserFunc GetUser { get; set; } // если пустая функция, то считается, что пользователь = "Web"
    /// <summary>
    /// The implicit values are InvDel 2, ReaderDel 3, UserDel 4, DocUpdate 7, DocDelete 8,
    /// DocDeleteAll 9 and LoadMacroObject 15. The values 5, 11 and 13 are unused.
    /// </summary>
    public enum StatCode {
      OpCodeNull = 0, InvOff = 1, InvDel, ReaderDel, UserDel,
      DocCreate = 6, DocUpdate, DocDelete, DocDeleteAll,
      ReaderReg = 10, ProlongBook = 12, 
      SetBookState = 14, LoadMacroObject,
      ReaderCreateUpdate = 16,
      AddBookPointToReader = 902
    };

    // USERNAME (вычисляется динамически)
    //--- OpCode ---
    public int OpCode;
    //--- основная логика ---
    public string str1; // DOCUMENT: ключ, ReaderID
    public string str2; // DOCUMENT: BASE
    public string str3; // DOCUMENT: хэш MARC-записи, STR3 = DOCUMENT.STATE2, т.е. состояния (док-т, привязка книги, доп.поле), Reader: RFID
    public int? int1; // DOCUMENT: ID, INVENTORY: ID, READER: ID
    public int? int2; // INVENTORY: ID
    public int? int3; // INVENTORY: ID
    public int? int4; // INVENTORY: STATE
    public int? int5; // BOOKPOINT: ID
    public int? int6; // BOOKSTATE: ID
    public DateTime date1; // BOOKSTATE: срок возврата
    public DateTime date2;
    public string Item;
    private List<string> aVals;

    public MarcStat() {
      aVals = new List<string>();
      Clear();
    }

    public void Clear() {
      // Fields left null are written as SQL null by Add.
      int6 = int5 = int4 = int3 = int2 = int1 = null;
      OpCode = 0;
      str1 = "";
      str2 = "";
      str3 = "";
      Item = "";
      date1 = tt.Empty(date1);
      date2 = tt.Empty(date2);
    }

    // ==== перевести объект в SQL-формат
    private void Add(object obj) {
      if (obj == null) { // пустое значение
        aVals.Add("null");
        return;
      }
      Type tp = obj.GetType();
      // Matching is by the short type name only.
      switch (tp.Name) {
        case "DateTime": {
            DateTime d = (DateTime)obj;
            if (tt.IsEmpty(d)) {
              aVals.Add("null");
              break;
            }
            aVals.Add(tt.ToStr(d.ToOADate(), false, true));
            break;
          };
        case "String": {
            string s = obj.ToString();
            if (string.IsNullOrEmpty(s)) {
              aVals.Add("null");
            } else
              aVals.Add(tt.ToSql(s));
            break;
          };
        default:
          aVals.Add(obj.ToString());
          break;
      }
    }


    // statcode: N - что делалось, STR1 -- над чем, STR2,STR3,INT1-INT3 - УТОЧНЯЮЩАЯ значения
    public void Logout() {
      // The list is cleared first so that values from an earlier call never reach this insert.
      aVals.Clear();
      string u = GetUser == null ? "Web" : GetUser();
      // OpCodeNull writes no row.
      if (OpCode == 0)
        return;
      // The order must match the column list of the INSERT below.
      object[] args1 = new object[] {
				u, OpCode, System.DateTime.Now, str1, str2, str3, int1, int2, int3, int4, int5, int6, date1, date2, Item
			};
      foreach (object ob in args1)
        Add(ob);
      // l:N STR1 STR2 STR3 INT1 INT2 INT3 INT4 INT5 INT6 DATE1 DATE2 ITEM
      string s = String.Format("INSERT INTO MARCSTAT(USERNAME,OPCODE,DATESTAT,STR1,STR2,STR3,INT1,INT2,INT3,INT4,INT5,INT6,DATE1,DATE2,ITEM) "
        + "VALUES({0})", tt.ToStr(aVals, ", "));
    
      db.conn.Exec(s);
    }

    /// <summary>
    /// logout после обработки движений в опломбированном шкафу
    /// </summary>
    public void BSLogout(BSDef bs) {
      // Only positive IDs and states, and non-empty dates, are copied. Neither this method nor
      // Logout clears fields, so others keep their earlier values unless Clear was called.
      OpCode = (int)StatCode.SetBookState;
      str1 = bs.RDR_ID;
      if (bs.DOC_ID > 0)
        int1 = bs.DOC_ID;
      if (bs.IDP > 0)
        int2 = bs.IDP;
      if (bs.INV_ID > 0)
        int3 = bs.INV_ID;
      if ((int)bs.STATE > 0)
        int4 = (int)bs.STATE;
      if (bs.IDS > 0)
        int5 = bs.IDS;
      if (bs.IDBS > 0)
        int6 = bs.IDBS;
      if (!tt.IsEmpty(bs.RETDATE))
        date1 = tt.Clone(bs.RETDATE);
      Logout();
    }
  }
}
