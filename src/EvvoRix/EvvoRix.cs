/*
 * Finds documents by an index term. GetTableNameBySubtag looks up the METAIDX row whose TAGS
 * equals the subtag and passes its NAME through tt.Div1. The two GetDocId methods then join that
 * table with the table of the same name plus an X suffix on IDX_ID, keeping rows whose TERM equals
 * the value.
 */
using System;
using System.Collections.Generic;

namespace EvvoRix {
  public static class EvvoRix {
    /// <summary>
    /// Найти док-ты по подполю
    /// </summary>
    public static List<int> GetDocIdsBySubtag(string subtag, string value) {
      List<int> res = new List<int>();
      string tbl = GetTableNameBySubtag(subtag);
      // If no index table resolves for the subtag, an empty list is returned and no query is run.
      if (tt.IsEmpty(tbl)) return res;
      res = db.conn.GetIntList(String.Format("SELECT x.DOC_ID FROM " +
        "{0} a, {0}X x WHERE a.IDX_ID=x.IDX_ID AND a.TERM={1} ORDER BY x.DOC_ID", tbl, tt.ToSql(value)));
      return res;
    }

    public static int GetDocIdBySubtag(string subtag, string value) {
      string tbl = GetTableNameBySubtag(subtag);
      // Returns 0 when no table resolves; otherwise it runs the same ordered query as the list
      // variant through GetInt.
      if (tt.IsEmpty(tbl)) return 0;
      int res = db.conn.GetInt(String.Format("SELECT x.DOC_ID FROM " +
        "{0} a, {0}X x WHERE a.IDX_ID=x.IDX_ID AND a.TERM={1} ORDER BY x.DOC_ID", tbl, tt.ToSql(value)));
      return res;
    }

    public static string GetTableNameBySubtag(string subtag) {
      string s1 = db.conn.GetString("SELECT NAME FROM METAIDX WHERE TAGS=" + tt.ToSql(subtag));
      return tt.Div1(s1, ".");
    }
  }
}
