/*
 * Converts one MARC record between two formats in either direction and builds a fresh output
 * record from the input. A true flag reads an 008 control field and writes 100/101/102/105 coded
 * data; a false flag goes the other way. DoConvert sets the shared fields (direction, active
 * table, source and target records), maps record type and level, then runs a pre-pass that
 * rewrites linked-record and title structures. It then walks every source tag and dispatches it
 * through an XML-loaded table, and finishes with a post-pass and a sort. The table text for the
 * current tag sits in TagParam, which the per-tag methods strip of its leading '!' before calling
 * TransferTag, so it must be set before any of them runs. The pre-pass deletes tags and subfields
 * from the input, so the caller's record is changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvvoRix {
  /// <summary>
  /// All per-call state lives in instance fields, and each DoConvert call overwrites them, so one
  /// conversion must finish before the same object starts another.
  /// </summary>
  public class MarcConverter {
    /// <summary>
    /// Input record. Every converter reads it, and the pre-pass also edits it, deleting data it has
    /// already handled so the tag loop does not convert that data again.
    /// </summary>
    private MarcRecord RecFrom;
    /// <summary>
    /// Output record of the current call. Helpers add to it directly unless a separate target
    /// record is passed in.
    /// </summary>
    private MarcRecord RecTo;
    /// <summary>
    /// Direction flag. True uses qURConverter and turns 008 into coded 1XX data; false uses
    /// qRUConverter and builds 008 through Make008.
    /// </summary>
    private bool u2r;
    /// <summary>Таг-параметр для конвертирования по XConverter.xml</summary>
    private string TagParam;
    /// <summary>
    /// Shared by all instances and loaded once, by the first constructor call.
    /// </summary>
    public static QData qRUConverter { get; set; }
    public static QData qURConverter { get; set; }
    /// <summary>
    /// Active table for the current call, chosen by DoConvert from the two static tables.
    /// </summary>
    public QData qConverter { get; set; }
    #region ==================== Методы
    public MarcConverter() {
      if (qRUConverter == null) {
        // Only qRUConverter is tested, so both files are read together on first construction and
        // reused from then on.
        qRUConverter = QData.LoadFromXFile("RUConverter.xml", "conv", "InnerText", false);
        qURConverter = QData.LoadFromXFile("URConverter.xml", "conv", "InnerText", false);
      }
    }
    /// <summary>
    /// Управляющий метод конвертирования
    /// </summary>
    /// <param name="rec">Записи</param>
    /// <param name="bToRusMarc">Направление конвертирования</param>
    /// <returns></returns>
    public MarcRecord DoConvert(MarcRecord rec, bool bToRusMarc = true) {
      // Direction and table are stored first because every later step reads u2r and qConverter:
      // type mapping, 008 handling and table lookups.
      u2r = bToRusMarc;
      qConverter = u2r ? qURConverter : qRUConverter;
      RecFrom = rec;
      // Only DocId is carried over. Everything else reaches the output through tag additions and
      // is ordered by the sort at the end.
      RecTo = new MarcRecord();
      RecTo.DocId = RecFrom.DocId;
      CopyRecTypeAndBibLevel();
      // In the false direction 008 is built from 100, 105 and 102 before the loop runs. In the
      // true direction 008 is handled inside the loop instead.
      if (!u2r) {
        // Формирование нового поля 008
        Make008();
      }
      // Must run before the tag loop, because it deletes source data such as 245$a, 200, 461 or
      // 773 that the loop would otherwise convert a second time.
      PreConvertAnalizer();
      foreach (MarcTag mt in RecFrom) {
        // In the true direction 008 goes to Us2Rus008 and is never looked up in the table.
        if (u2r && mt.Code == "008") {
          Us2Rus008(mt);
          continue;
        }
        TagParam = qConverter.FindRow("tag", mt.Code).AsString("tdata");
        // TagParam[0] is read only after the empty test has passed. For tag 200 in the false
        // direction, an entry starting with '!' ends up in Rus2Us200.
        if (tt.IsEmpty(TagParam)) {
          // Конвертация по умолчанию
          ConvertDefault(mt);
        } else if (TagParam[0] != '!') {
          // Конвертация по таблице
          TransferTag(mt);
        } else {
          // Конвертация функцией
          CallFunc(mt);
        }
      }
     
      // Adds cataloguing-source 801 tags, and only in the true direction.
      PostConvertAnalizer();

      // Sorting makes the output order independent of the order in which the pre-pass, the loop
      // and the post-pass added tags.
      RecTo.SortTags();
      return RecTo;
    }
    /// <summary>
    /// Формироание типа записи и уровня полноты
    /// </summary>
    public void CopyRecTypeAndBibLevel() {
      if (u2r) {
        // The first character of RecType is mapped by position between "tmp" and "blm": t↔b, m↔l,
        // p↔m. Example: "m" in the true direction gives "l". A character not in the list keeps the
        // whole original RecType. RecType must not be empty, since [0] is read.
        int x = "tmp".IndexOf(RecFrom.RecType[0]);
        RecTo.RecType = x < 0 ? RecFrom.RecType : "blm"[x].ToString();
      } else {
        int x = "blm".IndexOf(RecFrom.RecType[0]);
        RecTo.RecType = x < 0 ? RecFrom.RecType : "tmp"[x].ToString();
      }
      RecTo.BibLevel = RecFrom.BibLevel;
      // Only the true direction folds levels, b to a and d to c; all other levels pass through
      // unchanged.
      if (u2r) {
        if (RecTo.BibLevel == "b") RecTo.BibLevel = "a";
        else
        if (RecTo.BibLevel == "d") RecTo.BibLevel = "c";
      }
    }
    /// <summary>
    /// Форамирование поля 0080 для UNIMARC
    /// </summary>
    public void Make008() {
      // Builds a 40-character 008 starting from blanks. Each source value is padded with 40 spaces
      // before it is indexed, so a short or empty subfield yields blanks rather than index errors
      // at the positions read below.
      string data = new string(' ', 40);
      char[] dt = data.ToCharArray();
      string sReadyData = RecFrom.GetSubTag("100a");
      if (!tt.IsEmpty(sReadyData)) {
        // 100$a positions map into 008 as follows: 2-7 → 0-5, 9-12 → 7-10, 13-16 → 11-14 and 22-24
        // → 35-37. Char 8 becomes the date type at position 6: d→s, e→r, anything else is copied.
        char[] oldData = (sReadyData + data).ToCharArray();
        Array.ConstrainedCopy(oldData, 2, dt, 0, 6); // date1-2
        switch (oldData[8]) {
          case 'd': dt[6] = 's'; break; // date type
          case 'e': dt[6] = 'r'; break; // date type
          default: dt[6] = oldData[8]; break; // date type
        }
        Array.ConstrainedCopy(oldData, 9, dt, 7, 4); // date 2
        Array.ConstrainedCopy(oldData, 13, dt, 11, 4); // date 2
        // The string is read as source/target pairs: a→c, b→a, c→b, d→d, e→j, k→f, m→g. Char 17 of
        // 100$a selects the value for position 22; an unmatched char leaves 22 blank.
        char[] lng = "acbacbddejkfmg".ToCharArray();
        for (int i = 0; i < lng.Length; i += 2) {
          if (oldData[17] == lng[i]) {
            dt[22] = lng[i + 1];
            break;
          }
        }

        //  published//edition
        dt[38] = oldData[21] == '0' ? ' ' : 'd';
        Array.ConstrainedCopy(oldData, 22, dt, 35, 3); // lang
      }
      sReadyData = RecFrom.GetSubTag("105a");
      if (!tt.IsEmpty(sReadyData)) {
        // 105$a is copied in blocks: 0-3 → 18-21, 4-7 → 24-27, 8-10 → 29-31. Char 11 'y' gives '0'
        // at 33, anything else '1'. Char 12 'y' gives a blank at 34, anything else is copied.
        char[] oldData = (sReadyData + data).ToCharArray();
        //sf a — ind I     0 - It doesn't contain illustrations or other counterpart numerical materials 
        //                      (including tables, diagrams, etc.); 
        //                  1 - It contains illustrations or other counterpart numerical material.
        Array.ConstrainedCopy(oldData, 0, dt, 18, 4); // illustrations
        Array.ConstrainedCopy(oldData, 4, dt, 24, 4); // pagination
        Array.ConstrainedCopy(oldData, 8, dt, 29, 3); // sity of pages
        dt[33] = oldData[11] == 'y' ? '0' : '1'; // format
        dt[34] = oldData[12] == 'y' ? ' ' : oldData[12]; // type
        // Char 20 of 105$a selects position 28, for example 'b' gives 'a'. An unlisted character
        // leaves 28 blank.
        switch (oldData[20]) { // type of modification
          case 'a': dt[28] = 'f'; break;
          case 'b': dt[28] = 'a'; break;
          case 'c': dt[28] = 's'; break;
          case 'd': dt[28] = 'l'; break;
          case 'e': dt[28] = 'c'; break;
          case 'f': dt[28] = 'i'; break;
          case 'g': dt[28] = 'o'; break;
          case 'h': dt[28] = 'u'; break;
          case 'u': dt[28] = 'u'; break;
          case 'y': dt[28] = ' '; break;
          case 'z': dt[28] = 'z'; break;
        }
      }
      sReadyData = RecFrom.GetSubTag("102a");
      // Only a 102$a of two or more characters is used. One padding blank is appended, so a
      // two-letter code fills 15-17 as the code plus a blank.
      if (sReadyData.Length >= 2) {
        char[] oldData = (sReadyData + ' ').ToCharArray();
        Array.ConstrainedCopy(oldData, 0, dt, 15, 3); // cntry
      }
      // Position 39 is always 'u'. The result is stored as subfield 0 of tag 008 through the
      // "0080" code, using the same tag-plus-subfield form as "100a".
      dt[39] = 'u'; // cataloguing source : unknown
      RecTo.SetSubTag("0080", new string(dt));
    }
    /// <summary>
    /// Анализатор ПЕРЕД конвертированием
    /// </summary>
    public void PreConvertAnalizer() {
      // Эти проверки нужно выполенять родьше других действий по конвертированию записей
      if (u2r) {
        // Перенос 740 в 245
        for (; ; ) {
          // Each pass needs at least one 740 and a 245$a. It moves that 245$a into 200$a, then
          // moves every 740 $a out of its tag into the same 200 as further $a values. Each pass
          // consumes a 245$a, so the loop ends when none is left or no 740 remains.
          List<MarcTag> mtl = RecFrom.GetTags("740");
          if (mtl.Count == 0) break;
          string s = RecFrom.GetSubTag("245a");
          if (tt.IsEmpty(s)) break;
          RecFrom.DeleteSubTag("245a");
          RecTo.SetSubTag("200a", s);
          MarcTag mt200 = RecTo.GetTag("200");
          foreach (MarcTag i in mtl) {
            string s1 = i.GetAndRemove("a");
            if (!String.IsNullOrEmpty(s1))
              mt200.Add("a", s1);
          }
        }
        // Перенос информации о параллельном заглавии во второй инд. завписи
        List<MarcTag> mtlAll = RecFrom.GetTags("700");
        // Runs only when some 700 carries $t. Every 700 that has both $a and $t becomes a 423 link
        // tag, and those two subfields are then removed from it.
        if (mtlAll.FindIndex(x => tt.IsOn(x.GetSubTag("t"))) >= 0) {
          // Существует 700 t параллельного заглавия
          MarcTag mtlInd2 = null;
          int iInd2Pos = 0;
          foreach (MarcTag i in mtlAll) {
            string sAut = i.GetSubTag("a");
            string sT = i.GetSubTag("t");
            if (!tt.IsEmpty(sAut) && !tt.IsEmpty(sT)) {
              // Single-string Add calls pass the subfield code as the first character, as
              // SplitAuthor's output does. A "1" value holds a three-character tag code plus two
              // indicators, the layout LoadFrom4XX parses, so "12001 " embeds tag 200 with
              // indicators "1 ".
              MarcTag mt = new MarcTag("423");
              mt.Inds = " 0";
              mt.Add("12001 ");
              mt.Add("a", sT);
              // iInd2Pos marks the slot just after the embedded title $a. The 245 subfields taken
              // below are inserted there, ahead of the embedded 700.
              iInd2Pos = mt.Count();
              // ind2
              string sInd2 = i.Ind2;
              string sInd1 = i.Ind1;
              // The embedded 700 gets the source ind2 followed by ind1, with ind2 1 written as 0
              // and 3 written as 1; other values pass through unchanged.
              if (sInd2 == "1") sInd2 = "0";
              else if (sInd2 == "3") sInd2 = "1";
              mt.Add("1700" + sInd2 + sInd1); // заголовок 2-й записи
              //добавление автора 2 записи
              List<string> fields = SplitAuthor(i);
              foreach (string s in fields)
                mt.Add(s);

              RecTo.AddTag(mt);
              // Only the last 423 built is kept, so all 245 subfields moved below go into that
              // one.
              mtlInd2 = mt;
              i.Remove("a");
              i.Remove("t");
            }
          }
          // Travelling the code and subtag list of tag 200
          MarcTag mt200 = RecFrom.GetTag("245");
          // The 245 table entry is reused as a list of source/target subfield pairs: a leading '!'
          // and the three-character code are skipped, and every "aa" is dropped. Example:
          // "!245aabbcf" becomes "bbcf", so 245$b goes in as $b and 245$c as $f.
          string s200 = qConverter.FindRow("tag", "245").AsString("tdata");
          if (s200.Length >= 5 && !mt200.IsEmpty()) {
            int delta = s200[0] == '!' ? 1 : 0;
            s200 = s200.Substring(delta + 3);
            s200 = s200.Replace("aa", ""); // so responcibility should be the same
            // GetAndRemove runs before the null test, so the listed 245 subfields are removed even
            // when no 423 was built. The iInd2Pos++ keeps the inserted values in their original
            // order.
            for (int i = 0; i + 1 < s200.Length; i += 2) {
              string sAut = mt200.GetAndRemove(s200[i].ToString());
              if (!tt.IsEmpty(sAut) && mtlInd2 != null)
                // Insert field content into first loc
                mtlInd2.Insert(iInd2Pos++, new MarcSubtag(s200[i + 1] + sAut));
            }
          }
        }
        // A 901$t of "n" marks an analytic record. The host described by 773 is rebuilt as a
        // separate record, attached as a 461 link, and the return ends the pre-pass.
        if (RecFrom.GetSubTag("901t") == "n") {
          // Конвертация анализа (параметры) - ЭТО НЕ ПРАВИЛЬНО
          int x100 = tt.ToInt(tt.IsOn(RecFrom.GetSubTag("100a")));
          MarcRecord recTo = new MarcRecord();
          MarcTag mt773 = RecFrom.GetTag("773");
          // 773$a, when present, is moved into a new 100 and converted into the host record.
          // Otherwise the source 100 and every 700 are taken out and converted there instead of
          // into the main record. TagParam is set before each call because those methods read and
          // trim it.
          if (tt.IsOn(mt773.GetSubTag("a"))) {
            MarcTag mt1 = new MarcTag("100");
            mt1.Add(mt773.DeleteSubtag("a"));
            TagParam = qConverter.FindRow("tag", "100").AsString("tdata");
            Us2Rus100(mt1, recTo);
          } else if (x100 > 0) {
            MarcTag mt1 = RecFrom.DeleteTag("100");
            TagParam = qConverter.FindRow("tag", "100").AsString("tdata");
            Us2Rus100(mt1, recTo);

            List<MarcTag> mtlAll1 = RecFrom.GetTags("700");
            foreach (MarcTag mt in mtlAll1) {
              TagParam = qConverter.FindRow("tag", "700").AsString("tdata");
              Us2Rus700(mt, recTo);
            }
            RecFrom.DeleteTags("700");
          }
          // Заглавные данные
          string s773t = mt773.GetSubTag('t');
          MarcTag mt200 = recTo.GetOrAddTag("200");
          // 773$t is split with the separators ':', '/', '[' and ';' into host 200 $a, $b, $e, $f
          // and $g. 773 $g, $d, $k and $z then feed 200$v, 210, 225$a and 010$a.
          string s248 = tt.Div1(s773t, ":/", true, true).Trim();
          KeyValue kv = tt.Div(s248, "[", true, false);
          mt200.SetSubTag("a", kv.Key);
          if (tt.IsOn(kv.Value))
            mt200.SetSubTag("b", "[" + kv.Value);

          List<string> lse = tt.ToList(tt.Div1(tt.Div2(s773t, ":", false, false).Trim(), "/", false, false), ":", true, true);
          lse.ForEach(x => mt200.Add('e', x));

          kv = tt.Div(tt.Div2(s773t, "/", false, false), ";", true, false);
          mt200.Add('f', kv.Key, true);
          mt200.Add('g', kv.Value, true);
          // версия или номер гос. регистрации
          mt200.Add('v', mt773.GetSubTag('g'));
          // Выходные данные
          MarcTag mt210 = recTo.GetOrAddTag("210");
          string s260 = mt773.GetSubTag('d');
          mt210.Add('a', tt.Div1(s260, ":", false, false));
          kv = tt.Div(tt.Div2(s260, ":", false, false), ",", true, false);
          mt210.Add('c', kv.Key, true);
          mt210.Add('d', kv.Value, true);
          //Серия
          recTo.SetSubTag("225a", mt773.GetSubTag('k'));
          // ISBN
          recTo.SetSubTag("010a", mt773.GetSubTag('z'));

          RecFrom.Remove(mt773);

          // The host record enters the output as a 461 link built by ToLinkTag, and the 773 has
          // already been removed from the source.
          RecTo.Add(recTo.ToLinkTag("461"));
          return;
        }
      } else {
        // Конвертация анализов (домены) - не правильно
        if (RecFrom.GetSubTag("901t") == "n") {
          // False direction, analytic record: the 461 link is expanded into a record and condensed
          // into one 773 in the output. The 461 is deleted at the end so the loop does not convert
          // it.
          MarcRecord mr461 = RecFrom.LinkTagToRec("461");
          MarcTag mt200 = mr461.GetTag("200");
          MarcTag mt773 = RecTo.GetOrAddTag("773");
          // Выбор 100

          if (tt.IsOn(mr461.GetSubTag("700a")) && tt.IsOff(mr461.GetSubTag("701a"))) {
            // A lone 700 is converted into a scratch record only so that its 100$a can be read
            // back as 773$a. When both 700 and 701 exist, both are converted straight into the
            // output, since a null target means RecTo in TransferTag. A 710$a goes to 110$a.
            TagParam = qConverter.FindRow("tag", "700").AsString("tdata");
            MarcRecord mr = new MarcRecord();
            Rus2Us700(mr461.GetTag("700"), mr);
            mt773.Add('a', mr.GetSubTag("100a"), true);

          } else if (tt.IsOn(mr461.GetSubTag("700a")) && tt.IsOn(mr461.GetSubTag("701a"))) {
            TagParam = qConverter.FindRow("tag", "700").AsString("tdata");
            Rus2Us700(mr461.GetTag("700"), null);
            TagParam = qConverter.FindRow("tag", "701").AsString("tdata");
            Rus2Us701(mr461.GetTag("701"), null);

          } else if (tt.IsOn(mr461.GetSubTag("710a"))) {
            RecTo.SetSubTag("110a", mr461.GetSubTag("710a"));
          }
          // Формирование 773 t
          mt773.Add('t', tt.MT(mt200.GetSubTag("a"), mt200.GetSubTag("b"), " "));
          mt773.Add('g', mt200.GetSubTag("v"), true);
          MarcSubtag mst773t = mt773.GetMarcSubTag('t');
          List<string> lse = mt200.GetSubTags("e");
          lse.ForEach(x => mst773t.Val = tt.Append(mst773t.Val, x, " : "));
          mst773t.Val = tt.Append(mst773t.Val, tt.MT(mt200.GetSubTag("f"), mt200.GetSubTag("g"), "; "), " / ");
          // Cоставление выходных данных
          mr461.GetTags("210").ForEach(mt => mt773.Add('d', tt.Append(tt.Append(tt.ToStr(mt.GetSubTags("a"), "; "), tt.ToStr(mt.GetSubTags("c"), " : "), " : "), tt.ToStr(mt.GetSubTags("d"), ", "), ", ")));
          // Формирование серии
          List<MarcTag> lsMT = mr461.GetTags("225");
          // Each host 225 becomes one 773$k, assembled from its subfields in a fixed order with
          // the separators shown.
          foreach (MarcTag i in lsMT) {
            string s = tt.Append(tt.Append(tt.Append(tt.Append(tt.Append(tt.Append(tt.Append(i.GetSubTag("a"), i.GetSubTag("d"), " = "), i.GetSubTag("h"), ". "), i.GetSubTag("i"), ", "), tt.ToStr(i.GetSubTags("e"), " : "), " : "), tt.MT(i.GetSubTag("f"), i.GetSubTag("g"), "; "), " / "), i.GetSubTag("x"), ", "), i.GetSubTag("z"), "; ");
            mt773.Add('k', s, true);
          }
          // ISBN
          mt773.Add('z', mr461.GetSubTag("010a"), true);
          // Удаление связки
          RecFrom.DeleteTag("461");
        }
        // Перенос в 245
        List<string> l200a = RecFrom.GetAllSubTags("200a");
        // Runs only with two or more 200$a. The first becomes 245$a and each later one goes into a
        // tag of its own holding a single $a. All 200$a are then deleted, so Rus2Us200 sees none.
        if (l200a.Count > 1) {
          RecTo.SetSubTag("245a", l200a[0]);
          for (int i = 1; i < l200a.Count; i++) {
            MarcTag mt = new MarcTag("740a");
            mt.Add("a", l200a[i]);
            RecTo.AddTag(mt);
          }
          RecFrom.DeleteAllSubTags("200a");
        }
        // Перенос 423 в 245 и 700
        List<MarcRecord> lr461 = RecFrom.LinkTagsToRecList("423");
        // When 423 links exist, the record's own title (200$a joined with "; ", then $f and $g)
        // and each linked title are merged into one 245$a, and the source 200 is deleted.
        if (lr461.Count > 0) {
          string sFin = tt.ToStr(RecFrom.GetAllSubTags("200a"), "; ");
          sFin = tt.MT(sFin, RecFrom.GetSubTag("200f"), "/");
          sFin = tt.MT(sFin, RecFrom.GetSubTag("200g"), "; ");
          sFin = tt.CT(sFin, "", ". ");

          string sFin1 = "";
          foreach (MarcRecord rr in lr461) {
            string s1r = tt.ToStr(rr.GetAllSubTags("200a"), "; ");
            string s2r = tt.MT(s1r, rr.GetSubTag("200f"), "/");
            s2r = tt.MT(s2r, rr.GetSubTag("200g"), "; ");
            sFin1 = tt.MT(sFin1, s2r, ". ");
            // Перенос в 700
            Biblio bb = new Biblio(rr);
            MarcTag mtAuth = rr.GetTag("700");
            string sAuth;
            if (!mtAuth.IsEmpty()) {
              sAuth = bb.GetAuthor(mtAuth, true, false, false);
            } else {
              sAuth = rr.GetSubTag("200f");
              if (!tt.IsEmpty(sAuth)) {
                sAuth = sAuth.Replace("[", "");
                sAuth = sAuth.Replace("]", "");
              }
            }
            if (tt.IsOn(sAuth) || tt.IsOn(s1r)) {
              MarcTag mt = new MarcTag("700");
              if (tt.IsOn(sAuth))
                mt.Add("a", sAuth);
              if (tt.IsOn(s1r))
                mt.Add("t", s1r);
              RecTo.AddTag(mt);
            }
          }
          sFin += sFin1;
          RecTo.SetSubTag("245a", sFin);
          RecFrom.DeleteTag("200");
        }

        // Конвертация 4XX  - реализация для 461 - БУДЕТ НЕПРАВИЛЬНО для 463
        // Из группы сбора 4XX
        List<MarcRecord> l4XX = LoadFrom4XX("461");

        // Из UNIMARC
        List<MarcRecord> l4 = LoadFrom4XX("463");

        // Only the first 461 link is read. Its 200$a and 0010 become $t and $w of the first 773
        // built below.
        MarcRecord rec461 = null;
        string sTitle = "";
        string sLinkId = "";
        if (l4XX.Count > 0) {
          rec461 = l4XX[0];
          sTitle = rec461.GetSubTag("200a");
          sLinkId = rec461.GetSubTag("0010");
        }
        // Each 463 link becomes one 773, with 210$d as $d and 200$a plus 200$v as $g joined by " -
        // ". Example: "Proceedings" and "3" give $g "Proceedings - 3".
        for (int i = 0; i < l4.Count; i++) {
          MarcRecord rr = l4[i];
          MarcTag mt773 = new MarcTag("773");
          string sPlace = rr.GetSubTag("210d");
          if (tt.IsOn(sPlace)) {
            mt773.Add("d", sPlace);
          }
          string sTitle1 = rr.GetSubTag("200a");
          string sVol1 = rr.GetSubTag("200v");
          string sGraph = sTitle1;
          if (!tt.IsEmpty(sGraph) && !tt.IsEmpty(sVol1)) sGraph += " - ";
          sGraph += sVol1;
          if (!tt.IsEmpty(sGraph))
            mt773.Add("g", sGraph);
          if (i == 0) {
            if (!tt.IsEmpty(sTitle)) {
              mt773.Add("t", sTitle);
            }
            if (!tt.IsEmpty(sLinkId)) {
              mt773.Add("w", sLinkId);
            }
          }
          // A 773 that received no subfield is not added.
          if (mt773.Count > 0) {
            RecTo.AddTag(mt773);
          }
        }
      }
    }
    /// <summary>
    /// Returns subfield strings whose first character is the code, ready for single-string Add.
    /// Commas in 700$a become spaces and the first part is prefixed "a". The rest is prefixed "b"
    /// when it contains a period, otherwise "g". An empty $a gives an empty list.
    /// </summary>
    public List<string> SplitAuthor(MarcTag mt) {
      List<string> lsRes = new List<string>();
      string sAut = mt.GetSubTag("a");
      if (tt.IsEmpty(sAut)) return lsRes;
      sAut = sAut.Replace(',', ' ');
      string sAut1, sAut2;
      tt.Div(sAut, out sAut1, out sAut2, " ");
      lsRes.Add("a" + sAut1);
      string rc = "";
      if (!tt.IsEmpty(sAut2)) {
        rc = sAut2.IndexOf('.') >= 0 ? "b" : "g";
        lsRes.Add(rc + sAut2);
      }
      // $q is added under the same code as the rest of the name, and only when that code is not
      // "g".
      if (rc != "g") {
        string sCo = mt.GetSubTag("q");
        if (!tt.IsEmpty(sCo)) {
          lsRes.Add(rc + sCo);
        }
      }
      return lsRes;
    }
    /// <summary>
    /// Turns every tag with the given code into its own MarcRecord. A subfield "1" starts an
    /// embedded tag named by its first three characters, and the subfields after it belong to that
    /// tag until the next "1". Subfields before the first "1" are dropped. Each "1" value needs at
    /// least three characters.
    /// </summary>
    private List<MarcRecord> LoadFrom4XX(string tag) {
      List<MarcRecord> lres = new List<MarcRecord>();
      List<MarcTag> l461 = RecFrom.GetTags(tag);
      foreach (MarcTag t in l461) {
        MarcRecord reci = new MarcRecord();
        lres.Add(reci);
        MarcTag mto = null;
        foreach (MarcSubtag ss in t) {
          if (ss.Code == "1") {
            string ca = ss.Val.Substring(0, 3);
            mto = new MarcTag(ca);
            reci.AddTag(mto);
            // A control tag keeps the rest of the value as subfield 0. Any other tag takes
            // characters 3-4 as its indicators when they exist, so "2001 " gives tag 200 with
            // indicators "1 ".
            if (MarcTag.IsControlTag(ca, false)) {
              mto.Add("0", ss.Val.Substring(3));
            } else {
              if (ss.Val.Length >= 5) {
                mto.Inds = ss.Val.Substring(3, 2);
              }
            }
          } else if (mto != null)
            mto.Add(ss.Code, ss.Val);
        }
      }
      return lres;
    }
    /// <summary>
    /// Only an 008 of at least 40 characters is converted; a shorter one produces nothing. It
    /// yields a 100$a built from a 36-character template, plus 101 for language, 102 for country
    /// and 105 for physical description.
    /// </summary>
    private void Us2Rus008(MarcTag mt) {
      // UNIMARC-008
      string tf = mt.GetSubTag("0");
      if (tf.Length < 40) return;
      //RUSMARC - 008
      string code = tt.ToInt(tf.Substring(0, 2), 0) >= 30 ? "19" : "20"; // устарело
      char[] old = tf.ToCharArray();
      MarcTag mt1 = new MarcTag("100");

      // Template slots: 0-1 hold the century, 2-16 are overwritten from 008 chars 0-14, 20 holds
      // the modification code, 21 the flag from char 38, and 22-24 the language. All other slots
      // keep their template characters. Us2Rus066 relies on the 36-character length.
      string sTemplat = "20yymmdd         ||| 0   y0189    ca";
      char[] tt1 = sTemplat.ToCharArray();
      tt1[0] = code[0];
      tt1[1] = code[1];

      Array.ConstrainedCopy(old, 0, tt1, 2, 15); // dates
      // tt1[8] now holds 008 char 6, the date type. s becomes d and r becomes f, the reverse of
      // Make008.
      switch (tt1[8]) {
        case 's': tt1[8] = 'd'; break; // date type
        case 'r': tt1[8] = 'f'; break; // date type
      }
      // 008 char 28 selects position 20, and a blank becomes y. The chars t, n, p and r, and any
      // unlisted character, leave the template blank in place.
      switch (tf[28]) { // type of modification
        case 'a': tt1[20] = 'b'; break;
        case 'f': tt1[20] = 'a'; break;
        case 'l': tt1[20] = 'd'; break;
        case 'c': tt1[20] = 'e'; break;
        case 'i': tt1[20] = 'f'; break;
        case 'o': tt1[20] = 'g'; break;
        case 's': tt1[20] = 'c'; break;
        case 'z': tt1[20] = 'z'; break;
        case 'u': tt1[20] = 'h'; break;
        case 't': break;
        case 'n': break;
        case 'p': break;
        case 'r': break;
        case ' ': tt1[20] = 'y'; break;
      }
      switch (tf[38]) {
        case ' ': tt1[21] = '0'; break;
        case 'd': tt1[21] = '1'; break;
      }
      Array.ConstrainedCopy(old, 35, tt1, 22, 3); // lang
      mt1.Add("a", new string(tt1));
      RecTo.AddTag(mt1);
      // Код языка, только если нет в 041
      if (tt.IsEmpty(RecFrom.GetSubTag("041a"))) {
        string sLang = tf.Substring(35, 3);
        if (sLang != "   ") {
          mt1 = new MarcTag("101");
          mt1.Ind1 = "0";
          mt1.Add("a", sLang);
          RecTo.AddTag(mt1);
        }
      }
      // Страна публикации
      string sCntry = tf.Substring(15, 3);
      if (sCntry != "   ") {
        mt1 = new MarcTag("102");
        mt1.Add("a", sCntry);
        RecTo.AddTag(mt1);
      }
      // Сведения о физическом оформлении
      mt1 = new MarcTag("105");
      // 008 blocks 18-21, 24-27 and 29-31 go to 105$a 0-3, 4-7 and 8-10, the reverse of Make008.
      // Positions 11-12 keep the template "zy".
      string sDefault = "        000zy";
      char[] tt2 = sDefault.ToCharArray();
      Array.ConstrainedCopy(old, 18, tt2, 0, 4);
      Array.ConstrainedCopy(old, 24, tt2, 4, 4);
      Array.ConstrainedCopy(old, 29, tt2, 8, 3);

      mt1.Add("a", new string(tt2));
      RecTo.AddTag(mt1);
    }
    private void ConvertDefault(MarcTag mt) {
    }
    /// <summary>
    /// Перенос строки в полном соответствии с заданной схемой. Код назначения тот же самый,
    /// что и исходный.
    /// </summary>
    /// <param name="mtFrom">Исходное поле</param>
    /// <param name="mtTo">Поле, в которое нужно все перенести. Если не задано, то код берётся
    /// из схемы</param>
    /// <param name="TestExist">Не добавлять поле, если оно уже есть в записи</param>
    /// <param name="recTo">Запись, в которую все переносится</param>
    private void TransferTag(MarcTag mtFrom, MarcTag mtTo = null, bool TestExist = false, MarcRecord recTo = null) {
      // Applies the TagParam scheme. Entries are comma-separated, each a three-character target
      // code followed by '=', '^' or pairs of source/target subfield codes. mtTo, once passed in
      // or created, is reused by every later entry. With no target record, RecTo is used.
      if (recTo == null) recTo = RecTo;
      List<string> l = tt.ToList(TagParam, ",");
      foreach (string s in l) {
        int len = s.Length;
        // '^' entries are skipped here. '=' clones the whole source tag under the new code and
        // adds the clone, so "700=" copies the tag into a 700.
        if (len >= 4 && s[3] == '^') {
          continue; // Определяется при анализе 773
        }
        if (len >= 4 && s[3] == '=') {
          // полный перенос
          mtTo = mtFrom.Clone();
          mtTo.Code = tt.Left(s, 3);
          recTo.AddTag(mtTo);
          continue;
        } else if (len < 5 || len % 2 == 0) {
          tt.Logout(string.Format("Wrong definition for tag {0} in XXConverter.xml file.", mtFrom.Code));
          return;
        }

        string sNewCode = tt.Left(s, 3);
        string XXConv = s.Substring(3);
        char[] inds = { ' ', ' ' };
        for (int i = 0; i < XXConv.Length; i += 2) {
          // In a pair, '#' means indicator 1 and '$' means indicator 2. An indicator pair copies
          // the indicator across; an indicator mapped to a subfield code is ignored. Example:
          // "200aa#$" copies $a to $a and source indicator 1 to target indicator 2.
          if (XXConv[i] == '#' || XXConv[i] == '$') {
            // Перенос индикатора
            int iFrom = XXConv[i] == '#' ? 1 : 2;
            if (XXConv[i + 1] == '#' || XXConv[i + 1] == '$') {
              // На индикатор
              int iTo = XXConv[i + 1] == '#' ? 1 : 2;
              inds[iTo - 1] = mtFrom.Inds[iFrom - 1];
            }
            continue;
          }
          // Every occurrence of the source code is appended under the target code, in source
          // order. A new tag is created only when the first value turns up, so an entry that
          // matches nothing adds no tag.
          List<string> lvals = mtFrom.GetSubTags(XXConv[i].ToString());
          // 200 - анализируемый уровень
          if (mtTo == null && lvals.Count > 0) {
            mtTo = new MarcTag(sNewCode);
          }
          foreach (string s1 in lvals) {
            mtTo.Add(XXConv[i + 1].ToString(), s1);
          }
        }
        // Indicators are always overwritten, with blanks for any that were not mapped, even on a
        // tag passed in by the caller.
        if (mtTo != null) {
          mtTo.Inds = new string(inds);
          // With TestExist, the tag is not added when that same object (reference equality) is
          // already in the record, as happens with a tag from GetOrAddTag.
          if (TestExist) {
            // Поиск того же самого тега в записи
            foreach (MarcTag mt in recTo) {
              if (ReferenceEquals(mt, mtTo)) {
                mtTo = null;
                break;
              }
            }
          }
          if (mtTo != null)
            recTo.AddTag(mtTo);
        }
      }
    }
    /// <summary>
    /// Вызов функции конвертации ЯЗЫЧНЫЙ-> MARC
    /// </summary>
    /// <param name="mt">Аргумент</param> 
    /// <returns>Успешность конвертации</returns>
    private bool CallFunc(MarcTag mt) {
      // The name is the direction prefix plus the tag code, for example Rus2Us200 for tag 200 in
      // the false direction. Only public instance methods of this class can match.
      string func = (u2r ? "Us2Rus" : "Rus2Us") + mt.Code;

      try {
        // OptionalParamBinding lets a method with a defaulted second parameter, such as Us2Rus100,
        // be called with the tag alone.
        GetType().InvokeMember(func,
         System.Reflection.BindingFlags.InvokeMethod |
         System.Reflection.BindingFlags.OptionalParamBinding |
         System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, this, new object[] { mt });
      } catch (Exception e) {
        // Any failure, including no method existing for the code, falls back to ConvertDefault and
        // is logged. The method returns true in every case.
        ConvertDefault(mt);
        tt.Logout("MARC конвертeр: " + e.Message, "MarcConverter.CallFunc");
      }
      return true;
    }
    #endregion
    #region ==================== Функции конвертации
    /// <summary>
    /// For a part record (IsUniPart), every 200$a is removed from the tag and joined with "; " into
    /// 245$p.
    /// </summary>
    public void Rus2Us200(MarcTag mt) {
      MarcTag mtTo = null; //new MarcTag("245");
      if (IsUniPart()) {
        // Added 9 May 2016
        // Add parallel name
        string pn = "";
        for (; ; ) {
          string sTitle1 = mt.GetAndRemove("a");
          if (!tt.IsOn(sTitle1)) break;
          if (tt.IsOn(pn)) pn += "; ";
          pn += sTitle1;
        }
        if (tt.IsOn(pn)) {
          mtTo = RecTo.GetOrAddTag("245");
          mtTo.Add("p", pn);
        }
      }
      // Parallel, main title and parallel name have conversion, convert it by table
      List<string> alaa = RecFrom.GetAllSubTags("200a");
      if (alaa.Count > 0) {
        MarcTag mt2 = null;
        // Added 9 May 2016
        // add main title and parallel titles
        // Add main title in any case
        string sTitle;
        string repl = "245";
        while (true) {
          sTitle = mt.GetAndRemove("a");
          if (tt.IsEmpty(sTitle)) break;
          mt2 = new MarcTag(repl);
          mt2.Add("a", sTitle);
          RecTo.AddTag(mt2);
          repl = "740";
        }
      }
      // Fields 'g' and 'f' became joined with semicolon and space
      GlueSubTags(mt, "fg", 'f');
      // Fields 'e', 'b', 'c' became joined in the element with separator '; '
      GlueSubTags(mt, "e", 'e');
      GlueSubTags(mt, "b", 'b');
      GlueSubTags(mt, "c", 'c');
      // Normal conversion
      TagParam = TagParam.Substring(1);
      // TagParam has just lost its '!'. The remaining subfields go through the table scheme into
      // the 245 found or added here, and TestExist stops that 245 from being added a second time.
      mtTo = RecTo.GetOrAddTag("245");
      TransferTag(mt, mtTo, true);
    }
    /// <summary>
    /// A part record needs level "m" and either a 461 whose $1 embeds a 200 or a 461 that has both
    /// $3 and $t.
    /// </summary>
    private bool IsUniPart() {
      if (RecFrom.BibLevel != "m")
        // Бибилографическая запись 
        return false;
      // Analiza
      List<string> l = RecFrom.GetAllSubTags("4611");
      int x = l.FindIndex(x1 => x1.StartsWith("200"));
      if (x >= 0) return true;
      // Or 463 fields exists
      string s461q = RecFrom.GetSubTag("4613");
      string s461t = RecFrom.GetSubTag("461t");
      if (tt.IsOn(s461q) && tt.IsOn(s461t)) return true;
      return false;
    }
    /// <summary>
    /// Drains each listed code in turn and appends one joined subfield at the end of the tag.
    /// Example: $f "A", $g "B" and $g "C" with "fg" into 'f' give a single $f "A; B; C". Nothing is
    /// added when no value was found.
    /// </summary>
    private void GlueSubTags(MarcTag mt, string from, char to, string sep = "; ") {
      int len = from.Length;
      List<string> lsTitle = new List<string>();
      for (int i = 0; i < len; i++) {
        for (; ; ) {
          string s = mt.GetAndRemove(from[i].ToString());
          if (tt.IsEmpty(s)) break;
          lsTitle.Add(s);
        }
      }
      if (lsTitle.Count > 0) {
        mt.Add(to.ToString(), tt.ToStr(lsTitle, sep));
      }
    }
    /// <summary>
    /// The 100$a is the trimmed surname plus $g, or plus $b when $g is empty, separated by a space.
    /// A tag without $a produces nothing. TagParam must still carry its leading '!', since one
    /// character is stripped here.
    /// </summary>
    public void Rus2Us700(MarcTag mt, MarcRecord recTo = null) {
      // Формирование автора
      string sSurName = mt.GetSubTag('a');
      if (tt.IsEmpty(sSurName)) return; // Окончание конвертации - нет поля 'а'
      sSurName = sSurName.Trim();
      string sName = mt.GetSubTag('g');
      if (tt.IsEmpty(sName))
        sName = mt.GetSubTag('b');
      if (!tt.IsEmpty(sName)) {
        sSurName = sSurName + ' ' + sName;
      }
      MarcTag mt100 = new MarcTag("100");
      mt100.Add("a", sSurName);
      TagParam = TagParam.Substring(1);
      TransferTag(mt, mt100, false, recTo);
    }
    /// <summary>
    /// Follows the same author rule as Rus2Us700 but writes a 700. For a 702, its $2 is carried
    /// over as $e. Rus2Us702 arrives here, so TagParam then holds the 702 entry.
    /// </summary>
    public void Rus2Us701(MarcTag mt, MarcRecord recTo = null) {
      // Формирование автора
      string sSurName = mt.GetSubTag('a');
      if (tt.IsEmpty(sSurName))
        return; // Окончание конвертации - нет поля 'а'
      sSurName = sSurName.Trim();
      string sName = mt.GetSubTag('g');
      if (tt.IsEmpty(sName))
        sName = mt.GetSubTag('b');
      if (!tt.IsEmpty(sName)) {
        sSurName = sSurName + ' ' + sName;
      }
      MarcTag mt700 = new MarcTag("700");
      mt700.Add("a", sSurName);
      // extended for 702
      if (mt.Code == "702") {
        string role = mt.GetSubTag('2');
        if (!tt.IsEmpty(role))
          mt700.Add('e', role);
      }
      TagParam = TagParam.Substring(1);
      TransferTag(mt, mt700, false, recTo);
    }
    public void Rus2Us702(MarcTag mt) {
      Rus2Us701(mt);
    }
    /// <summary>
    /// 091 закодировано только для обработка результатов
    /// </summary>
    /// <param name="mt"></param>
    public void Us2Rus091(MarcTag mt) {
      // Each $a or $d value is split at '+', and every piece becomes a $a followed by a $2 source:
      // rubbk for $a, grnti for $d. Other subfields are skipped, and no 686 is added when nothing
      // was found.
      MarcTag mtTo = new MarcTag("686");
      foreach (MarcSubtag ms in mt) {
        string source = "rubbk";
        if (ms.Code == "d")
          source = "grnti";
        else if (ms.Code != "a") continue;
        List<string> lsVal = tt.ToList(ms.Val, "+", false, true);
        for (int j = 0; j < lsVal.Count; j++) {
          mtTo.Add('a', lsVal[j]);
          mtTo.Add('2', source);
        }
      }
      if (!mtTo.IsEmpty())
        RecTo.AddTag(mtTo);
    }
    /// <summary>
    /// Trims the name, turns commas into spaces and collapses double spaces in one pass, then
    /// splits at a space into 700$a and the rest. The rest goes to $b if it contains a period.
    /// Otherwise it goes to $g, but only when there is no $q. The table transfer runs only when
    /// TagParam is set.
    /// </summary>
    public void Us2Rus100(MarcTag mt, MarcRecord recTo = null) {
      // Формирование автора
      string sAut = mt.GetSubTag('a').Trim().Replace(",", " ").Replace("  ", " ");
      if (tt.IsEmpty(sAut)) return;
      string sAut1 = "";
      string sAut2 = "";
      tt.Div(sAut, out sAut1, out sAut2, " ");
      MarcTag mt700 = new MarcTag("700");
      mt700.Add('a', sAut1);
      string sCountry = mt.GetSubTag('q');
      if (!tt.IsEmpty(sAut2)) {
        char c = 'g';
        int tc = sAut2.IndexOf('.'); // Год рождения или криллизованное отчество
        if (tc >= 0) {
          c = 'b'; // Так не было до 2015
        }
        if (tt.IsEmpty(sCountry) || c == 'b') {
          mt700.Add(c, sAut2);
        }
      }
      if (tt.IsOn(TagParam)) {
        TagParam = TagParam.Substring(1);
        TransferTag(mt, mt700, false, recTo);
      }
    }
    /// <summary>
    /// Works as Us2Rus100 does, except that an $e role makes the target 702 instead of 701 and is
    /// copied to $4.
    /// </summary>
    public void Us2Rus700(MarcTag mt, MarcRecord recTo = null) {
      // Формирование автора
      string sAut = mt.GetSubTag('a').Replace(",", " ").Replace("  ", " ");
      if (tt.IsEmpty(sAut)) return; // Должно быть исправлено в 002__.cs
      sAut = sAut.Trim();

      string sAut1;
      string sAut2;
      tt.Div(sAut, out sAut1, out sAut2, " ");
      /* convert back */
      string role = mt.GetSubTag('e');
      string nameOfTag = tt.IsEmpty(role) ? "701" : "702";
      MarcTag mt701 = new MarcTag(nameOfTag);
      mt701.Add('a', sAut1);
      string sCountry = mt.GetSubTag('q');
      if (!tt.IsEmpty(sAut2)) {
        char c = 'g';
        int tc = sAut2.IndexOf('.'); // Год рождения или криллизованное отчество
        if (tc >= 0) {
          c = 'b'; // Так не было до 2015
        }
        if (tt.IsEmpty(sCountry) || c == 'b') {
          mt701.Add(c, sAut2);
        }
      }
      if (!tt.IsEmpty(role)) {
        mt701.Add('4', role);
      }
      TagParam = TagParam.Substring(1);
      TransferTag(mt, mt701, false, recTo);
    }
    public void Us2Rus246(MarcTag mt) {
      string sTitle = mt.GetSubTag('a');
      if (tt.IsEmpty(sTitle)) return;
      // Отдельная трактовка индикаторов
      string inds = mt.Inds;
      string sField = "517";
      string sSf = "a";
      // The second indicator picks the target field: blank, 0, 3 or any unlisted value give 517; 1
      // gives 510; 2 puts the title into 200$i; 4 to 8 give 512 to 516. Example: indicators "14"
      // give 512$a.
      switch (inds[1]) {
        case ' ': case '0': case '3':
          sField = "517";
          break;
        case '1':
          sField = "510"; //510 sfa title
          break;
        case '2':
          sField = "200"; //200 sfa title
          sSf = "i";
          break;
        case '4':
          sField = "512"; //512 sfa title
          break;
        case '5':
          sField = "513";//513 sfa title 
          break;
        case '6':
          sField = "514";//514 sfa title
          break;
        case '7':
          sField = "515";//515 sfa title
          break;
        case '8':
          sField = "516";//516 sfa title
          break;
      }
      MarcTag mtTo = new MarcTag(sField);
      mtTo.Add(sSf[0], sTitle);
      RecTo.AddTag(mtTo);
    }
    public void Us2Rus245(MarcTag mt) {
      // A $p parallel title turns the record around. 245$a, and $n as $v, go into a 461 link with
      // an embedded 200, and $p becomes 200$a. All three subfields are then removed so the table
      // transfer does not copy them again.
      string parallel = mt.GetSubTag('p');
      MarcTag mtTo = null;
      // Added 9 May 2016
      if (!tt.IsEmpty(parallel)) {
        // Нашли параллельное название.
        MarcTag mt461 = new MarcTag("461");
        mt461.Add('1', "2001 ");
        string sReal = mt.GetSubTag('a');
        if (!tt.IsEmpty(sReal))
          mt461.Add('a', sReal);
        string volume = mt.GetSubTag('n');
        if (!tt.IsEmpty(volume))
          mt461.Add('v', volume);
        RecTo.AddTag(mt461);
        mtTo = new MarcTag("200");
        mtTo.Add('a', parallel);
        // And remove needed
        mt.Remove('a');
        mt.Remove('p');
        mt.Remove('n');
      }

      TagParam = TagParam.Substring(1);
      TransferTag(mt, mtTo);
    }
    public void Us2Rus340(MarcTag mt) {
      // 230$a is 340$a with $b appended in parentheses, so "paper" and "A4" give "paper (A4)".
      string sField = mt.GetSubTag('a');
      string s = mt.GetSubTag('b');
      if (!tt.IsEmpty(s)) {
        sField = sField + " (" + s + ")";
      }
      MarcTag mt230 = new MarcTag("230");
      mt230.Add('a', sField);
      RecTo.AddTag(mt230);
    }
    public void Us2Rus041(MarcTag mt) {
      TagParam = TagParam.Substring(1);
      // With no 101 yet, the table transfer builds one as usual. Otherwise the existing 101 is
      // taken out and refilled, and if it already has $a the "aa" pair is removed so 041$a is not
      // added to it. The delete comes first so TransferTag can add the same object back.
      MarcTag mtLang = RecTo.GetTag("101");
      if (mtLang.IsEmpty()) {
        TransferTag(mt);
        return;
      }
      string sLang = mtLang.GetSubTag('a');
      if (!tt.IsEmpty(sLang)) {
        TagParam = TagParam.Replace("aa", ""); // Если в 101 что-то есть - aa не добавляется
      }
      RecTo.DeleteTag("101");
      TransferTag(mt, mtLang);
    }
    public void Us2Rus773(MarcTag mt) {
      // Предварительные проверки
      string stitle = mt.GetSubTag('t');
      string svol = mt.GetSubTag('w'); // Только часть номера
      string type = RecFrom.GetSubTag("901t"); // Тип записи
      // При полных выходных данных - делаем 461
      if (tt.IsOn(stitle) || tt.IsOn(svol)) {
        if (type != "a") {
          MarcTag mt461 = new MarcTag("461 0");
          if (!tt.IsEmpty(stitle)) {
            mt461.Add("12001 ");
            mt461.Add('a', stitle);
          }
          if (!tt.IsEmpty(svol)) {
            mt461.Add("1001" + svol);
          }
          string sISSN = mt.GetSubTag('x');
          if (!tt.IsEmpty(sISSN)) {
            mt461.Add("1011  ");
            mt461.Add('a', sISSN);
          }
          string sSer = mt.GetSubTag('k');
          if (!tt.IsEmpty(sSer)) {
            mt461.Add("12250 ");
            mt461.Add('a', sSer);
          }
          RecTo.AddTag(mt461);
        }
      }
      MarcRecord recTo = new MarcRecord();
      if (tt.IsOn(stitle) && type == "a") {
        // Primary(type == 'a') - filds 200a
        recTo.SetSubTag("200a", stitle);
      }
      // For levels a and b, 773$g is split at the first page marker found, trying "c.", "с.",
      // "p.", "р." in that order and ignoring case. Example: "Vol. 2. - p. 15-20" gives 200$a
      // "Vol. 2", with the trailing ". -" removed, and 200$v "p. 15-20". A marker at position 0,
      // or no marker at all, puts the whole text into $v.
      if (RecFrom.BibLevel == "a" || RecFrom.BibLevel == "b") {
        // a - monohraphy, b-subset (monograph)
        // Страницы
        string sPages = mt.GetSubTag('g');
        // Вычленение страниц
        string s200v = "";
        string s463v = "";

        if (!tt.IsEmpty(sPages)) {
          // Объем тома раиона
          List<string> l = tt.ToList1("c.,с.,p.,р.", ",");
          int c = -1;
          foreach (string s in l) {
            c = sPages.IndexOf(s, StringComparison.OrdinalIgnoreCase);
            if (c >= 0)
              break;
          }  
          if (c > 0) {
            s200v = sPages.Substring(0, c).Trim();
            if (s200v.EndsWith(". -")) s200v = s200v.Substring(0, s200v.Length - 3);
            s463v = sPages.Substring(c).Trim();
          }
          else
            s463v = sPages;
        }
        // Выходные данные
        string s210d = mt.GetSubTag('d');
        if (!tt.IsEmpty(s200v) || !tt.IsEmpty(s463v) || !tt.IsEmpty(s210d)) {
          if (tt.IsOn(s200v) || tt.IsOn(s463v)) {
            // Дополнительное поле
            if (tt.IsOn(s200v)) {
              recTo.SetSubTag("200a", s200v);
            }
            if (tt.IsOn(s463v)) {
              recTo.SetSubTag("200v", s463v);
            }
          }
          if (tt.IsOn(s210d)) {
            recTo.SetSubTag("210d", s210d);
          }
        }
      }
      // The scratch record becomes a "463 0" link only if it received something.
      if (!recTo.IsEmpty()) {
        RecTo.AddTag(recTo.ToLinkTag("463 0"));
      }
    }
    public void Us2Rus040(MarcTag mt) {

      // Reads the source 008 (0080) when it is longer than 17 characters. The date is "20"
      // followed by its first six characters, and the language is the two characters starting at
      // position 15.
      string mhd = "";
      string lang = "";
      string mhd1 = RecFrom.GetSubTag("0080");
      if (mhd1.Length > 17) {
        mhd = "20" + tt.Left(mhd1, 6);
        lang = mhd1.Substring(15, 2);
      }
      // Each agency becomes its own 801 with $a "RU": 040$a gives ind2 0 (with $e carried as $g),
      // $c gives ind2 1, and each $d gives ind2 2. When 008 was long enough, a second $a with the
      // language and a $c with the date are added and the subfields sorted.
      string sCi = mt.GetSubTag('a');
      if (!tt.IsEmpty(sCi)) {
        MarcTag mt801 = new MarcTag("801");
        RecTo.AddTag(mt801);
        mt801.Add('a', "RU");
        mt801.Ind2 = "0";
        mt801.Add('b', sCi);
        string sSource = mt.GetSubTag('e');
        if (!tt.IsEmpty(sSource)) {
          mt801.Add('g', sSource);
        }
        if (!tt.IsEmpty(lang)) {
          mt801.Add('a', lang);
          mt801.Add('c', mhd);
          mt801.SortSubtags();
        }
      }
      string sCD = mt.GetSubTag('c');
      if (!tt.IsEmpty(sCD)) {
        MarcTag mt801 = new MarcTag("801");
        RecTo.AddTag(mt801);
        mt801.Add('a', "RU");
        mt801.Ind2 = "1";
        mt801.Add('b', sCD);
        if (!tt.IsEmpty(lang)) {
          mt801.Add('a', lang);
          mt801.Add('c', mhd);
          mt801.SortSubtags();
        }
      }
      List<string> lT = mt.GetSubTags("d");
      for (int k = 0; k < lT.Count; k++) {
        String sLDD = lT[k];
        MarcTag mt801 = new MarcTag("801");
        RecTo.AddTag(mt801);
        mt801.Add('a', "RU");
        mt801.Ind2 = "2";
        mt801.Add('b', sLDD);
        if (!tt.IsEmpty(lang)) {
          mt801.Add('a', lang);
          mt801.Add('c', mhd);
          mt801.SortSubtags();
        }
      }

    }
    public void Us2Rus066(MarcTag mt) {
      // Needs a 100$a already in the output and at least 36 characters long, as Us2Rus008's
      // template produces; otherwise nothing is done. The first two characters of $a go to 26-27
      // and those of $b to 28-29, and shorter values are ignored.
      char[] srCd = RecTo.GetSubTag("100a").ToCharArray();
      if (srCd.Length < 36) return;
      // Первый вариант
      string s = mt.GetSubTag('a');
      if (s.Length >= 2) {
        srCd[26] = s[0];
        srCd[27] = s[1];
      }
      // Второй варинат
      s = mt.GetSubTag('b');
      if (s.Length >= 2) {
        srCd[28] = s[0];
        srCd[29] = s[1];
      }
      RecTo.SetSubTag("100a", new string(srCd));
    }
    public void Us2Rus024(MarcTag mt) {
      // Ind1 0 gives 016 and 2 gives 013; any other value is dropped. Subfields map by position:
      // a→a, c→d, d→b, z→z. Rus2Us013_016 applies the reverse mapping.
      string sf = "acdz";
      string sfTo = "adbz";
      char c = mt.Ind1[0];
      string sField;
      if (c == '0') sField = "016";
      else if (c == '2') sField = "013";
      else {
        return;
      }
      MarcTag mtTo = new MarcTag(sField);
      for (int i = 0; i < sf.Length; i++) {
        mtTo.Add(sfTo[i], mt.GetSubTag(sf[i]));
      }
      if (mtTo.Count > 0) {
        RecTo.AddTag(mtTo);
      }
    }
    public void Us2Rus255(MarcTag mt) {
      // Subfields a to g are joined with "; " into a single 206$a.
      RecTo.AddSubTag("206a", mt.GetSubTags("abcdefg", "; "), true);
    }
    /// <summary>
    /// Each $a and $d value is split at '+'. Every piece becomes a 686$a followed by its source in
    /// $d: rubbk for $a, rugasnti for $d.
    /// </summary>
    public void Us2Uni091(MarcTag mt) {
      char[] l = { 'a', 'd' };
      MarcTag mt686 = new MarcTag("686");
      for (int i = 0; i < 2; i++) {
        string source = i == 0 ? "rubbk" : "rugasnti";
        List<string> lUDK = mt.GetSubTags(l[i].ToString());
        foreach (string udk in lUDK) {
          List<string> lVal = tt.ToList(udk, "+", true, true);
          for (int j = 0; j < lVal.Count; j++) {
            mt686.Add('a', lVal[j]);
            mt686.Add('d', source);
          }
        }
      }
      if (!mt686.IsEmpty()) {
        RecTo.AddTag(mt686);
      }
    }
    public void Rus2Us205(MarcTag mt) {
      // Объединение $$b $$d $$f $$g в единое поле
      MarcTag mt250 = MergeSubtags(mt, "250b", "bdfg");
      if (mt250.IsNull()) return; // Если мы не определили тег-назначение
      TagParam = "250aa";
      TransferTag(mt, mt250);
    }
    /// <summary>
    /// Returns a tag with an empty code when the list is empty or sTo is shorter than four
    /// characters. Otherwise the code is sTo, and one subfield named by sTo[3] holds the joined
    /// values, added only when the result is non-empty.
    /// </summary>
    private MarcTag MergeSubtags(MarcTag mt, string sTo, string sList, string sep = "; ") {
      MarcTag mtRes = new MarcTag("");
      if (tt.IsEmpty(sList)) return mtRes;
      if (sTo.Length < 4) return mtRes;
      mtRes.Code = sTo;
      StringBuilder sb = new StringBuilder();
      foreach (MarcSubtag mst in mt) {
        if (sList.IndexOf(mst.Code) >= 0) {
          tt.Append(sb, mst.Val, sep);
        }
      }
      string sVal = sb.ToString();
      if (tt.IsOn(sVal)) {
        mtRes.Add(sTo[3], sVal);
        return mtRes;
      }
      return mtRes;
    }
    public void Rus2Us010(MarcTag mt) {
      // If we have any of subs $аb - unite them into $a with brackets!
      if (tt.IsOn(mt.GetSubTag('a')) && tt.IsOn(mt.GetSubTag('b'))) {
        // Runs only when both $a and $b are present; they merge into $a as "a (b)". Example:
        // "978-5-1" and "hardcover" give "978-5-1 (hardcover)".
        string sa = mt.GetAndRemove('a');
        string sb = mt.GetAndRemove('b');
        string sab = String.Format("{0} ({1})", sa, sb);
        mt.Add('a', sab);
      }
      TagParam = TagParam.Substring(1);
      TransferTag(mt);
    }
    public void Rus2Us461(MarcTag mt) {
      // Не в 463 тег, конвертация связи
      if (RecFrom.BibLevel != "m") return; // уже не в 463!
      // Runs only for level "m". The linked record's 200 $a, $v and $e become 245 $a, $n and $b,
      // and nothing goes through the table.
      MarcRecord mr = mt.LinkTagToRec();
      MarcTag mtTo = mr.GetTag("200");
      string s = mtTo.GetSubTag("a");
      if (tt.IsOn(s)) {
        RecTo.SetSubTag("245a", s);
      }
      s = mtTo.GetSubTag("v");
      if (tt.IsOn(s)) {
        RecTo.SetSubTag("245n", s);
      }
      s = mtTo.GetSubTag("e");
      if (tt.IsOn(s)) {
        RecTo.SetSubTag("245b", s);
      }
    }
    public void Rus2Us600(MarcTag mt) {
      // With $g, the new $a is $a plus $g joined by a space; otherwise it is $a plus $b. Example:
      // "Smith" and "John" give "Smith John".
      string sg = mt.GetSubTag('g');
      if (tt.IsEmpty(sg)) {
        GlueSubTags(mt, "ab", 'a', " ");
      } else {
        GlueSubTags(mt, "ag", 'a', " ");
      }
      TagParam = TagParam.Substring(1);
      TransferTag(mt);
    }
    public void Rus2Us246(MarcTag mt) {
      // Shared by 246 and 510 to 516. It writes one 246$a whose ind2 is the fourth character of
      // the unstripped TagParam, counting its '!'. No other subfield is converted.
      string sTitle = mt.GetSubTag('a');
      if (tt.IsEmpty(sTitle)) return; // Нет основной информации

      // При переносе 246 индикаор во втором индикаторе преносится напрямую
      // тот же принцип распространим на 510 и др.
      if (TagParam.Length < 4) return; // Нет ошибочной схемы

      MarcTag mtTo = new MarcTag("246");
      mtTo.Add('a', sTitle);
      char cInd = TagParam[3];
      mtTo.Ind2 = cInd.ToString();
      RecTo.AddTag(mtTo);
    }
    public void Rus2Us510(MarcTag mt) {
      Rus2Us246(mt);
    }
    public void Rus2Us512(MarcTag mt) {
      Rus2Us246(mt);
    }
    public void Rus2Us513(MarcTag mt) {
      Rus2Us246(mt);
    }
    public void Rus2Us514(MarcTag mt) {
      Rus2Us246(mt);
    }
    public void Rus2Us515(MarcTag mt) {
      Rus2Us246(mt);
    }
    public void Rus2Us516(MarcTag mt) {
      Rus2Us246(mt);
    }
    public void Rus2Us801(MarcTag mt) {
      // Needs $b and an ind2 no higher than '2'. Ind2 0 adds $b as 040$a (and $g as $e), 1 adds it
      // as $c and 2 as $d, all into the single 040, which is then sorted.
      string sb = mt.GetSubTag('b');
      if (tt.IsEmpty(sb)) return; // Окончание конвертации
      char c = mt.Ind2[0];
      if (c > '2') return; // Окончание конвертации

      // Одновременно добавляется и lang из 801
      MarcTag mt040 = RecTo.GetOrAddTag("040");
      if (c == '0') {
        // Russian Catalogued by
        mt040.Add('a', sb);
        string s = mt.GetSubTag('g');
        if (!tt.IsEmpty(s)) {
          mt040.Add('e', s);
        }
      } else if (c == '1') {
        // Russian Transliterated by
        mt040.Add('c', sb);
      } else if (c == '2') {
        // Russian translated by
        mt040.Add('d', sb);
      }
      mt040.SortSubtags();
    }
    public void Rus2Us013(MarcTag mt) {
      Rus2Us013_016(mt, '2');
    }
    public void Rus2Us016(MarcTag mt) {
      Rus2Us013_016(mt, '0');
    }
    /// <summary>
    /// Builds a 024 with the given ind1 (2 for 013, 0 for 016) and maps subfields a→a, d→c, b→d,
    /// z→z. It is added only when something was filled.
    /// </summary>
    private void Rus2Us013_016(MarcTag mt, char ind1) {
      string sf_RU = "adbz";
      string sf_UN = "acdz";
      MarcTag mtTo = new MarcTag("024");
      mtTo.Ind1 = ind1.ToString();
      for (int i = 0; i < sf_RU.Length; i++) {
        mtTo.Add(sf_UN[i], mt.GetSubTag(sf_RU[i]));
      }
      if (!mtTo.IsEmpty()) {
        RecTo.AddTag(mtTo);
      }
    }
    #endregion
    #region ==================== Последующий анализ для RUSMARC->UNIMARC
    /// <summary>
    /// Анализатор записи после конвертации в UNIMARC
    /// </summary>
    public void PostConvertAnalizer() {
      //Любая запись должна содержать источник каталогизации
      if (u2r) {
        // In the true direction every output gets an 801. When none exists, a default one is
        // parsed from the text form. A lone 801 with ind2 0 also gets a copy added with ind2 1.
        List<MarcTag> l801 = RecTo.GetTags("801");
        if (l801.Count == 0) {
          RecTo.Add(new MarcTag("801 0\naRU\nbDE\ngPSBO"));
          l801 = RecTo.GetTags("801");
        }
        if (l801.Count == 1 && l801[0].Ind2 == "0") {
          MarcTag mt = l801[0].Clone();
          mt.Ind2 = "1";
          RecTo.Add(mt);
        }
      }
    }
    #endregion
  }
}
