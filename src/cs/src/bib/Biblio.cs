/*
 * Builds text bibliographic descriptions from a MarcRecord in either MARC21 or RUSMARC. Tag codes
 * are switched through mf.URT, whose first argument serves MARC21 and second RUSMARC, as the
 * ".marc21"/".rusmarc" pair in OblPrim shows. The constructor runs Init and DefDocType; GetBiblio
 * re-runs Init with the caller's markup and dispatches on docType to a single-level, volume,
 * multi-volume, periodical-part or field-423 builder. Those builders concatenate areas (title and
 * responsibility, edition, publication, physical description, series, notes, standard numbers)
 * with the separator constants and finish with AdjustBiblioText. Fields such as full, bold, the
 * markup tags, firstAuth and aAuth are shared mutable state, so author lists must be filled by
 * DefAuths or CountAuthors before the title-area code reads them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace EvvoRix
{
 /// <summary>
 /// Holds one record plus its formatting options; linked records (461, 463, 423, 470) are described
 /// by creating further Biblio instances, often with bold switched off so only the outer
 /// description is emphasised.
 /// </summary>
 public class Biblio
 {
  /// <summary>
  /// Separator placed between areas of the description; AdjustBiblioText later collapses doubled
  /// periods that this separator can create next to text already ending in a period.
  /// </summary>
  public const string msep  = ". - ";
  /// <summary>
  /// Indent prefixed to the title area in GetMono and GetArticle and to every compressed
  /// description built by GetCompressedBiblio.
  /// </summary>
  public const string sp3   = "   ";
  /// <summary>
  /// Separator between repeated values inside one area, e.g. several places of publication or
  /// qualifier subfields of a corporate name.
  /// </summary>
  public const string s_semc = " ; ";
  /// <summary>
  /// Separator placed before subordinate elements such as other title information, publisher names
  /// and the price.
  /// </summary>
  public const string s_colon = " : ";

  /// <summary>
  /// full selects the complete description and is also overwritten by GetMono and GetArticle; bold
  /// decides whether bh/bt wrap the heading or title and is changed by GetSingleLevelBiblio and by
  /// callers of nested instances.
  /// </summary>
  bool full, bold = true;
  /// <summary>
  /// When true, GetFirstAuthor appends a corporate body's qualifiers in parentheses; Init sets it
  /// back to true on every call.
  /// </summary>
  bool identPriznak = true;
  /// <summary>
  /// Emphasis start/end tags and the line break placed between the levels of a multi-level
  /// description; Init empties bh and bt when bold is false, so any wrapping with them leaves text
  /// unchanged.
  /// </summary>
  string bh = "<b>", bt = "</b>", br = "<br />";
  /// <summary>
  /// firstAuth is the heading text chosen by DefAuths or CountAuthors; docType is the record type
  /// code from DefDocType and stays "0" until that runs.
  /// </summary>
  string firstAuth = "", docType = "0";
  /// <summary>
  /// Backing list for aAuth; null until the first author computation.
  /// </summary>
  List<string> aauth;
  /// <summary>
  /// Reading aAuth while it is still null runs DefAuths. DefAuths assigns a new list through this
  /// setter before it adds anything, so the getter does not call back into it.
  /// </summary>
  public List<string> aAuth { get { if (aauth == null) DefAuths(); return aauth; } set { aauth = value; } }
  /// <summary>
  /// The record being described; nearly every method reads it, so it must be set before any
  /// formatting call (the constructor does this).
  /// </summary>
  public MarcRecord Rec { get; set; }
  // ShowFullAuthName
  bool ShowFullAuthName = false;
  // PutCommaAfterFamily
  bool PutCommaAfterFamily = false;
  /// <summary>
  /// When false, CountAuthors keeps a corporate body only as the heading and empties aAuth after
  /// the first corporate field; Init resets it to false.
  /// </summary>
  bool RespCollAuth = false;
  /// <summary>
  /// Read only in CountAuthors, where it lets the corporate heading be stored in firstAuth even
  /// when full is false.
  /// </summary>
  bool TitleCollAuth = false;
  bool Ident100bcdu = false;

  // для дистанционного доступа к функции _T
  public static string _T(string str)
  { return str;
  }

  // для дистанционного доступа к функции _T
  public static char _T(char c)
  { return c;
  }


  #region Инициализация

  /// <summary>
  /// Resets the formatting state for a run. The ShowFullAuthName and PutCommaAfterFamily settings
  /// are re-read through tt.GetProp on every call, so a changed setting takes effect at the next
  /// GetBiblio.
  /// </summary>
  public void Init(bool full = true, bool bold = true, 
                   string bh = "<b>", string bt="</b>", string br="<br />")
  {
   this.full = full;
   this.bold = bold;
   this.bh = bh;
   this.bt = bt;
   this.br = br;
   // With emphasis off the tags become empty strings, so code below may still call tt.CT with
   // bh/bt and get plain text.
   if (!bold) {
    this.bh = "";
    this.bt = "";
   }
   this.ShowFullAuthName = tt.ToBool( tt.GetProp("BiblioParams.ShowFullAuthName","yes", -1), false);
   this.PutCommaAfterFamily = tt.ToBool(tt.GetProp("BiblioParams.PutCommaAfterFamily", "no",-1), false);
   this.identPriznak = true;
   this.RespCollAuth = false;
  }

  // Инициализация
  // rec - объект записи MarcRecord
  public Biblio(MarcRecord rec)
  {
   // Init only sets fields and does not touch Rec, so it can run before the record is assigned.
   this.Init(true, true, "<b>", "</b>", "<br />");
   this.Rec = rec;
   // Must come after Rec is set, because it reads 901$t and the bibliographic level from the
   // record.
   DefDocType();
  }
  #endregion Инициализация

  #region Библиографическая запись
  //==============================================
  // БИБЛИОГРАФИЧЕСКАЯ ЗАПИСЬ (title area + series area)
  // full - полное библиографическое описание, 
  // bold - подсвечивать первый автор и заголовок, 
  // bh,bt - тэги начала и окончания выделения, 
  // br - разделитель строк
  //==============================================
  public string GetBiblio(bool full = true, bool bold = true, 
			  string bh = "<b>", string bt = "</b>", string br = "<br>")
  {
   // Init replaces this instance's options, so the caller's arguments govern everything below. The
   // 423 test is checked first: a RUSMARC record whose 901$t is "m" and that has a 423 field never
   // reaches the other branches. Example: docType "n" goes to GetMultilevelBiblioForVol, "0", "a"
   // or "b" end in GetSingleLevelBiblio.
   Init(full, bold, bh, bt, br);
   // Библиография в RUSMARC формате для
   // 423 поля
   if ( mf.RUSMARC && docType == "m" && !Rec.GetTag("423").IsEmpty() )
    return GetBiblio423(true);
   else
   // Многоуровневая библиографическая запись
   // для тома многотомного издания
   if (docType == "n")
    return GetMultilevelBiblioForVol();
   else
   // Многоуровневая библиографическая запись
   // для многотомного издания
   if (docType == "v")
    return GetMultilevelBiblioForMultiVol();
   else
   // Многоуровневая библиографическая запись
   // для части периодического (сериального) издания
   if (docType == "s")
    return GetMultiLevelBiblioForPeriodicals();
   else
   // Однотомное издание
    return GetSingleLevelBiblio();
  }


  //---------------------------------------------
  // Библиографическая запись без государственного
  // библиографического учета
  //---------------------------------------------
  public string GetBiblioLight()
  { return GetBiblio(full:true, bold:false, bh:"", bt:"", br:"");
  }

  /// <summary>
  /// Выборка названия организации (олитечатки, конференции)
  /// </summary>
  /// <param name="mt">Поле 70X</param>
  /// <param name="bFullName">Выводить полное название (если есть соответствующие подполя)</param>
  public string SelectAuthor( MarcTag mt, bool bFullName =false )
  {
   // Personal-name tags go to GetAuthor. Membership is a substring search of the tag code in the
   // space-separated list returned by mf.URT, so a code such as "700" matches its entry exactly.
   if ( mf.URT("100 700 600", "700 701 702 600").IndexOf(mt.Code) >= 0 )
    return GetAuthor( mt, bFullName );
   else
   if ( mf.URT("110 710 111 711", "710 711 712").IndexOf(mt.Code) >= 0 )
   { string s = mt.GetSubTag("a"), ss = s;
     // Only a corporate name whose $a passes tt.IsOn produces output; otherwise execution falls to
     // the empty result at the end.
     if ( tt.IsOn(s) )
     { bool b = s.IndexOfAny("«»\"".ToCharArray()) < 0;
       // Subdivision $b follows the name with ". ", or with ", " when $a contains a guillemet or a
       // double quote. Example: a="Institute", b="Dept" gives "Institute. Dept".
       s = mt.GetSubTag("b");
       if ( tt.IsOn(s) ) ss += b ? ". " + s : ", " + s;
       // Qualifier subfields (MARC21 n, d, c; RUSMARC c, d, f, e) are joined with " ; " and added
       // in parentheses, e.g. "Conference (5 ; City)".
       string let = mf.URT("ndc", "cdfe");
       List<string> ass = mt.GetSubTags(let);
       if (ass.Count > 0) ss += " (" + tt.ToStr(ass, Biblio.s_semc) + ")";
       return ss;
     }
   }
   // Reached for any tag outside both lists and for corporate fields without a usable $a.
   return "";
  }

  /// <summary>
  /// A tags value rejected by tt.IsOff falls back to the personal and corporate author tags of the
  /// current format; each field goes through SelectAuthor, empty results are dropped and record
  /// order is kept.
  /// </summary>
  public List<string> SelectAllAuthors( string tags ="", bool bFullName = false )
  { List<string> ls = new List<string>( );
    if ( tt.IsOff(tags) ) tags = mf.URT("100 700 110 111 710 711", "700 701 702 710 711 712");

    List<MarcTag> lst = Rec.GetTags( tags );
    foreach( MarcTag mt in lst )
    { string s = SelectAuthor( mt, bFullName );
      if ( tt.IsOn(s) ) ls.Add( s );
    }
    return ls;
  }

  // выборка всех авторов
  public void DefAuths( )
  {
   // сначала выбираем всех авторов n00 полей
   aAuth = new List<string>();
   // firstAuth is taken before the list is built; the MARC21 field 130 fallback at the end only
   // fills it when it is still empty.
   firstAuth = GetFirstAuthor( ShowFullAuthName );
   string s = mf.URT("100 700","700 701");
   List<MarcTag> lst = Rec.GetTags(s);
   // MARC21 skips personal fields carrying a relator term in $e; RUSMARC takes every 700/701.
   foreach(MarcTag mt in lst)
   { if ( !mf.MARC21 || string.IsNullOrEmpty(mt.GetSubTag("e")) )
     { s = GetAuthor(mt, ShowFullAuthName);
       if (!string.IsNullOrEmpty(s)) aAuth.Add(s);
     }
   }
   // Corporate names are collected only when no personal author was found.
   if (aAuth.Count > 0) return;
   // затем выбираем n10,111 и n11,111
   if (mf.RUSMARC) lst = Rec.GetTags("710 711");
   else { lst = Rec.GetTags("110 710"); if ( lst.Count == 0 ) lst = Rec.GetTags("111 711"); }
   // In MARC21 110/710 are used, and 111/711 only when neither exists. Each name is formatted as
   // in SelectAuthor: "$a. $b" or "$a, $b" when $a contains quotes, then qualifiers in
   // parentheses.
   foreach(MarcTag mt in lst)
   { s = mt.GetSubTag('a');
     string ss = s;
     if (!string.IsNullOrEmpty(s))
     { bool b = s.IndexOfAny("«»\"".ToCharArray() ) < 0;
       s = mt.GetSubTag('b');
       if (!string.IsNullOrEmpty(s)) ss += b ? ". " + s : ", " + s;
       string let = mf.URT("ndc", "cdfe");
       List<string> ass = mt.GetSubTags(let);
       if (ass.Count > 0) ss += " (" + tt.ToStr(ass, s_semc) + ")";
       this.aAuth.Add(ss);
     }
   }
   // если не нашли 710 и 111 (MARC21), тогда выбираем 130
   if (mf.MARC21)
   { s = Rec.GetSubTag("130a");
     // если поле 130 есть вместо 1XX
     if ( !string.IsNullOrEmpty(s)
       && string.IsNullOrEmpty(firstAuth)
         ) firstAuth = s;
   }
  }

  //---------------------------------
  public string GetAuthors( )
  {
   // Recomputes the author list on every call, so it reflects the record as it is now rather than
   // any earlier CountAuthors result.
   DefAuths();
   return tt.ToStr(aAuth, ", ");
  }

  //---------------------------------
  // Выбираем первого автора
  // invert - инвертировать инициалы
  public string GetFirstAuthor(bool full = true, bool invert = false)
  { MarcTag mt = Rec.GetTag(mf.URT("100", "700"));
    // Falls back from the main personal entry to the corporate main entry, and in MARC21 to field
    // 111 when that field is also empty.
    if (mt.IsEmpty()) 
    { mt = Rec.GetTag(mf.URT("110", "710"));
      // для MARC21 пробуем поле 111
      if ( mf.MARC21 && mt.Count == 0 ) mt = Rec.GetTag("111");
    }
    // bComma true lets GetComma add a comma after the family name when the PutCommaAfterFamily
    // setting allows it.
    string res = GetAuthor( mt, full, invert, true );
    // An empty name returns before any qualifier is added, so qualifiers never appear without a
    // name.
    if ( string.IsNullOrEmpty(res) ) return res;
    // For a RUSMARC 710, $h is added after ". ", then the qualifier subfields (MARC21 b, c, d, u;
    // RUSMARC c, d, f, e, p) in parentheses joined by "; ". Example: RUSMARC 710 with a="Conf",
    // d="2", f="City" gives "Conf (2; City)".
    if ( identPriznak )
    { if ( mf.RUSMARC && mt.Code == "710" )
      { string ss = mt.GetSubTag('h');
        if (tt.IsOn(ss))
	      res += ". " + ss;
      }
      List<string> ssup = new List<string>();
      string oblk = mf.URT("bcdu", "cdfep");
      foreach(char c in oblk)
      { string s1 = mt.GetSubTag(c);
        if (s1.Length > 0) ssup.Add(s1);
      }
      if (ssup.Count > 0)
      { res += " (";
        res += tt.ToStr(ssup, "; ");
        res += ")";
      }
    }
    return res;
  }

  //--------------------------------
  // GetAuthor - подготовка записи имени конкретного автора
  // mt - тег 700
  // fullName - получать полные фамилии авторов,
  //            если есть соответствующие подполя
  // invert - инвертировать инициалы
  // bComma - использовать запятую после фамилии
  public string GetAuthor(MarcTag mt=null, bool fullName=false, bool invert=false, bool bComma=false)
  { 
   // A comma is requested only when bComma is true and the name is not inverted, because inverted
   // forms put the initials first.
   string sComma = !invert && bComma != false ? GetComma( mt ) : "";
   string s1 = "";
   // Without a field argument, the main-entry personal tag of the current format is looked up.
   if (mt == null) mt = Rec.GetTag(mf.URT("100a", "700a"));
   if (mt == null) return s1;
   s1 = mt.GetSubTag('a');
   // добавить запятую после первого слова в строке
   if ( tt.IsOn(sComma) )
   { if ( mf.RUSMARC ) s1 += sComma;
     else
     { KeyValue kv = tt.Div(s1, " ", false, false);
       // MARC21 inserts the comma after the first space-separated word via tt.Div: "Smith John"
       // becomes "Smith, John"; a one-word name is left as it is.
       if ( tt.IsOn(kv.Value) ) s1 = kv.Key + ", " + kv.Value;
     }
   }

   // The empty-name check comes after the comma step, so initials are never attached to an empty
   // name.
   if (string.IsNullOrEmpty(s1)) return s1;
   if ( mf.RUSMARC )
   {
    string sfam = mt.GetSubTag('b');
    string sfull = mt.GetSubTag('g');
    string sInitials = "";
    // Choice order: short form $b unless fullName, full form $g when fullName, otherwise whichever
    // of the two exists. Example: a="Smith", b="J.", g="John", fullName true gives "Smith John".
    if (!string.IsNullOrEmpty(sfam) && !fullName) sInitials = sfam;
    else
    if (!string.IsNullOrEmpty(sfull) && fullName) sInitials = sfull;
    else
    if (!string.IsNullOrEmpty(sfam)) sInitials = sfam;
    else
    if (!string.IsNullOrEmpty(sfull)) sInitials = sfull;
    if (!string.IsNullOrEmpty(sInitials)) s1 += " " + sInitials;
    // RUSMARC subject fields 600 also get $f appended after a space.
    if (mf.RUSMARC && mt.Code == "600")
     s1 = tt.Append( s1, mt.GetSubTag('f'), " " );
   }
   else
   { // MARC21
    // In MARC21 a non-empty $q replaces the whole name built so far, not only the forenames.
    if (fullName)
    { string fs = mt.GetSubTag('q');
      if (fs.Length > 0) s1 = fs;
    }
   }
   // Inversion runs last, on the fully built name including any added forms.
   if (invert) s1 = InvertAuthorName(s1);
   return s1;
  }

  // Инвертировать имена автора
  public string InvertAuthorName(string s)
  { List<string> ss = new List<string>();
    // Splits on '.', ',' and space and rewrites only a surname followed by one or two
    // single-letter initials. Example: "Smith, J. R." split to ["Smith","J","R"] becomes "J. R.
    // Smith"; any other shape returns the input unchanged.
    ss = tt.ToList(s, "., ", true, false);
    string sResult = "";
    if (ss.Count == 2
     && ss[0].Length > 1
     && ss[1].Length == 1) sResult = ss[1] + ". " + ss[0];
    if (ss.Count == 3
     && ss[0].Length > 1
     && ss[1].Length == 1
     && ss[2].Length == 1) sResult = ss[1] + ". " + ss[2] + ". " + ss[0];
    if (sResult.Length == 0) sResult = s;
    return sResult;
  }

  //---------------------------------
  // Определить тип записи(однотомное издание,
  // тот многотомного, том многотомного,
  // часть издания, серия)
  public void DefDocType()
  { string s = Rec.GetSubTag("901t");
    // 901$t takes precedence; otherwise bibliographic level "a" or "b" is used and anything else
    // becomes "0". Example: no 901$t and level "m" gives "0", so GetBiblio takes the single-level
    // branch.
    if (string.IsNullOrEmpty(s))
    { string bl = Rec.BibLevel;
      if (bl == "a" || bl == "b") s = bl; else s = "0";
    }
    docType = s;
  }

  /// <summary>
  /// True when docType shares any character with str, so IsDocType("pd") matches either "p" or "d".
  /// </summary>
  public bool IsDocType(string str)
  { return docType.IndexOfAny(str.ToCharArray()) >= 0;
  }

  //---------------------------------
  // Однотомное издание
  public string GetSingleLevelBiblio()
  { string s = GetTitle();
    // f carries the emphasis flag into GetBibInfo and is cleared once a generated heading is
    // emphasised, so only that heading is emphasised.
    bool f = bold;
    // Генерация заголовка для авторефератов,
    // научных отчетов и нормативных документов
    string sSimTitle = "";
    if (mf.RUSMARC)
    { if (docType == "p")
      { bool bFlag = !string.IsNullOrEmpty(Rec.GetSubTag("039a"));
        bool first = false;
        List<MarcTag> lst = Rec.GetTags("029");
        foreach (MarcTag mt in lst)
        { string sSimT="";
          if (mt.Ind1 == "1")
          { if (mt.Ind2 == "0")
            { sSimT = mt.GetSubTag("c");
              // Ind2 "0" (and likewise "3") gives "$c $b".
              sSimT = tt.MT(sSimT, mt.GetSubTag("b"), " ");
            }
            else
              if (mt.Ind2 == "1")
              { List<string> bb_trk = mt.GetSubTags("b");
                // Ind2 "1" prefixes every $b with $c and joins them with "; ". Example: c="GOST",
                // b=["1","2"] gives "GOST 1; GOST 2".
                string bb = "";
                string aa_trk = mt.GetSubTag("c") + " ";
                for (int i = 0; i < bb_trk.Count; i++)
                  bb = tt.MT(bb, aa_trk + bb_trk[i], "; ");
                sSimT = tt.MT(sSimT, bb, " ");
              }
              else
                if (mt.Ind2 == "2")
                { List<string> bb_trk = mt.GetSubTags("b");
                  // Ind2 "2" needs at least two $b values and forms a range "c b0 - c b1"; with
                  // fewer, no number part is produced.
                  if (bb_trk.Count >= 2)
                  { string aa_trk = mt.GetSubTag("c") + " ";
                    string cc_trk = aa_trk + bb_trk[0] + " - " + aa_trk + bb_trk[1];
                    sSimT = tt.MT(sSimT, cc_trk, " ");
                  }
                }
                else
                  if (mt.Ind2 == "3") 
                  { sSimT = mt.GetSubTag("c");
                    sSimT = tt.MT(sSimT, mt.GetSubTag("b"), " ");
                  }
            if (bFlag) sSimT = tt.MT(sSimT, mt.GetSubTag("a"), " ");
            // $d is attached with ", " after the number part.
            sSimT = tt.MT(sSimT, mt.GetSubTag("d"), ", ");
            if (!string.IsNullOrEmpty(sSimT))
            { if (first) sSimT = "(" + sSimT + ")";
            }
            // first becomes true after the first qualifying field even when its text was empty, so
            // every later field is put in parentheses.
            first = true;
            sSimTitle = tt.MT(sSimTitle, sSimT, " ");
          }
        }
      }
      else
      if (docType == "0")
      if (Rec.RecType == "e" || Rec.RecType == "f")
      { MarcTag mt = Rec.GetTag("509");
        sSimTitle = GetHeaderFromTag509(mt);
      }
      // A generated heading replaces the author heading returned by GetTitle rather than being
      // added to it.
      if (!string.IsNullOrEmpty(sSimTitle))
      { if (f) sSimTitle = bh + sSimTitle + bt;

        f = false;
        s = sSimTitle;
      }
    }
    // The heading and the body from GetBibInfo are separated by br.
    s = tt.MT(s, GetBibInfo(full, f), br);
    // The instance keeps the possibly cleared flag, so later calls on the same object see bold as
    // false after a generated heading was used.
    this.bold = f;
    return s;
  }

  //---------------------------------
  // Библиографическая запись для 423 поля RUSMARC
  // bTitle - включать ли основное заглавие в конце записи
  public string GetBiblio423(bool bTitle = true)
  { string s = "";
    // Only RUSMARC produces output; in MARC21 the result is an empty string.
    if (mf.RUSMARC)
    { if (bTitle) s = GetTitle();
      // The title area is separated from the heading by br plus the indent; each 423 linked record
      // then adds its own title area, without emphasis, joined with ". ".
      s = tt.MT(s, OblZaglAndSvedObOtv(), br + sp3);
      List<MarcTag> lst = Rec.GetTags("423");
      foreach (MarcTag mt in lst)
      { MarcRecord rec = mt.LinkTagToRec();
        Biblio bio = new Biblio(rec);
        bio.bold = false;
        s = tt.MT(s, bio.OblZaglAndSvedObOtv(), ". ");
      }
      // The remaining areas are added only for a full description; the edition and
      // specific-details areas are not part of this form.
      if (full == true)
      { s += tt.CT(OblPubl(), Biblio.msep, "");
        s += tt.CT(OblFizKharact(), Biblio.msep, "");
        s += tt.CT(OblSeria(), Biblio.msep, "");
        s += tt.CT(OblPrim(), Biblio.msep, "");
        s += tt.CT(OblStandartNomer(), Biblio.msep);
      }
      s = AdjustBiblioText(s);
    }
    return s;
  }

  //--------------------------------------------
  // Для тома многотомного издания
  public string GetMultilevelBiblioForVol()
  { string res1 = "";
    string res2 = "";
    MarcRecord recHighDoc = new MarcRecord();
    if (mf.RUSMARC)
    { // Если задано поле 463 вместо 461, берется многотомное издание из 463
      // With a 463 link, this record is the volume: its own single-level description comes first,
      // and the linked record supplies the compressed upper level.
      MarcTag mt = Rec.GetTag("463");
      if (!mt.IsEmpty())
      { // Формируем описание тома
        res1 = GetSingleLevelBiblio();
        recHighDoc = mt.LinkTagToRec();
        Biblio bio = new Biblio(recHighDoc);
        // Формируем краткое описание основного уровня
        res2 = bio.GetCompressedBiblio();
      }
      else
      { // Иначе берется многотомное издание из 461
        // Otherwise the 461 parent gives the full first part and this record's compressed
        // description follows; an empty parent leaves res1 empty.
        recHighDoc = GetHighDoc("461");
        if (!recHighDoc.IsEmpty())
        { // Формируем описание тома
          Biblio bio = new Biblio(recHighDoc);
          res1 += bio.GetSingleLevelBiblio();
        }
        // Формируем краткое описание основного уровня
        res2 = GetCompressedBiblio();
      }
    }
    else
    { recHighDoc = GetHighDoc("461");
      // MARC21 builds a parent record from 773 subfields when no 461 parent resolves.
      if ( recHighDoc.IsEmpty() ) recHighDoc = GetRecFrom773();
      if (!recHighDoc.IsEmpty())
      { // Формируем описание тома
        Biblio bio = new Biblio(recHighDoc);
        res1 += bio.GetSingleLevelBiblio();
      }
      // Формируем краткое описание основного уровня
      res2 = GetCompressedBiblio();
    }
    // The two levels are separated by br; tt.MT receives both parts even when one is empty.
    string result = tt.MT(res1, res2, br);
    return result;
  }

  //---------------------------------------------
  // Для многотомного издания
  public string GetMultilevelBiblioForMultiVol()
  { // Формируем описание многотомного издания
    // Full description of the set, followed by one compressed line for each lower-level record
    // from Rec.GetLowDocs, each separated by br; with no lower records only the set is returned.
    string result = GetSingleLevelBiblio();
    List<MarcRecord> recs = Rec.GetLowDocs();
    for (int i = 0; i < recs.Count; i++)
    { // Формируем сокращенное описание тома
      Biblio bio = new Biblio(recs[i]);
      string sTomRes = bio.GetCompressedBiblio();
      // Добавляем его к описанию многотомного издания
      result = tt.MT(result, sTomRes, br);
    }
    return result;
  }

  //---------------------------------------------
  // Для части периодического (сериального) издания
  public string GetMultiLevelBiblioForPeriodicals()
  { string result = "";
    // RUSMARC combines the 461 parent's single-level description with this part's specification;
    // MARC21 treats the record as single-level.
    if (mf.RUSMARC)
    { string bibInfo = "";
      string fullTitle;
      // Формируем библиографическое описание часть издания
      MarcRecord recHighDoc = GetHighDoc("461");
      if (!recHighDoc.IsEmpty())
      { Biblio bio = new Biblio(recHighDoc);
        bibInfo = bio.GetSingleLevelBiblio();
      }
      // Формируем сокращеное библиографическое описание основного
      // уровня описания
      fullTitle = GetSpecificationForPeriodicals();
      result = tt.MT(bibInfo, fullTitle, br);
    } else
      result = GetSingleLevelBiblio();
    return result;
  }

  #endregion Библиографическая запись

  #region Справочные данные
  public string OblPubl()
  {
   return GetPubl();
  }

  //-------------------------------------
  // Формирование элемента: Количественная и физическая харктеристика
  public string OblFizKharact()
  { string res = tt.MT(Rec.GetSubTag(mf.URT("300a","215a")), Rec.GetSubTag(mf.URT("300b","215c")), Biblio.s_colon);
    // Extent, then other physical details after " : ", dimensions after " ; ", accompanying
    // material after " + ". Example: 215 a="200 p.", c="ill.", d="21 cm" gives "200 p. : ill. ; 21
    // cm".
    res = tt.MT(res, Rec.GetSubTag(mf.URT("300c","215d")), Biblio.s_semc);
    res = tt.MT(res, Rec.GetSubTag(mf.URT("300e","215e")), " + ");
    return res;
  }

  //-------------------------------------
  // Формирование элемента: Серия
  public string OblSeria()
  { string res = "";
    string s = "";
    // Subfield codes that receive prescribed punctuation from GetSerialSeparator; subfields with
    // other codes, apart from $a and $d, are not output.
    string whatToUseSerialSep = "efnhpivx";
    List<MarcTag> lst = Rec.GetTags(mf.URT("440", "225"));
    foreach (MarcTag mt in lst)
    { s = mt.GetSubTag('a');
      // Parallel series titles in $d follow the main title joined with "=".
      s = tt.MT(s, mt.GetSubTags("d","="), "=");
      for (int i = 0; i < mt.Count; ++i )
      { MarcSubtag mst = mt.GetAt(i);
        string subdesc = mst.Code;
        string subval = mst.Val;
        // Subfields are read in their order inside the field, so punctuation follows the
        // cataloguer's order.
        if (whatToUseSerialSep.IndexOf(subdesc) >= 0)
        { // Использование символов предписанной пунктуации перед 
          // подполями (внутри поля)
          string ss1 = GetSerialSeparator(subdesc);
          s += tt.CT(subval, ss1);
        }
      }
      // Заключение серии в скобки
      res = tt.MT(res, tt.CT(s, "(", ")"), " ");
    }

    // MARC21 also formats each 490 as "(a, ISSN x ; v, n. p)" and appends these after the 440
    // statements.
    if ( mf.MARC21 ) 
    { string res490 = ""; s = "";
      lst = Rec.GetTags("490");
      foreach (MarcTag mt in lst)
      { s = mt.GetSubTag('a');
        s += tt.CT(mt.GetSubTag('x'), ", ISSN ");
        s += tt.CT(mt.GetSubTag('v'), Biblio.s_semc);
        s += tt.CT(mt.GetSubTag('n'), ", ");
        s += tt.CT(mt.GetSubTag('p'), ". ");
        res490 = tt.MT(res490, tt.CT(s, "(", ")"), " ");
      }
      res = tt.MT(res, res490, " ");
    }
    return res;
  }

  //---------------------------------------------
  // Формирование элемента: Издание
  public string OblIzdanie()
  { return tt.MT(Rec.GetSubTag(mf.URT("250a","205a")), Rec.GetSubTag(mf.URT("250b","205b")), Biblio.s_semc);
  }

  //---------------------------------------------
  // Формирование элемента: Специфические сведения
  public string OblSpecSved()
  { string s = "";
    // The order of checks matters: record types "e" and "f" return the 255/206 data even when it
    // is empty; then non-empty 256/230 data wins.
    if ( Rec.RecType == "e" || Rec.RecType == "f" )
    { s = Rec.GetSubTags(mf.URT("255abcdefg", "206a"), ";");
      return s;
    }
    s = Rec.GetSubTags(mf.URT("256a","230a"), ";");
    if (tt.IsOn(s)) return s;
    // Types "c" and "d", plus "g", "i" and "j" in MARC21, use 254 or RUSMARC 208 $a and $d.
    if (Rec.RecType == "c" || Rec.RecType == "d"
       || mf.MARC21 && Rec.RecType == "g" 
       || mf.MARC21 && Rec.RecType == "i" 
       || mf.MARC21 && Rec.RecType == "j" 
       )
    { s = Rec.GetSubTags(mf.URT("254a", "208ad"), mf.URT(";","="));
      // RUSMARC joins 208 values with "=", so a doubled "==" is collapsed to one.
      return s.Replace("==","=");
    }
    // Document types "p" and "d" fall back to RUSMARC 239$a, then 229$a, or to MARC21 013; other
    // types return an empty string.
    if (docType == "p" || docType == "d")
    { if (mf.RUSMARC)
      { s = Rec.GetSubTags("239a", s_semc);
        if (string.IsNullOrEmpty(s)) s = Rec.GetSubTags("229a", s_semc);
      }
      else
        s = Rec.GetSubTags("013abcdef", Biblio.s_semc);
    }
    return s;
  }

  #endregion Справочные данные

  #region Формирование отдельных элементов библиографической записи


  //--------------------------------------------
  // Формирует строку основного заголовка
  public string GetTitle()
  { DefAuths();
    // DefAuths refills aAuth here; four or more authors means the description opens with the
    // title, so no heading is returned.
    int CntAuthors = aAuth.Count;
    if (CntAuthors >= 4) return "";
    string sAuthor = firstAuth.Trim();
    // Guarantees a final period: "Smith J" becomes "Smith J.", while "Smith J." is left as it is.
    if (tt.IsOn(sAuthor) && !sAuthor.EndsWith("."))
	   sAuthor += (".");
    if ( bold && !string.IsNullOrEmpty(sAuthor) )
	   sAuthor=tt.CT(sAuthor, bh, bt);
    // Any doubled period left inside the heading is collapsed to one.
    return sAuthor.Replace("..", ".");
  }

  //--------------------------------------------------
  // Формирование заголовка из 509 поля
  // для шифрованных данных (нот или звукозаписи)
  public string GetHeaderFromTag509(MarcTag mt)
  { return "";
  }

  //--------------------------------------------
  // Выбор типа документа
  // full - полное библиографическое описание, 
  // bold - подсвечивать первый автор и заголовок
  public string GetBibInfo(bool full, bool bold)
  { CountAuthors(full);
    // CountAuthors runs first and resets aAuth and firstAuth, which the title area reads. Analytic
    // records (docType a, b, c or e, or bibliographic level "a") go to GetArticle.
    if (IsAnalit()) return GetArticle(full);

    return GetMono(full);
  }

  //--------------------------------------------
  // Обложка 1 (для книги)
  // Формирует строку заглавия и сведений об ответственности
  public string GetHeading()
  { string sTitleFild = mf.URT("245a", "200a");
    string s = Rec.GetSubTags(sTitleFild, s_semc);
    if (mf.RUSMARC && docType == "s")
    { List<string> lst = Rec.GetAllLinkedSubTags("461200a");
      string s1 = tt.ToStr(lst, ". ");
      s = tt.MT(s1, s, " ");
    }
    return s;
  }

  //--------------------------------------------
  // обложка 1 (для книги)
  public string OblZaglAndSvedObOtv( bool? respAuth = null )
  { if ( respAuth == null )
      respAuth = tt.ToBool( tt.GetProp("BiblioParams.RespAuth", "yes", -1), false);

    // An empty title ends the area at once, and GetMono and GetArticle then produce nothing.
    string title = GetHeading();
    if (string.IsNullOrEmpty(title)) return title;
    // The title is emphasised only when there is no heading author: more than three authors, or
    // none and no firstAuth. This reads aAuth as filled at the time of the call.
    if ( ( aAuth.Count > 3
      || aAuth.Count == 0 && string.IsNullOrEmpty(firstAuth) )
      && bold ) 
	   title = bh + title + bt;
    string s;
    if ( full )
    {
	   s = Rec.GetSubTag(mf.URT("245h","200b"));
	   // The general material designation is bracketed unless it already contains "[".
	   if (s.IndexOf('[') < 0) s = tt.CT(s, " [", "] ");
	   title += s;
    }
    // MARC21 takes the parallel title from 245$o, or otherwise joins every 246$a whose Ind2 is "1"
    // with " = ".
    if ( mf.MARC21 )
    { s = Rec.GetSubTag("245o");
      // если поля 245o нет и MARC21, тогда ищем в поле 246 в подполе a (если ind2 = 1)
      if ( string.IsNullOrEmpty(s) )
      { List<MarcTag> lst = Rec.GetTags("246");
        foreach( MarcTag mt in lst )
        { if ( mt.Ind2 == "1" )
          { string ss = mt.GetSubTag('a');
            if ( !string.IsNullOrEmpty(ss) )
            { if ( !string.IsNullOrEmpty(s) ) s += " = ";
              s += ss;
            }
          }
        }
      }
    }
    else s = Rec.GetSubTags("200d", " = ");
    if (!string.IsNullOrEmpty(s))
    { title = title + " = " + s;
      s = "";
    }
    // Other title information (full only), then MARC21 245$k, then part number and part name, each
    // with its own prefix.
    if ( full ) title += tt.CT(Rec.GetSubTags(mf.URT("245b","200e"), Biblio.s_colon), Biblio.s_colon);
    if ( mf.MARC21 ) title += tt.CT(Rec.GetSubTag("245k"), Biblio.s_colon);
    title += tt.CT(Rec.GetSubTag(mf.URT("245n","200h")), ". ");
    title += tt.CT(Rec.GetSubTags(mf.URT("245p","200i"), ". "), Biblio.s_colon);
    if (full)
    {
     // The recorded responsibility statement; RUSMARC adds subsequent statements from 200$g after
     // " ; ".
     s = Rec.GetSubTags(mf.URT("245c","200f"), s_semc);
     if ( mf.RUSMARC ) s+=tt.CT(Rec.GetSubTags("200g", s_semc), s_semc);
    }
    string authors = "";
    // Authors from GetAuthorsForSvedObOtv come before the recorded statement, joined with "; ",
    // and the whole text gets the " / " prefix. GetAuthorsForSvedObOtv re-runs CountAuthors with
    // inverted names, after the emphasis decision above.
    if ( respAuth != false && full ) authors = GetAuthorsForSvedObOtv();
    s = tt.MT(authors, s, "; ");
    title += tt.CT(s, " / ");
    return title;
  }

  //--------------------------------------------
  // обложка 2 (для книги)
  public string OblPrim()
  { string aPrimf = tt.GetProp("BiblioParams.AreaOfNotes", "", -1);
    // The notes tag list comes from BiblioParams.AreaOfNotes, then from its format-specific
    // variant, then from the built-in list; entries are comma-separated tag-plus-subfield codes.
    if (tt.IsOff(aPrimf)) aPrimf = tt.GetProp("BiblioParams.AreaOfNotes" + mf.URT(".marc21", ".rusmarc"), "", -1);
    if ( tt.IsOff(aPrimf) ) aPrimf = mf.URT("501a,502a,504a,506a,507a,508a,510a,511a,513a,514a,515a,516a,518a,521a,522a,524a,525a,536a,530a,533a,534a", 
                                            "320a,300a,311a,327a,336a,337a");
    List<string> ssPrimf = tt.ToList(aPrimf, ",", true, true );
    string s = "";
    for ( int i=0; i<ssPrimf.Count(); i++ )
      s = tt.MT(s, Rec.GetSubTags(ssPrimf[i], msep), msep);
    // RUSMARC additionally appends the $9 values of the listed identifier fields.
    if (mf.RUSMARC)
    { List<string> lst = Rec.GetAllSubTags("0109 0119 1339 0159 0169 0179");
      s = tt.MT(s, tt.ToStr(lst, msep), msep);
    }
    return s;
  }

  //--------------------------------------------
  // обложка 4 (для книги)
  // pr - цена из вызывающей программы (если есть)
  public string GetCatPrice(string pr="")
  { int show_price = tt.ToInt( tt.GetProp("BiblioParams.ShowPrice", "", -1) );
    // ShowPrice modes: 0 none; 1 the caller's price, else the record's price even when empty; 2
    // caller, then record, then the inventory database; 3 the database only. Any other value
    // returns an empty string.
    string p="";
    string pd=pr;
    if (show_price==0) return p;
    if (show_price==1 || show_price==2)
    { if (!tt.IsEmpty(pd)) return pd; }
    if (show_price==1 || show_price==2)
    { string px = mf.URT("020c", "010d 011d");
      List<string> lst = Rec.GetAllSubTags(px);
      if (lst.Count != 0) p=lst[0];
      if ( show_price==1 || !tt.IsEmpty(p) ) return p;
    }
    if (show_price==2 || show_price==3)
     if ( Rec.DocId > 0 )
     { string sSQL = string.Format("SELECT T876c FROM INV WHERE DOC_ID={0} AND T876c IS NOT NULL AND T876c <> ''", Rec.DocId);
       p = db.conn.GetString(sSQL);
     }
    return p;
  }

  public string OblStandartNomer()
  { string isbnstr = "(ошибоч.)";
    string issnstr = "(отмен.)";
    string null_ei="Н.д.";
    string price = GetCatPrice("");
    string s = "";
    List<string> l1, l2;    
    string Pr;
    l1 = new List<string>();
    l2 = new List<string>();
    List<string> lst = new List<string>();
    Pr = "";
    // ISBN: valid $a values come first, then every $z value with the invalid marker; RUSMARC adds
    // $b in parentheses after the number.
    if (mf.MARC21)
    { // ISBN
      List<MarcTag> tags = Rec.GetTags("020");
      foreach (MarcTag t in tags)
      { List<string> z_l = t.GetSubTags("z");
        if (z_l.Count > 0)
        { for (int i = 0; i < z_l.Count; i++)
            l1.Add(_T("ISBN ") + z_l[i] + isbnstr);
        }
        string a = t.GetSubTag('a');
        if (!tt.IsEmpty(a)) lst.Add(_T("ISBN ") + a);
      }
      if (lst.Count() > 0) Pr = tt.ToStr(lst, msep);
      if ( l1.Count() > 0 ) 
      { string w = tt.ToStr(l1, msep);
        Pr = tt.MT(Pr, w, msep );
      }
    }
    else
    { // ISBN
      List<MarcTag> tags = Rec.GetTags("010");
      foreach (MarcTag t in tags)
      { List<string> z_l = t.GetSubTags("z");
        if (z_l.Count > 0)
        { for (int i = 0; i < z_l.Count; i++)
            l1.Add(_T("ISBN ") + z_l[i] + isbnstr);
        }
        string a = t.GetSubTag('a');
        if (!tt.IsEmpty(a))
        { string s1 = t.GetSubTag('b');
          if (!tt.IsEmpty(s1)) a = a + " (" + s1 + ")";
          lst.Add(_T("ISBN ") + a);    
        }
      }
      if (lst.Count > 0) Pr = tt.ToStr(lst, msep);
      if (l1.Count > 0)
      { string w = tt.ToStr(l1, msep);
        Pr = tt.Append(Pr, w, msep);
      }
    }
    s = tt.MT(s, Pr, msep);
    l1.Clear();
    l2.Clear();
    lst.Clear();
    // ISSN
    Pr = "";
    if (mf.MARC21)
    { List<MarcTag> tags = Rec.GetTags("022");
      foreach (MarcTag t in tags)
      { List<string> y_l = t.GetSubTags("y");
        if (y_l.Count > 0)
        { for (int i = 0; i < y_l.Count; i++)
            l2.Add(_T("ISSN ") + y_l[i] + issnstr);
        }
        y_l.Clear();
        y_l = t.GetSubTags("z");
        if (y_l.Count > 0)
        { for (int i = 0; i < y_l.Count; i++)
            l1.Add(_T("ISSN ") + y_l[i] + issnstr);
        }
        string a = t.GetSubTag('a');
        if (!tt.IsEmpty(a)) lst.Add(_T("ISSN ") + a);
      }
      if (lst.Count() > 0) Pr = tt.ToStr(lst, msep);
      if (l2.Count() > 0)
      { string w = tt.ToStr(l2, msep);
        Pr = tt.Append(Pr, w, msep);
      }
      if (l1.Count() > 0)
      { string w = tt.ToStr(l1, msep);
        Pr = tt.MT(Pr, w, msep);
      }
    }
    else
    { List<MarcTag> tags = Rec.GetTags("011");
      foreach (MarcTag t in tags)
      { List<string> y_l = t.GetSubTags("y");
        if (y_l.Count > 0)
        { for (int i = 0; i < y_l.Count; i++)
            l2.Add(_T("ISSN ") + y_l[i] + issnstr);
        }
        y_l.Clear();
        y_l = t.GetSubTags("z");
        if (y_l.Count > 0)
        { for (int i = 0; i < y_l.Count; i++)
            l1.Add(_T("ISSN ") + y_l[i] + isbnstr);
        }
        string a = t.GetSubTag('a');
        if (!tt.IsEmpty(a)) lst.Add(_T("ISSN ") + a);
      }
      if (lst.Count > 0) Pr = tt.ToStr(lst, msep);
      if (l2.Count() > 0)
      { string w = tt.ToStr(l2, msep);
        Pr=tt.MT(Pr, w, msep);
      }
      if (l1.Count() > 0)
      { string w = tt.ToStr(l1, msep);
        Pr = tt.MT(Pr, w, msep);
      }
    }
    s = tt.MT(s, Pr, msep);
    // Further numbers come from MARC21 010 or RUSMARC 071, with the null_ei prefix when Ind1 is
    // "2".
    string Pr2 = "";
    if (mf.MARC21)
    { List<MarcTag> tags = Rec.GetTags("010");
      foreach (MarcTag t in tags)
      { string a = t.GetSubTag('a');
        if (!tt.IsEmpty(a) && t.Ind1 == "2") a = null_ei + " " + a;
        Pr2 = tt.MT(Pr2, a, msep);
      }
    }
    else
    { List<MarcTag> tags = Rec.GetTags("071");
      foreach (MarcTag t in tags)
      { string a = t.GetSubTag('a');
        if (!tt.IsEmpty(a) && t.Ind1 == "2") a = null_ei + _T(" ") + a;
        Pr2 = tt.MT(Pr2, a, msep);
      }
    }
    s = tt.MT(s, Pr2, msep);
    // Each block below saves the text so far in prev, builds its own entries in s and rejoins
    // them. $a is preferred; when it is empty, $z is used and gets the marker. Entries take the
    // form "PREFIX a : (b) : c".
    if (mf.MARC21)
    { string prev = s; s = "";
      List<MarcTag> tags = Rec.GetTags("024");
      foreach (MarcTag t in tags)
      { if (t.Ind1 == "2")
        { bool f_print = false;
          Pr = t.GetSubTag('a');
          if (tt.IsEmpty(Pr))
          { Pr = t.GetSubTag('z');
            if (!tt.IsEmpty(Pr)) f_print = true;
          }
          Pr = tt.CT(Pr, _T("ISMN "));
          string m1 = tt.CT(t.GetSubTag('b'), "(", ")");
          string m2 = t.GetSubTag('c');
          m1 = tt.MT(m1, m2, s_colon);
          Pr = tt.MT(Pr, m1, s_colon);
          if (f_print) Pr = Pr + isbnstr;
          s = tt.MT(s, Pr, msep);
        }
      }
      s = tt.MT(prev, s, msep);
      prev = s; s = "";
      tags = Rec.GetTags("027");
      foreach (MarcTag t in tags)
      { bool f_print = false;
        Pr = t.GetSubTag('a');
        if (tt.IsEmpty(Pr))
        { Pr = t.GetSubTag('z');
          if (!tt.IsEmpty(Pr)) f_print = true;
        }
        Pr = tt.CT(Pr, _T("STRN "));
        string m2 = t.GetSubTag('c');
        string m1 = tt.CT(t.GetSubTag('b'), "(", ")");
        m1 = tt.MT(m1, m2, s_colon);
        Pr = tt.MT(Pr, m1, s_colon);
        if (f_print) Pr = Pr + isbnstr;
        s = tt.MT(s, Pr, msep);
      }
      s = tt.MT(prev, s, msep);
    }
    // RUSMARC 013 entries use $b and $d as qualifiers.
    if (mf.RUSMARC)
    { string prev = s; s = "";
      List<MarcTag> tags = Rec.GetTags("013");
      foreach (MarcTag t in tags)
      { bool f_print = false;
        Pr = t.GetSubTag('a');
        if (tt.IsEmpty(Pr))
        { Pr = t.GetSubTag('z');
          if (!tt.IsEmpty(Pr)) f_print = true;
        }
        Pr = tt.CT(Pr, _T("ISMN "));
        string m2 = t.GetSubTag(_T('d'));
        string m1 = tt.CT(t.GetSubTag(_T('b')), _T("("), _T(")"));
        m1 = tt.MT(m1, m2, s_colon);
        Pr = tt.MT(Pr, m1, s_colon);
        if (f_print) Pr = Pr + isbnstr;
        s = tt.MT(s, Pr, msep);
      }
      s = tt.MT(prev, s, msep);
    }
    // MARC21 024 fields with Ind1 "0" are formatted like the 024 Ind1 "2" block with a different
    // prefix.
    if (mf.MARC21)
    { string prev = s; s = "";
      List<MarcTag> tags = Rec.GetTags("024");
      foreach (MarcTag t in tags)
      { if (t.Ind1 == "0")
        { bool f_print = false;
          Pr = t.GetSubTag('a');
          if (tt.IsEmpty(Pr))
          { Pr = t.GetSubTag('z');
            if (!tt.IsEmpty(Pr)) f_print = true;
          }
          Pr = tt.CT(Pr, _T("ISRC "));
          string m2 = t.GetSubTag(_T('c'));
          string m1 = tt.CT(t.GetSubTag(_T('d')), _T("("), _T(")"));
          m1 = tt.MT(m1, m2, s_colon);
          Pr = tt.MT(Pr, m1, s_colon);
          if (f_print) Pr = Pr + isbnstr;
          s = tt.MT(s, Pr, msep);
        }
      }
      s = tt.MT(prev, s, msep);
    }
    // RUSMARC 015 and 016 also add $9 after ", " to the qualifier part.
    if (mf.RUSMARC)
    { string prev = s; s = "";
      List<MarcTag> tags = Rec.GetTags("015");
      foreach (MarcTag t in tags)
      { bool f_print = false;
        Pr = t.GetSubTag('a');
        if (tt.IsEmpty(Pr))
        { Pr = t.GetSubTag('z');
          if (!tt.IsEmpty(Pr)) f_print = true;
        }
        Pr = tt.CT(Pr, _T("ISRN "));
        string m1 = tt.CT(t.GetSubTag(_T('b')), _T("("), _T(")"));
        string m2 = t.GetSubTag(_T('d'));
        m1 = tt.MT(m1, m2, s_colon);
        string m3 = t.GetSubTag(_T('9'));
        m1 = tt.MT(m1, m3, _T(", "));
        Pr = tt.MT(Pr, m1, s_colon);
        if (f_print) Pr = Pr + isbnstr;
        s = tt.MT(s, Pr, msep);
      }
      s = tt.MT(prev, s, msep);
    }
    if (mf.RUSMARC)
    { string prev = s; s = "";
      List<MarcTag> tags = Rec.GetTags("016");
      foreach (MarcTag t in tags)
      { bool f_print = false;
        Pr = t.GetSubTag('a');
        if (tt.IsEmpty(Pr))
        { Pr = t.GetSubTag('z');
          if (!tt.IsEmpty(Pr)) f_print = true;
        }
        Pr = tt.CT(Pr, _T("ISRC "));
        string m1 = tt.CT(t.GetSubTag(_T('b')), _T("("), _T(")"));
        string m2 = t.GetSubTag(_T('d'));
        m1 = tt.MT(m1, m2, s_colon);
        string m3 = t.GetSubTag(_T('9'));
        m1 = tt.MT(m1, m3, _T(", "));
        Pr = tt.MT(Pr, m1, s_colon);
        if (f_print) Pr = Pr + isbnstr;
        s = tt.MT(s, Pr, msep);
      }
      s = tt.MT(prev, s, msep);
    }
    // The price is appended last, after " : ", when GetCatPrice returns one.
    s = tt.MT(s, price, _T(" : "));
    return s;
  }
  #endregion Формирование отдельных элементов библиографической записи

  #region Формирование составных элементов библиографической записи

  //-------------------------------------
  // Получение родительской библиографической записи
  public MarcRecord GetHighDoc(string tag="461")
  {
   // RUSMARC follows the given link tag. When the linked record's 0010 value is non-empty, it
   // climbs one more level through that record's GetHighDoc, keeping the first link if that result
   // is empty.
   if (mf.RUSMARC)
   { MarcTag mt = Rec.GetTag(tag);
     if ( !mt.IsEmpty() )
     { MarcRecord res = mt.LinkTagToRec();
       if ( !tt.IsEmpty( res.GetSubTag("0010") ) )
       { MarcRecord rec1 = res.GetHighDoc();
         if (!rec1.IsEmpty()) res = rec1;
       }
       return res;
     }
     else return Rec.GetHighDoc();
   }
   else return Rec.GetHighDoc();
  }

  //-------------------------------------
  // Формирует сокращенное библиографическое
  // описание документа многоуровневого описания
  // (исключая элементы после обозначения общего
  // заглавия)
  public string GetCompressedBiblio()
  { string res = "";
    string s = "";
    if (mf.RUSMARC)
    { List<string> ass = Rec.GetAllLinkedSubTags("461200v");
      if ( ass.Count > 0 ) s = ass[0]; 
      if ( tt.IsEmpty(s) ) s = Rec.GetSubTag("200v");
      string title = Rec.GetSubTag("200a");
      if (string.Compare(title, s, true,
  	System.Globalization.CultureInfo.CurrentCulture) == 0)
		s = "";
    }
    else
    { s = Rec.GetSubTag("773g");
      // MARC21 uses 773$g and drops it when tt.Equ finds it equal to 245$a.
      if ( tt.IsOn(s) )
      { string s1 = Rec.GetSubTag("245a");
        if ( tt.Equ(s, s1) ) s = "";
      }
    }
    // A kept designation precedes the title, e.g. "Vol. 2 : Title".
    if (!tt.IsEmpty(s)) s = s + " : ";
    res += s;
    // Records with a 423 field hand the rest to GetBiblio423 without the main title, with emphasis
    // turned off and restored afterwards.
    if (mf.RUSMARC && !Rec.GetTag("423").IsEmpty())
    { bool f = bold;
      bold = false;
      res += GetBiblio423(false);
      bold = f;
      return res;
    }
    res += Rec.GetSubTags(mf.URT("245a","200a"), "; ");
    res += tt.CT(Rec.GetSubTag(mf.URT("245b","200e")), Biblio.s_colon);
    // Part number and part name are joined with " : " and added after ". ".
    s = tt.MT(Rec.GetSubTag(mf.URT("245n","200h")), Rec.GetSubTag(mf.URT("245p","200i")), Biblio.s_colon);
    res = tt.MT(res, s, ". ");
    if (full)
    { res += tt.CT(Rec.GetSubTag(mf.URT("245c","200f")), " / ");
      res += tt.CT(Rec.GetSubTag(mf.URT("260c","210d")), Biblio.msep);
      if (full == true)
      { res += tt.CT(OblFizKharact(), Biblio.msep);
        res += tt.CT(OblSeria(), Biblio.msep);
        res += tt.CT(OblPrim(), Biblio.msep);
        res += tt.CT(OblStandartNomer(), Biblio.msep);
      }
    }
    // Any normative-document heading from GetNormTehnPart is placed in front, joined with ". ".
    s = GetNormTehnPart();
    if (!tt.IsEmpty(s)) res = tt.MT(s, res, ". ");
    res = sp3 + res;
    res = AdjustBiblioText(res);
    return res;
  }

  /// <summary>
  /// Appends a final period and collapses duplicates while keeping real ellipses: "..." is masked
  /// as "***" first and restored last. Example: "Title. - 2000." becomes "Title. - 2000.." and then
  /// "Title. - 2000."; a period before bt that is followed by another becomes bt plus one period.
  /// </summary>
  public string AdjustBiblioText(string val)
  { val += ".";
    val = val.Replace("...", "***");
    val = val.Replace("."+bt+".",bt+".");
    val = val.Replace("..", ".");
    val = val.Replace(". .", ". ");
    val = val.Replace("***", "...");
    return val;
  }

  /// <summary>
  /// Returns an empty new record when 773 or its $t is missing. Otherwise it copies host-item
  /// subfields into the tags the MARC21 builders read: t title, a author, d publication, z ISBN, x
  /// ISSN, h extent, b edition, n note, k series.
  /// </summary>
  public MarcRecord GetRecFrom773()
  { MarcRecord rec = new MarcRecord( );
    MarcTag mt = Rec.GetTag("773");
    if (mt.IsEmpty()) return rec;
    string s = mt.GetSubTag('t');
    if (tt.IsEmpty(s)) return rec;
    rec.SetSubTag("245a", s);
    rec.SetSubTag("100a", mt.GetSubTag('a'));
    rec.SetSubTag("260a", mt.GetSubTag('d'));
    rec.SetSubTag("020a", mt.GetSubTag('z'));
    rec.SetSubTag("022a", mt.GetSubTag('x'));
    rec.SetSubTag("300a", mt.GetSubTag('h'));
    rec.SetSubTag("250a", mt.GetSubTag('b'));
    rec.SetSubTag("500a", mt.GetSubTag('n'));
    rec.SetSubTag("440a", mt.GetSubTag('k'));
    return rec;
  }

  //----------------------------------------
  // многоуровн.для част.период.
  // Формирует шаблон спецификации для части
  // периодического издания
  public string GetSpecificationForPeriodicals()
  { string res="";
    string s="";
    // The part designation comes from the first linked 461 200$v; the own title is dropped when
    // tt.Comp reports it equal to that designation.
    List<string> lst = Rec.GetAllLinkedSubTags("461200v");
    if (lst.Count > 0) s = lst[0];
    string title = Rec.GetSubTag("200a");
    if (tt.Comp(title, s) == 0) title = "";
    res = tt.MT(s, title, s_colon);
    // Publication and notes follow, each after the area separator.
    res = tt.MT(res, GetPubl(true), Biblio.msep);
    res = tt.MT(res, OblPrim(), Biblio.msep);
    return res;
  }

  /// <summary>
  /// Codes not in the switch get a single space; the handled codes match whatToUseSerialSep in
  /// OblSeria.
  /// </summary>
  public string GetSerialSeparator(string subtag)
  { string result = " ";
    switch (subtag)
    { case "e": result = Biblio.s_colon; break;
      case "f": result = " / "; break;
      case "n": result = ". "; break;
      case "h": result = ". "; break;
      case "p": result = ". "; break;
      case "i": result = ". "; break;
      case "v": result = Biblio.s_semc; break;
      case "x": result = ", ISSN "; break;
    }
    return result;
  }

  /// <summary>
  /// When full is false no subfield is read, so the result is empty. The parameter shadows the
  /// field of the same name.
  /// </summary>
  public string GetPubl(bool full = true)
  { string s = "";
    string s1 = "";
    bool f = false;
    string publTag = mf.URT("260","210");
    List<MarcTag> lst = Rec.GetTags( publTag );
    // For each publication field, places are joined with " ; ", each publisher gets " : " and each
    // date ", ". f marks that a place was already written, and it is set again at the end of the
    // field, so the next field's first place also gets " ; ".
    foreach (MarcTag mt in lst)
    { if (full)
      { foreach (string ss in mt.GetSubTags("a"))
        { if (f) s += s_semc;
          s += ss;
          f = true;
        }
        foreach (string ss in mt.GetSubTags(mf.URT("b","c")))
        { s += Biblio.s_colon;
          s += ss;
          f = true;
        }
        foreach (string ss in mt.GetSubTags(mf.URT("c","d")))
        { s += ", ";
          s += ss;
          f = true;
        }
      }
      f = false;
      // Manufacture data (place, name, date) is gathered in s1 and appended in parentheses; a
      // leading ',', ';' or ':' in s1 is removed first.
      if (full)
      { foreach (string ss in mt.GetSubTags("e"))
        { if (f) s1 += s_semc;
          s1 += ss;
          s1 = tt.Append(s1, mt.GetSubTag( mf.URT("f", "g") ), Biblio.s_colon);
          f = true;
        }
        foreach (string ss in mt.GetSubTags(mf.URT("", "f")))
        { s1 += Biblio.s_colon;
          s1 += ss;
          f = true;
        }
        foreach (string ss in mt.GetSubTags(mf.URT("g","h")))
        { s1 += ", ";
          s1 += ss;
          f = true;
        }
        if (!string.IsNullOrEmpty(s1))
        { if (s1.IndexOfAny(",;:".ToCharArray()) == 0)
          { s1 = s1.Substring(1);
            s1 = s1.Trim();
          }
          s += " (";
          s += s1;
          s += ")";
        }
      }
      f = true;
    }
    // Only a first character of ',', ';' or ':' is removed: a field holding only a date gives ",
    // 2001", which becomes "2001", while " : Publisher" keeps its leading space.
    if (s.IndexOfAny(",;:".ToCharArray()) == 0)
    { s = s.Substring(1);
      s = s.Trim();
    }
    return s;
  }

  /// <summary>
  /// Returns the normative-document heading from 029 fields using the same Ind2 rules as
  /// GetSingleLevelBiblio; MARC21 records and doc types without "p" give an empty string.
  /// </summary>
  public string GetNormTehnPart()
  { string res = "";
    if (mf.MARC21) return res;
    if (IsDocType("p") )
    { bool bFlag = !tt.IsEmpty(Rec.GetSubTag("039a"));
      bool first = false;
      List<MarcTag> lst = Rec.GetTags("029");
      foreach (MarcTag mt in lst)
      { string sSimT = "";
        if (mt.Ind1 == "1")
        { if (mt.Ind2 == "0")
          { sSimT = mt.GetSubTag("c");
            sSimT = tt.MT(sSimT, mt.GetSubTag("b"), " ");
          }
          else
            if (mt.Ind2 == "1")
            { List<string> bb_trk = mt.GetSubTags("b");
              string bb = "";
              string aa_trk = mt.GetSubTag("c") + " ";
              for (int i = 0; i < bb_trk.Count; i++)
                bb = tt.MT(bb, aa_trk + bb_trk[i], "; ");
              sSimT = tt.MT(sSimT, bb, " ");
            }
            else
              if (mt.Ind2 == "2")
              { List<string> bb_trk = mt.GetSubTags("b");
                if (bb_trk.Count >= 2)
                { string aa_trk = mt.GetSubTag("c") + " ";
                  string cc_trk = aa_trk + bb_trk[0] + " - " + aa_trk + bb_trk[1];
                  sSimT = tt.MT(sSimT, cc_trk, " ");
                }
              }
              else
                if (mt.Ind2 == "3")
                { sSimT = mt.GetSubTag("c");
                  sSimT = tt.MT(sSimT, mt.GetSubTag("b"), " ");
                }
          if (bFlag) sSimT = tt.MT(sSimT, mt.GetSubTag("a"), " ");
          sSimT = tt.MT(sSimT, mt.GetSubTag("d"), ", ");
          if (!tt.IsEmpty(sSimT))
          { if (first) sSimT = "(" + sSimT + ")";
          }
          first = true;
          res = tt.MT(res, sSimT, " ");
        }
      }
    }
    return res;
  }

  //--------------------------------------------
  // Подсчет авторов
  // full - полное библиографическое описание
  public void CountAuthors(bool full = true, bool inverse = false)
  { aAuth.Clear();

    // Works like DefAuths but passes inverse through and applies the collective-author options.
    // firstAuth comes from GetFirstAuthor first.
    firstAuth = GetFirstAuthor(ShowFullAuthName, inverse);
    // сначала выбираем всех авторов n00 полей
    List<MarcTag> lst;
    string px = mf.URT("100 700", "700 701");
    lst = Rec.GetTags( px );
    foreach (MarcTag mt in lst)
    { if ( !mf.MARC21 || tt.IsEmpty(mt.GetSubTag('e')) )
      { string s = GetAuthor(mt, ShowFullAuthName, inverse);
        if ( !tt.IsEmpty(s) ) aAuth.Add(s);
      }
    }
    // Corporate bodies are considered only when no personal author was found; the MARC21 130
    // fallback below is skipped in that case.
    if (aAuth.Count != 0) return;
    // затем выбираем n10 и n11.
    if (mf.RUSMARC) lst = Rec.GetTags("710 711");
    else { lst = Rec.GetTags("110 710"); if ( lst.Count == 0 ) lst = Rec.GetTags("111 711"); }
    // j counts corporate fields. After the first one, even when its $a was empty, firstAuth
    // becomes the list so far when full or TitleCollAuth, and unless RespCollAuth is set the list
    // is cleared and the loop stops. Example: full true, RespCollAuth false, 710 a="Union" gives
    // firstAuth "Union" and an empty aAuth.
    int j = 0;
    foreach (MarcTag mtt in lst)
    { string s = mtt.GetSubTag('a');
      string ss = s;
      if (!tt.IsEmpty(s))
      { bool f = s.IndexOfAny("«»\"".ToCharArray()) < 0;
        s = mtt.GetSubTag('b');
        if (!tt.IsEmpty(s)) ss += f ? ". " + s : ", " + s;

       // RUSMARC 710 $h is added after ". ", before the parenthesised qualifiers.
       if (mf.RUSMARC && mtt.Code == "710")
       { s = mtt.GetSubTag('h');
         if (tt.IsOn(s))
	       ss += ". " + s;
       }

        List<string> ssup = new List<string>();
        string oblk = mf.URT("ndc", "cdfe");
        for (int k=0; k<oblk.Length; k++)
        { s = mtt.GetSubTag(oblk[k]);
          if (!tt.IsEmpty(s)) ssup.Add(s);
        }
        if (ssup.Count > 0) ss += " (" + tt.ToStr(ssup, "; ") + ")";
        this.aAuth.Add(ss);
      }
      if( j++ == 0 )
        { if (full || TitleCollAuth) this.firstAuth = tt.ToStr(this.aAuth, ", ");
          if ( !RespCollAuth ) { this.aAuth.Clear(); break; }
        }
    }
    // если не нашли 710 и 111 (MARC21), тогда выбираем 130
    if (mf.MARC21)
    { string s = Rec.GetSubTag("130a");
      // если поле 130 есть вместо 1XX
      if ( !tt.IsEmpty(s)
        && tt.IsEmpty(firstAuth)
         ) firstAuth = s;
    }
  }
  #endregion Формирование составных элементов библиографической записи

  #region "Под капотом"
  public bool IsAnalit()
  { bool b = "abce".IndexOf(docType) >= 0;
    return b || Rec.BibLevel == "a";
  }

  //---------------------------------------------
  // Подготовка библиографического описания
  // для периодических изданий и серий
  // prms - параметры генерации библ. описания
  public List<string> GetArticleArray(string prms="")
  { List<string> res = new List<string>();
    // prms is searched for the words "bold" and "annotation". Each lower-level record gets one
    // short article line, optionally followed by its annotation after "<br>".
    bool bb = prms.IndexOf("bold") >= 0;
    bool annotation = prms.IndexOf("annotation") >= 0;
    List<MarcRecord> recs = Rec.GetLowDocs();
    foreach (MarcRecord rec in recs)
	{ Biblio aux = new Biblio(rec);
      string s = aux.GetPeriodicalArticleBiblio(bb);
      if (annotation) s = tt.MT(s, aux.GetAnnot(), _T("<br>"));
      res.Add( s );
	}
    return res;
  }

  //----------------------------------------
  // Подготовка обложки для книги.
  // full - получить полное библиографическое описание
  //----------------------------------------
  public string GetMono(bool full)
  { this.full = full;
    // Sets this.full first, because the title area and the later area methods read that field. The
    // title area gets the sp3 indent only when it is not empty.
    string s = tt.CT(OblZaglAndSvedObOtv(), sp3, "");
    if ( full ) s += tt.CT(OblIzdanie(), Biblio.msep);
    // Returns an empty string when neither a title area nor an edition was produced.
    if (tt.IsEmpty(s)) return s;
    if ( full )
    { s += tt.CT(OblSpecSved(), Biblio.msep);
      s += tt.CT(OblPubl(), Biblio.msep);
    }
    if ( full )
    { s += tt.CT(OblFizKharact(), Biblio.msep);
      s += tt.CT(OblSeria(), Biblio.msep);
      s += tt.CT(OblPrim(), Biblio.msep);
      s += tt.CT(OblStandartNomer(), Biblio.msep);
      // A RUSMARC book review reference, when present, is the last area.
      s += tt.CT( BookReview(), msep );
    }
    // The final period and duplicate cleanup are applied once, to the whole description.
    s = AdjustBiblioText(s);
    return s;
  }

  //----------------------------------------
  // Подготовка обложки для статьи.
  // full - получить полное библиографическое описание
  //----------------------------------------
  public string GetArticle(bool full)
  { this.full = full;
    // Starts like GetMono, but the host-document identification follows after br rather than the
    // area separator.
    string s = tt.CT(OblZaglAndSvedObOtv(), sp3, "");
    if (tt.IsEmpty(s)) return s;
    s += tt.CT(OblIdentifDocument(), br, "");
    s += tt.CT(OblIzdanie(), Biblio.msep);
    s += tt.CT(OblPrim(), Biblio.msep);
    s += tt.CT(OblFizKharact(), Biblio.msep);
    s += tt.CT(BookReview(), msep);
    s = AdjustBiblioText(s);
    return s;
  }

  //----------------------------------------
  // Формат обложки 3 (идентификация документа)
  public string OblIdentifDocument()
  { string s = "";
    // MARC21 formats each 773 as "author. title - place - parts - (series)" and separates several
    // hosts with " ; ".
    if (mf.MARC21)
    { List<MarcTag> lst = Rec.GetTags("773");
      foreach (MarcTag mt in lst)
      { string s1 = mt.GetSubTag('a');
        if (!tt.IsEmpty(s1))
        { s1 += ".";
          s1 = s1.Replace("..", ".");
        }
        s1 = tt.MT(s1, mt.GetSubTag('t'), "  ");
        s1 = tt.MT(s1, mt.GetSubTag('d'), Biblio.msep);
        s1 = tt.MT(s1, mt.GetSubTags("g", Biblio.s_semc), Biblio.msep);
        string s2 = tt.CT(mt.GetSubTag('k'), "(", ")");
        s1 = tt.MT(s1, s2, Biblio.msep);
        s = tt.MT(s, s1, s_semc);
      }
    }
    else
    if (docType == "a")
    { MarcRecord rec463 = Rec.LinkTagToRec("463");
      if (!rec463.IsEmpty())
      { Biblio aux = new Biblio(rec463);
        string ss = aux.GetBiblioForIdentifDocument_a();
        s = tt.MT(s, ss, Biblio.msep);
        rec463.GetSubTag("700a");
      }
    }
    else
    if (docType == "b")
    { MarcRecord rrec = Rec.LinkTagToRec("461");
      Biblio aux = new Biblio(rrec);
      if (!rrec.IsEmpty())
      { aux.bold = false;
        s = tt.MT(s, aux.Authors(ShowFullAuthName, false), Biblio.msep);
        s = tt.MT(s, aux.OblZaglAndSvedObOtv(), Biblio.msep);
        s += tt.CT(aux.OblIzdanie(), Biblio.msep);
        s += tt.CT(aux.OblSpecSved(), Biblio.msep);
        s = tt.MT(s, aux.OblPubl(), Biblio.msep);
      }
      List<MarcTag> lst = Rec.GetTags("463");
      foreach (MarcTag mt in lst)
      { MarcRecord lrec = mt.LinkTagToRec();
        if (!lrec.IsEmpty())
        { Biblio aux1 = new Biblio(lrec);
          aux1.bold = false;
          s = tt.MT(s, aux1.Authors(ShowFullAuthName, false), Biblio.msep);
          s = tt.MT(s, aux1.OblPubl(), Biblio.msep);
          s = tt.MT(s, aux1.OblZaglAndSvedObOtv(), Biblio.msep);
          s += tt.CT(aux1.OblIzdanie(), Biblio.msep);
          s += tt.CT(aux1.OblSpecSved(), Biblio.msep);
          s += tt.CT(lrec.GetSubTag("200v"), Biblio.msep);
        }
      }
      if (!rrec.IsEmpty())
      { s = tt.MT(s, aux.OblSeria(), Biblio.msep);
        s = tt.MT(s, aux.OblPrim(), Biblio.msep);
        s = tt.MT(s, aux.OblStandartNomer(), Biblio.msep);
      }
    }
    else
    if (docType == "c")
    { MarcRecord rrec = Rec.LinkTagToRec("461");
      if (!rrec.IsEmpty())
      { s = rrec.GetSubTags("200a", Biblio.s_semc);
        s += tt.CT(rrec.GetSubTag("200d"), " = ");
        s += tt.CT(rrec.GetSubTags("200e", Biblio.s_colon), Biblio.s_colon);
        Biblio aux1 = new Biblio(rrec);
        string ss = aux1.OblPubl();
        s = tt.MT(s, ss, Biblio.msep);
        s += tt.CT(rrec.GetSubTag("200v"), Biblio.msep);
      }
      rrec = Rec.LinkTagToRec("463");
      if (!rrec.IsEmpty())
      { s = tt.MT(s, rrec.GetSubTag("200a"), Biblio.msep);
        s = tt.MT(s, rrec.GetSubTag("200v"), Biblio.msep);
      }
    }
    // The whole identification gets the "// " prefix; other document types give no text.
    s = tt.CT(s, "// ");
    return s;
  }

  //------------------------------------------
  // Формирует биб. запись для
  // обложки 3 (идентификация документа)
  // docType = a
  private string GetBiblioForIdentifDocument_a()
  { string s = "";
    // Switches emphasis off on this instance for good; OblIdentifDocument creates the instance for
    // this single call.
    bold = false;
    s = Authors(ShowFullAuthName, false);
    s = tt.MT(s, OblZaglAndSvedObOtv(), " ");
    s += tt.CT(OblIzdanie(), Biblio.msep);
    s += tt.CT(OblSpecSved(), Biblio.msep);
    s = tt.MT(s, OblPubl(), Biblio.msep);
    s += tt.CT(Rec.GetSubTag("200v"), Biblio.msep);
    s += tt.CT(OblSeria(), Biblio.msep);
    s += tt.CT(OblPrim(), Biblio.msep);
    s += tt.CT(OblStandartNomer(), Biblio.msep);
    s = AdjustBiblioText(s);
    return s;
  }

  //-----------------------------------------
  // Формирует строку авторов
  public string Authors(bool fullName, bool invert)
  { List<string> ss_l = new List<string>();
    // Unlike DefAuths, a field with $e is skipped in both formats.
    List<MarcTag> lst = Rec.GetTags( mf.URT("100 700", "700 701") );
    foreach (MarcTag mt in lst)
    { if (tt.IsEmpty(mt.GetSubTag('e')))
      { string s = GetAuthor(mt, fullName, invert);
        if (!tt.IsEmpty(s)) ss_l.Add(s);
      }
    }
    return tt.ToStr(ss_l, ", ");
  }


  private string GetPeriodicalArticleBiblio(bool bold)
  { string s = GetAuthorsForSvedObOtv();
    s = tt.CT(s, "", ".");
    if (bold) s = tt.CT(s, bh, bt);
    s = tt.MT(s, OblZaglAndSvedObOtv(false), "  ");
    s = tt.MT(s, GetPages(), msep);
    s = tt.CT(s, "", ".");
    return s.Replace("..", ".");
  }

  //-------------------------------------
  // Формирует аннотацию статьи или газеты
  public string GetAnnot()
  { string s = Rec.GetSubTags(mf.URT("520a","330a"), " ");
    return s;
  }

  //-------------------------------------
  // Формирует строку авторов для области 2
  public string GetAuthorsForSvedObOtv()
  { CountAuthors( ShowFullAuthName, true );
    // Recomputes the list with inverted names; four or more authors collapse to the first one plus
    // " [и др.]". Example: five names give "J. Smith [и др.]".
    string s = tt.ToStr( aAuth, ", ");
    int i = aAuth.Count();
    if (i >= 4) s = aAuth[0] + " [и др.]";
    return s;
  }

  //-----------------------------------
  // Выбирает страницы
  public string GetPages()
  { string s = "";
    // RUSMARC takes the first linked 463 200$v; MARC21 takes 773$g.
    if (mf.RUSMARC)
    { List<string> ss_l = Rec.GetAllLinkedSubTags("463200v");
      if (ss_l.Count > 0)
        s = ss_l[0];
    }
    else
      s = Rec.GetSubTag("773g");
    return s;
  }

  //-------------------------------------------------------
  // Определение, нужно ли вставлять запятую после фамилии
  public string GetComma( MarcTag mt )
  {
   // Returns "," only when the setting is on, the name-form indicator (RUSMARC Ind2, MARC21 Ind1)
   // is "1", $a has no comma past its first character, and forenames exist: RUSMARC $b or $g,
   // MARC21 a second word in $a as found by tt.Div2.
   if ( !PutCommaAfterFamily ) return "";
   string c = mf.RUSMARC? mt.Ind2 : mt.Ind1;
   if ( c != Biblio._T("1") ) return "";
   if ( mt.GetSubTag("a").IndexOf(',') > 0 ) return "";
   if ( mf.RUSMARC && mt.GetSubTags("bg").Count() == 0 ) return "";
   if ( mf.MARC21 && tt.IsOff(tt.Div2(mt.GetSubTag('a')," ")) ) return "";
   return ",";
  }

  public string PutAuthorComma(string val, MarcTag mt)
  {
   // Same gate as GetComma, but works on an already formatted string and inserts ", " after its
   // first space-separated word.
   if ( !PutCommaAfterFamily ) return val;
   string c = mf.RUSMARC? mt.Ind2 : mt.Ind1;
   if ( c != Biblio._T("1") ) return val;
   if ( val.IndexOf(',') > 0 ) return val;
   KeyValue kv = tt.Div(val, " ", false, false);
   if ( tt.IsOn(kv.Value) ) return kv.Key + ", " + kv.Value;
   return val;
  }

  //--------------------------------------------------
  // возвращает рецензию на произведение 470 (RUSMARC)
  public string BookReview()
  { string res = "";
    // For a RUSMARC 470 link, the reviewed work's description produced by the linked record's
    // GetBiblio is prefixed with "Рец. на кн.: ".
    if ( mf.RUSMARC && !Rec.GetTag("470").IsEmpty() )
    {
     MarcRecord rec = Rec.LinkTagToRec("470");
     res = "Рец. на кн.: " + rec.GetBiblio(true, false, false);
    }
    return res;
  }

  //--------------------------------------------------
  // формирует заглавие файла
  public string GetDocTitle( int maxLen=0 )
  { string s = GetFirstAuthor(false, false);
    // First author (short form, not inverted) and heading, capped at 255 characters as 252 plus
    // "...", then the publisher after the area separator.
    s = tt.Append(s, GetHeading(), " ");
    if ( s.Length > 255 ) s = s.Substring(0,252)+"...";
    s = tt.Append(s, Rec.GetSubTag(mf.URT("260b","210c")), Biblio.msep);
    // With maxLen above zero, longer text is cut to maxLen-3 characters plus "...". Example:
    // maxLen 20 and 30 characters give 17 characters plus "..."; maxLen 2 clamps the cut to 0 and
    // gives "...".
    if ( maxLen > 0 ) { if ( s.Length > maxLen ) s = s.Substring(0, Math.Max(0, maxLen-3))+"..."; }
    return s;
  }
  #endregion "Под капотом"
 }
}
