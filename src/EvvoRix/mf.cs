
/*
 * Picks MARC field codes by the connection's format. URT returns its second argument when RUSMARC
 * is set and its first otherwise, and each Idx property prefixes the chosen tag with IDX.
 */
namespace EvvoRix {

  public static class mf {
    public static bool RUSMARC {
      get { return db.conn.RUSMARC; }
    }

    public static bool MARC21 {
      get { return db.conn.MARC21; }
    }

    public static string URT(string us, string rus) {
      // Only RUSMARC decides here. With it set, TagTitle is 200a and IdxTitle is IDX200a; without
      // it they are 245a and IDX245a.
      return RUSMARC ? rus : us;
    }

    public static string TagTitle {
      get { return URT("245a", "200a"); }
    }
    public static string TagAuth {
      get { return URT("100a", "700a"); }
    }
    public static string TagKeyWords {
      get { return URT("653a", "610a"); }
    }
    public static string TagPubYear {
      get { return URT("260c", "210d"); }
    }
    public static string IdxTitle {
      get { return "IDX" + TagTitle; }
    }
    public static string IdxAuth {
      get { return "IDX" + TagAuth; }
    }
    public static string IdxKeyWords {
      get { return "IDX" + TagKeyWords; }
    }
    public static string IdxPubYear {
      get { return "IDX" + TagPubYear; }
    }
  }
}
