/*
 * Holds one bibliographic record as an ordered list of MarcTag fields and converts it between
 * three forms. The first is the internal string kept in the ITEM column of the DOC table, with
 * fields joined by dTag. The second is the ISO 2709 exchange layout with leader, directory and
 * data, and the third is MARC XML. Records come in through the Load overloads or Parse and go out
 * through Unparse, which SaveRec writes back after filling the leader, 001 and 005. Edits raise
 * the Modify flag, ResetModify clears it, and IsModify combines it with each tag's own flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using System.Data.SqlClient;
using System.Xml;

namespace EvvoRix
{
    /// <summary>
    /// Inherits List&lt;MarcTag&gt; directly, so callers can also Add or Remove tags with the plain
    /// list methods, and those calls leave Modify untouched.
    /// </summary>
    public class MarcRecord : List<MarcTag>
    {
        /// <summary>
        /// Zero means the record has no DOC row yet: SaveRec then inserts and InsertRec assigns a
        /// new id. Any other value makes SaveRec update that row.
        /// </summary>
        public int DocId { get; set; }

        /// <summary>
        /// Record-level change flag set by the delete, set, add and rename methods. IsModify also
        /// checks each tag's own flag, and ResetModify clears both levels.
        /// </summary>
        public bool Modify { get; set; }

        /// <summary>
        /// Field separator as a char: Parse splits on it, Unparse joins with it, and the
        /// exchange-format methods end each field with it.
        /// </summary>
        public const char dTag = (char)0x1E;
        /// <summary>
        /// Same separator as a string, for places that need a string, such as splitting Unparse
        /// output in DocToMarc and ending the directory.
        /// </summary>
        public const string spTag = "\u001E";
        /// <summary>
        /// Subfield delimiter, written by MarcToDocItem in front of the leader's subfield code.
        /// </summary>
        public const string spSubtag = "\u001F";
        /// <summary>
        /// Record terminator, appended by DocToMarc after the last field.
        /// </summary>
        public const string spRec = "\u001D";

        /// <summary>
        /// Значение свойства BindTag, в котором хранится идентификатор высокоуровневой записи
        /// </summary>
        public static string BindTag
        {
            get
            {
                // GetHighDocId reads this subfield in a child record, and GetLowDocs searches
                // other records for it, so both directions of the parent link use the code
                // returned here.
                return mf.URT("773w", "901w");
            }
        }
        
        // Тип записи. Как правило, 'a' - обычная запись
        public string RecType { get; set; }

        // Уровень записи. Как правило 'm' - монография
        public string BibLevel { get; set; }

         public MarcRecord()
        {
            Init();
        }

        public MarcRecord(string str)
        {
            // Init runs first so the defaults stay when the string has no leader of at least eight
            // characters; Parse then overrides RecType and BibLevel from leader positions 6 and 7.
            Init();
            Parse(str);
        }

       // Создание копии записи
        public MarcRecord(MarcRecord rec)
        {
            Init();
            RecType = rec.RecType;
            BibLevel = rec.BibLevel;
            DocId = rec.DocId;
            // The copy starts unmodified even when the source was changed.
            Modify = false;
            // Each tag is cloned, so edits to the copy do not reach the source's tags.
            AddRange(rec.ConvertAll(x => x.Clone()));
        }

        /// <summary>
        /// Resets only the header properties; tags already in the list are kept.
        /// </summary>
        public void Init()
        {
            RecType = "a";
            BibLevel = "m";
            DocId = 0;
            Modify = false;
        }

        /// <summary>
        /// Deep copy through the copy constructor; Filter works on such a copy so the original
        /// record is not changed.
        /// </summary>
        public MarcRecord Clone()
        {
            MarcRecord rec = new MarcRecord(this);
            return rec;
        }

        public MarcRecord Filter(string taglist) // taglist by SPACE-delimiter
        {
            MarcRecord rec2 = this.Clone();
            List<string> list = tt.ToList(taglist, " ", false, false);
            // Entries shorter than three characters are dropped. For an entry such as "200ab", the
            // QItem gets code "200" and value "ab", which are the subfield codes to keep.
            list = list.FindAll(x => x.Length >= 3);
            QRow qr = new QRow();
            qr.AddRange(list.ConvertAll(x => (new QItem(x.Substring(0, 3), x.Substring(3), typeof(string).Name))));
            // Tags whose code has no entry are removed; each remaining tag is filtered by its
            // entry's value through MarcTag.FilterInternal.
            rec2.RemoveAll(x => !qr.IsExists(x.Code));
            rec2.ForEach(mt => mt.FilterInternal(qr[mt.Code]));
            // Norm then drops the subfields and tags left empty by filtering.
            rec2.Norm();
            return rec2;
        }

        /// <summary>
        /// Splits str at each dTag and appends one MarcTag per piece to the existing tags, without
        /// clearing the list. Trace for "A\x1EB": with j=0 it finds i=1 and adds "A"; with j=2 it
        /// finds nothing, so i=k=3 and it adds "B". A trailing dTag adds no empty piece because j
        /// then equals k. An empty str adds nothing.
        /// </summary>
        public void Parse(string str)
        {
            int i = 0, j = 0, k = str.Length;
            while (j < k)
            {
                i = str.IndexOf(dTag, j);
                if (i == -1)
                    i = k;
                Add(new MarcTag(str.Substring(j, i - j)));
                j = i + 1;
            }
            // Leader positions 6 and 7 feed RecType and BibLevel. A blank there, or a leader
            // shorter than eight characters, keeps the current values. Set000 writes the same
            // positions back.
            string s = GetSubTag("0000");
            if (s.Length > 7)
            {
                if (s[6] != ' ')
                    RecType = s[6].ToString();
                if (s[7] != ' ')
                    BibLevel = s[7].ToString();
            }
        }

        // Запись в строку
        public string Unparse()
        {
            // Joins each tag's Unparse output with dTag and adds no trailing separator, which is
            // the layout Parse reads.
            string s = "";
            foreach (MarcTag mt in this)
            {
                if (s.Length > 0)
                    s += dTag;
                s += mt.Unparse();
            }
            return s;
        }

        // Взвращает ПЕРВЫЙ тэг, соответствующий указанному коду
        public MarcTag GetTag(string code)
        {
            // Codes longer than three characters are cut, so a subfield code such as "200a" finds
            // its tag.
            if (code.Length > 3)
            {
                code = code.Substring(0, 3);
            }
            foreach (MarcTag mt in this)
            {
                if (mt.Code == code)
                    return mt;
            }
            // When nothing matches, a fresh empty MarcTag is returned instead of null. It is not
            // in the record; callers test IsEmpty, and AddSubTag and GetOrAddTag append it
            // themselves.
            return new MarcTag();
        }

        // Возвращает ВСЕ тэги, соответствующие указанном набору кодов, разделенных пробелом
        public List<MarcTag> GetTags(string codes)
        {
            List<MarcTag> list = new List<MarcTag>();
            List<string> s = tt.ToList(codes, ", ", true, false);
            // The result keeps the record's tag order, not the order of the codes in the argument.
            foreach (MarcTag mt in this)
            {
                foreach (string code in s)
                    if (mt.Code == code)
                        list.Add(mt);
            }
            return list;
        }

        // Возвращает значение первого попавшегося подполя
        public string GetSubTag(string scode)
        {
            string s = "";
            // Codes shorter than four characters give an empty string. Only the first tag with the
            // code is consulted, and only the character at position 3 is used as the subfield
            // code, so "200ab" reads subfield a.
            if (scode.Length < 4)
                return s;
            MarcTag mt = GetTag(tt.Left(scode, 3));
            if (!mt.IsEmpty())
            {
                s = mt.GetSubTag(scode.Substring(3, 1));
                return s;
            }
            return s;
        }

        public MarcSubtag GetMarcSubTag(string scode)
        {
            // Same lookup as GetSubTag, but returns the subfield object, or null when the code is
            // too short or the tag is absent.
            if (scode.Length < 4)
                return null;
            MarcTag mt = GetTag(tt.Left(scode, 3));
            if (!mt.IsEmpty())
            {
                return mt.GetMarcSubTag(scode.Substring(3, 1));
            }
            return null;
        }
        
        // Устанавливает (добавляет) значение указанного подполя
        public void SetSubTag(string stag, string val)
        {
            // A code rejected by IsSubtag makes the call do nothing.
            if (!MarcTag.IsSubtag(stag, false))
                return;
            // Works on the first tag with the code and adds one when none exists, so later tags
            // with the same code are not changed here.
            MarcTag mt = GetOrAddTag(stag);
            mt.SetSubTag(stag.Substring(3, 1), val);
            Modify = true;
        }

        // Удаляет указанное подполе
        public MarcSubtag DeleteSubTag(string stag)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return null;
            string x = stag.Substring(0, 3);
            string y = stag.Substring(3, 1);
            // Finds the first tag with code x that actually contains subfield y, passing over
            // earlier tags of the same code that lack it.
            int n = this.FindIndex(delegate(MarcTag t)
                    {
                        return t.Code == x && t.Find(z => z.Code == y) != null;
                    });
            if (n<0)
                return null;
            MarcTag mt = base[n];
            MarcSubtag msbt = mt.DeleteSubtag(y);
            // A tag left empty by the deletion is removed from the record.
            if (mt.Count == 0)
            {
                RemoveAt(n);
                Modify=true;
            }
            return msbt;
        }

        // Удаляет все экземпляры указанного подполя во всех тэгах одного кода
        public void DeleteAllSubTags(string stag)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return;
            foreach (MarcTag mt in this)
            {
                // Every tag with the code is processed, not just the first; RemoveEmptyTags
                // afterwards drops the tags left without subfields.
                if (mt.Code == stag.Substring(0, 3))
                    mt.Remove(stag[3].ToString(), true);
            }
            RemoveEmptyTags();
        }

        // Удаляет все экземпляры подполей с указанным кодом, содержащие указанное значение
        public int DeleteAllSubTagsWithValue(string stag, string val)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return 0;
            // Only exact value matches are removed, and the return value counts the subfields
            // removed across all tags with the code.
            List<MarcTag> list = GetTags(stag.Substring(0, 3));
            if (list.Count()==0)
                return 0;
            string code = stag.Substring(3, 1);
            int i=0;
            foreach (MarcTag mt in list)
            {
                // The loop runs backwards so RemoveAt does not shift subfields still to be
                // checked.
                for (int k = mt.Count-1; k >= 0; k--)
                {
                    MarcSubtag sbt = mt[k];
                    if (sbt.Code == code && sbt.Val == val)
                    {
                        mt.RemoveAt(k);
                        i++;
                    }
                }
            }
            RemoveEmptyTags();
            return i;
        }

        // Удаляет первый тэг с указанным кодом
        public MarcTag DeleteTag(string code)
        {
            if (!MarcTag.IsTag(code, false))
                return null;
            // Only the first match is removed and returned; null means an invalid code or no
            // match.
            for (int i = 0; i < Count; i++)
            {
                MarcTag t = base[i];
                if (t.Code == code)
                {
                    RemoveAt(i);
                    Modify = true;
                    return t;
                }
            }
            return null;
        }

        // Удаляет тэг с указанным номером
        public MarcTag DeleteTag(int idx)
        {
            // Out-of-range indexes return null instead of throwing.
            if (idx < 0 || idx >= Count)
            {
                return null;
            }
            MarcTag res = base[idx];
            RemoveAt(idx);
            Modify = true;
            return res;
        }

        // Удаляет все тэги с указанным кодом
        public void DeleteTags(string code)
        {
            if (!MarcTag.IsTag(code, false))
                return;
            // Runs from the end so removals do not shift indexes still to be visited.
            for (int i = Count - 1; i >= 0; i--)
            {
                if (base[i].Code == code)
                {
                    RemoveAt(i);
                    Modify = true;
                }
            }
        }

        // Возвращает список значений подполей с соответствующими переданным кодам
        public List<string> GetAllSubTags(string stags)
        {
            // Each query entry is a tag code followed by one or more subfield codes, such as
            // "200ab". An entry needs at least three characters for Substring(0, 3). Values come
            // out in record tag order, with all values from one tag before those of the next.
            List<string> list = new List<string>();
            List<string> qlist = tt.ToList(stags, " ,", true, false);
            foreach (MarcTag mt in this)
            {
                foreach (string stag in qlist)
                {
                    if (mt.Code == stag.Substring(0, 3))
                    {
                        list.AddRange(mt.GetSubTags(stag.Substring(3)));
                    }
                }
            }
            return list;
        }

        // Возвращает строку, содержащую значения подполей, разделенных передонным разделлителем
        public List<string> GetAllSubTags(string stags, string sep)
        {
            // The same values as the single-argument overload, passed through tt.ToStr and then
            // tt.ToList with sep.
            return tt.ToList(tt.ToStr(GetAllSubTags(stags), sep), sep, true, true);
        }

        public List<MarcSubtag> GetMarcSubTags(string stags)
        {
            // Works like GetAllSubTags but collects the MarcSubtag objects of each matching tag
            // instead of their values.
            List<MarcSubtag> list = new List<MarcSubtag>();
            List<string> qlist = tt.ToList(stags, " ,", true, false);
            foreach (MarcTag mt in this)
            {
                foreach (string code in qlist)
                {
                    if (mt.Code == code.Substring(0, 3))
                    {
                        list.AddRange(mt.GetMarcSubTags(code.Substring(3)));
                    }
                }
            }
            return list;
        }

        // Возвращает строку, содержащую значения подполей, разделенных передонным разделлителем
        public string GetSubTags(string stags, string sep)
        {
            // The same values as GetAllSubTags, passed to tt.ToStr with sep to form one string.
            return tt.ToStr(GetAllSubTags(stags), sep); 
        }
        
        // Добавляет значения подполя с переданным кодом
        // bNewTag - включать ли значение в новый тэг
        public void AddSubTag(string stag, string val, bool bNewTag)
        {
            if (!MarcTag.IsSubtag(stag, false))
                return;
            MarcTag mt = new MarcTag();
            // With bNewTag false, the value goes into the first tag with the code. GetTag returns
            // an empty tag when there is none, so in either case a missing tag is appended to the
            // record before the subfield is added.
            if (!bNewTag)
                mt = GetTag(stag.Substring(0, 3));
            if (mt.IsEmpty())
            {
                Add(mt);
                mt.Code = stag;
            }
            mt.Add(stag.Substring(3, 1), val);
            Modify = true;
        }

        // Переименовывает тэг с кодом Old на код New во всех тегах с коодом Old
        public void RenameTag(string tagOld, string tagNew)
        {
            // Both codes must pass IsTag or nothing changes. Every tag with the old code is
            // renamed, and Modify is set only when at least one is found.
            if (!MarcTag.IsTag(tagOld, false) || !MarcTag.IsTag(tagNew, false))
            {
                return;
            }
            foreach (MarcTag mt in this)
            {
                if (mt.Code == tagOld)
                {
                    mt.Code = tagNew;
                    Modify = true;
                }
            }
        }

        // Удаляет пробелы из начала и конца значений всех подполей
        public void Trim()
        {
            foreach (MarcTag mt in this)
            {
                // Modify is set when any tag's Trim reports a change; if no tag changes, the flag
                // stays as it was.
                bool b = mt.Trim();
                if (b)
                    Modify = true;
            }
        }

        // Возвращает список записей, связанных тэгами с указанным кодом
        public List<MarcRecord> LinkTagsToRecList(string tag)
        {
            List<MarcRecord> list = new List<MarcRecord>();

            // Builds one record per tag with this code through MarcTag.LinkTagToRec, in record
            // order.
            List<MarcTag> mt = FindAll(x => x.Code == tag);
            foreach (MarcTag y in mt)
            {
                list.Add(y.LinkTagToRec());
            }

            return list;
        }

        // Возвращает запись, связанную с указанным тэгом
        public MarcRecord LinkTagToRec(string tag)
        {
            // Only the first tag with the code is used; an absent tag yields an empty record
            // rather than null.
            MarcTag mt = GetTag(tag);
            if (mt.IsEmpty())
                return new MarcRecord();
            return mt.LinkTagToRec();
        }

        // Возвращает значение подполя из записи, связанной с указанным тэгом
        public string GetSubTagEx(string ltag)
        {
            // ltag has seven characters: a link tag followed by a subfield code in the linked
            // record. For example, "461200a" reads 200a from the record built from the first 461
            // tag. Any other length gives an empty string.
            if (ltag.Length != 7)
                return "";
            MarcRecord rec1 = this.LinkTagToRec(ltag.Substring(0, 3));
            return rec1.GetSubTag(ltag.Substring(3));
        }

        // Возвращает запись в XML-формате
        public string ToXml()
        {
            string s;
            try
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "    ";
                settings.NewLineChars = "\n";
                settings.OmitXmlDeclaration = true;
                StringBuilder sb = new StringBuilder();
                // Output is indented with four spaces, uses newline-only line breaks and has no
                // XML declaration, so it is a bare record element; WrapXml adds the declaration
                // and the collection element around it.
                XmlWriter xw = XmlWriter.Create(sb, settings);
                xw.WriteStartElement("record");
                foreach (MarcTag mt in this)
                {
                    // Tag 000 becomes the leader element, and other codes starting with "00"
                    // become controlfields holding subfield 0. All other tags become datafields
                    // carrying both indicators and every subfield in order.
                    if (mt.Code == "000")
                    {
                        xw.WriteElementString("leader", mt.GetSubTag("0"));
                    }
                    else
                        if (mt.Code.Substring(0, 2) == "00")
                        {
                            xw.WriteStartElement("controlfield");
                            xw.WriteAttributeString("tag", mt.Code);
                            xw.WriteValue(mt.GetSubTag("0"));
                            xw.WriteEndElement();
                        }
                        else
                        {
                            xw.WriteStartElement("datafield");
                            xw.WriteAttributeString("tag", mt.Code);
                            xw.WriteAttributeString("ind1", mt.Ind1);
                            xw.WriteAttributeString("ind2", mt.Ind2);
                            foreach (MarcSubtag msbt in mt)
                            {
                                xw.WriteStartElement("subfield");
                                xw.WriteAttributeString("code", msbt.Code);
                                xw.WriteValue(msbt.Val);
                                xw.WriteEndElement();
                            }
                            xw.WriteEndElement();
                        }
                }
                xw.WriteEndElement();
                xw.Flush();
                xw.Close();
                s = sb.ToString();
            }
            catch (Exception ex)
            {
                // Any failure ends in an empty string after the message is passed to tt.Logout.
                tt.Logout(ex.Message, "MarcRecord.ToXml", "", "");
                s = "";
            }
            return s;
        }

        // Сортирует список подполей по коду тэга (с одновременным сохранением старого порядка)
        public void SortTags()
        {
            // The current positions are stored in SortIndex first and used as the tie-breaker,
            // because List.Sort is not stable. Tags with equal codes therefore keep their relative
            // order; for example, two 700 tags stay in entry order.
            for (int i = 0; i < Count; i++)
            {
                base[i].SortIndex = i;
            }
            this.Sort(
                delegate(MarcTag mt1, MarcTag mt2)
                {
                    int n = mt1.Code.CompareTo(mt2.Code);
                    if (n != 0)
                        return n;
                    return mt1.SortIndex.CompareTo(mt2.SortIndex);
                }
            );
        }

        ///////////////////////////
        //      ФУНКЦИИ
        //////////////////////////
        
        // Оборачивает запись в XML-формат
        public static string WrapXml(string xmlRecord)
        {
            // Wraps one or more ToXml outputs in an XML declaration and a namespaced collection
            // element.
            return 
"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<collection xmlns=\"http://www.loc.gov/MARC21/slim\">\r\n" + xmlRecord + "\r\n</collection>\r\n";
        }

        // Для отключенных записей снять копию из таблицы DOCOFF
        public static MarcRecord LoadEx(int docId)
        {
            // A record not found in DOC is looked up in DOCOFF; if both miss, the empty record is
            // returned.
            MarcRecord res = MarcRecord.Load(docId);
            if (res.IsEmpty())
            {
                res = MarcRecord.LoadOff(docId);
            }
            return res;
        }

        // Создает объект из таблицы DOC БД по указанному идентификатору записи
        public static MarcRecord Load(int docId)
        {
            MarcRecord rec = new MarcRecord();
            string sql = string.Format("SELECT DOC_ID,RECTYPE,BIBLEVEL,ITEM FROM DOC WHERE DOC_ID={0}", docId);
            SqlDataReader r = db.conn.rs(sql);
            // A null reader gives an empty record. Otherwise only the first row is read, and the
            // reader is closed before returning.
            if (r == null)
                return rec;
            // Read is called here because Load(SqlDataReader) expects a reader already positioned
            // on the row.
            if (r.Read())
                rec = Load(r);
            r.Close();
            return rec;
        }

        // Создает объект из объекта QRow
        public static MarcRecord Load(QRow qrow)
        {
            int docId = qrow.AsInt("DOC_ID");
            string item = qrow.AsString("ITEM");
            // When tt.IsOff holds for ITEM, the row's own text is not used and the record is read
            // again from DOC by id.
            if (tt.IsOff(item))
                return MarcRecord.Load(docId);
            MarcRecord rec = new MarcRecord();
            rec.DocId = docId;
            rec.RecType = qrow.AsString("RECTYPE");
            rec.BibLevel = qrow.AsString("BIBLEVEL");
            rec.Parse(qrow.AsString("ITEM"));
            return rec;
        }

        // Создает объект из переданных параметров, без обращения к БД
        public static MarcRecord Load(int docId, string recType, string bibLevel, string item)
        {
            // Needs no database. Parse runs after recType and bibLevel are set, so non-blank
            // leader positions 6 and 7 win over the arguments.
            MarcRecord rec = new MarcRecord();
            rec.DocId = docId;
            rec.RecType = recType;
            rec.BibLevel = bibLevel;
            rec.Parse(item);
            return rec;
        }

        // Создает объект из объекта SqlDataReader, ссылающегося на предварительно загруженную запись
        // в таблице DOC (без предварительного вызова метода Read())
        public static MarcRecord Load(SqlDataReader reader)
        {
            MarcRecord rec = new MarcRecord();
            // DOC_ID must be an int column for the cast. As in the other overloads, the leader
            // inside ITEM can override RECTYPE and BIBLEVEL.
            rec.DocId = (int)reader["DOC_ID"];
            rec.RecType = reader["RECTYPE"].ToString();
            rec.BibLevel = reader["BIBLEVEL"].ToString();
            rec.Parse(reader["ITEM"].ToString());
            // A freshly loaded record starts unmodified at both record and tag level.
            rec.ResetModify();
            return rec;
        }

        public static MarcRecord LoadOff(int docId)
        {
            MarcRecord rec = new MarcRecord();
            // Reads the same columns from DOCOFF; a missing row gives an empty record.
            QRow qr = QRow.Load("SELECT DOC_ID,RECTYPE,BIBLEVEL,ITEM FROM DOCOFF WHERE DOC_ID={0}", docId);
            if (!qr.IsEmpty())
            {
                rec = MarcRecord.Load(qr);
            }
            return rec;
        }

        public static MarcRecord LoadByInvId(int invId)
        {
            // Finds the record that owns inventory row invId through the DOC_ID of the INV row,
            // then builds it with the QRow overload.
            return MarcRecord.Load(QRow.Load("SELECT d.* FROM DOC d JOIN INV i ON d.DOC_ID=i.DOC_ID WHERE i.INV_ID={0}",invId));
        }

        // Возвращает строку с заполненным полем AUTHTITLEFILED и @ST-полями типа
        // { Авт. [,@SL;Соавт..]. Загл. [:@ST260b;@ST260a @ST260c,@ST260g]. 
        // @ST362a <br>@ST338x. <br>@ST919c} или
        // { @ST260e:@ST260f,@ST260g @ST260c.- @ST260a:@ST260b.
        // @ST362a <br>@ST338x. <br>@ST919c}
        // с заменой значений подполей на квазитэги
        public string GetBiblio(bool light = false, bool full = true, bool bold = true)
        {
            // light selects Biblio.GetBiblioLight and ignores full and bold; otherwise the bold
            // and line-break HTML tags passed here shape the output.
            Biblio biblio = new Biblio(this);
            if (!light)
            {
                return biblio.GetBiblio(full, bold, "<b>", "</b>", "<br>");
            }
            else
            {
                return biblio.GetBiblioLight();
            }
        }

        /// <summary>
        /// Same as GetBiblio with full set to false.
        /// </summary>
        public string GetBiblioBrief(bool bold = true)
        {
            Biblio biblio = new Biblio(this);
            return biblio.GetBiblio(false, bold, "<b>", "</b>", "<br>");
        }

        /// <summary>
        /// Same as GetBiblio with full set to true.
        /// </summary>
        public string GetBiblioFull(bool bold = true)
        {
            Biblio biblio = new Biblio(this);
            return biblio.GetBiblio(true, bold, "<b>", "</b>", "<br>");
        }

        /// <summary>
        /// Loads by id from DOC only, not DOCOFF; an unknown id gives an empty string.
        /// </summary>
        public static string Biblio(int docId, bool light = false)
        {
            MarcRecord rec = MarcRecord.Load(docId);
            if (rec.IsEmpty())
                return "";
            return rec.GetBiblio(light);
        }

        // Возвращает vleft->(лист связанных записей)->(лист значений vright)
        public List<string> GetAllLinkedSubTags(string LinkedSubTag) 
        { 
        
            List<string> list = new List<string>();

            // The argument is normalized by MarcTag.GetSubTagCode and must then have seven
            // characters: a link tag plus a subfield code. For "461200a", each 461 tag becomes a
            // record and its 200a values are gathered in tag order; GetTitle uses this call. Any
            // other length returns an empty list.
            string linkedCode = MarcTag.GetSubTagCode(LinkedSubTag, true);

            if (linkedCode.Length != 7)
                return list;

            string tag = tt.Left(linkedCode, 3);
            string findtag = linkedCode.Substring(3);

            List<MarcTag> mt = GetTags(tag);

            foreach (MarcTag mm in mt)
            {             
                MarcRecord rec2 = mm.LinkTagToRec();                
                List<string> list1 = rec2.GetAllSubTags(findtag);                                
                list.AddRange(list1);
            }
            return list;
        }

        // Возвращает vleft->(лист связанных записей)->(подполе)
        public List<MarcSubtag> GetAllLinkedMarcSubTags(string LinkedSubTag)
        {
            // Reads embedded fields directly inside the link tags, in the layout ToLinkTag
            // produces: a subfield 1 holding the embedded tag code opens each embedded field, and
            // the subfields after it belong to that field.
            List<MarcSubtag> list = new List<MarcSubtag>();

            if (!MarcTag.IsLinkSubTag(LinkedSubTag))
                return list;

            string tag = LinkedSubTag.Substring(0, 3);
            string linkedTag = LinkedSubTag.Substring(3, 3);
            string code = LinkedSubTag.Substring(6, 1);
            List<MarcTag> mt = GetTags(tag);
            foreach (MarcTag mm in mt)
            {
                // ok is reset for each link tag and switched at each subfield 1. For "461200a",
                // only the a subfields after a subfield 1 starting with "200" are collected, up to
                // the next subfield 1.
                bool ok = false;
                foreach (MarcSubtag v in mm)
                {
                    if (v.Code == "1")
                    {
                        ok = v.Val.StartsWith(linkedTag);
                    }
                    else if (ok && v.Code == code)
                    {
                        // The objects added are the ones held by this record's tags, not copies.
                        list.Add(v);
                    }
                }

            }
            return list;
        }
        
        // Возвращает высокоуровневую запись с помощью подполя связи
        public MarcRecord GetHighDoc()
        {
            // Ids of zero or below, including the -1 from GetHighDocId, give an empty record.
            int docId = GetHighDocId();
            if (docId <= 0)
                return new MarcRecord();
            return MarcRecord.Load(docId);
        }

        // Возвращает идентификатор высокоуровневой записи
        public int GetHighDocId()
        {
            // Reads the BindTag subfield and looks up, through EvvoRix.GetDocIdBySubtag, the
            // record whose 0010 holds that value; returns -1 when the subfield is empty.
            string s = this.GetSubTag(BindTag);
            if (tt.IsEmpty(s))
            {
                return -1;
            }
            return EvvoRix.GetDocIdBySubtag("0010", s);
        }
        
        // Проверяет наличие записей у объекта
        public bool IsEmpty()
        {
            // The Load methods return an empty record instead of null on a miss, so callers test
            // this.
            return Count == 0;
        }
        
        // Список дочерних записей
        public List<MarcRecord> GetLowDocs()
        {
            List<MarcRecord> list = new List<MarcRecord>();
            // Reverses GetHighDocId: finds records whose BindTag subfield holds this record's 0010
            // value and skips any id that loads empty. A record without 0010 has no children.
            string s = this.GetSubTag("0010");
            if (tt.IsEmpty(s))
                return list;
            List<int> ids = EvvoRix.GetDocIdsBySubtag(BindTag, s);
            foreach (int docId in ids)
            {
                MarcRecord rec = MarcRecord.Load(docId);
                if (!rec.IsEmpty())
                    list.Add(rec);
            }
            return list;
        }
        
        // Добавляет тэг к записи
        public void AddTag(MarcTag mt)
        {
            // Unlike the List.Add it wraps, this marks the record modified.
            Modify = true;
            this.Add(mt);
        }

        public MarcTag AddTag(string tag, string subtags)
        {
            if (!MarcTag.IsTag(tag, false))
                return null;
            MarcTag mt = new MarcTag(tag);
            // Each line of subtags becomes one MarcSubtag; an invalid tag returns null and adds
            // nothing.
            List<string> list = tt.ToList(subtags, "\n", false, false);
            foreach (string t in list)
            {
                mt.Add(new MarcSubtag(t));
            }
            Add(mt);
            return mt;
        }

        public void AddTags(string tags) // для специальных процедур
        {
            // Each entry must be longer than five characters. The first five go to AddTag as the
            // tag argument and the rest as its subfield lines; shorter entries are skipped.
            List<string> list = tt.ToList(tags, "\r", false, false);
            foreach (string t in list)
            {
                if (t.Length <= 5)
                    continue;
                AddTag(t.Substring(0, 5), t.Substring(5));
            }
        }

        public void Set001()
        {
            // Runs only when the record has no 001. The new value is a GUID in "N" format: 32 hex
            // digits without hyphens.
            MarcTag mt = GetTag("001");
            if (!mt.IsEmpty())
                return;
            SetSubTag("0010", Guid.NewGuid().ToString("N"));
        }

        public void Set000()
        {
            // A missing leader, or one that is not exactly 24 characters, is replaced by the
            // default value before positions 6 and 7 are overwritten.
            MarcTag mt = GetTag("000");
            if (mt.IsEmpty() || mt.GetSubTag("0").Length != 24)
            {
                SetSubTag("0000", "00000nam  2200217   4500");
                mt = GetTag("000");
            }
            MarcSubtag m0 = mt.GetMarcSubTag('0');
            // Positions 6 and 7 take RecType and BibLevel, which Parse reads back; with RecType
            // "a" and BibLevel "m" they become "am". Longer values would change the leader length.
            m0.Val = m0.Val.Substring(0, 6) + RecType + BibLevel + m0.Val.Substring(8);
        }

        // Функция действия и вспомогательные функции
        public bool SaveRec()
        { // DocId == 0 - INSERT очевидно
            // The order of steps matters: the leader, 001 and 0050 date are filled before empty
            // tags are dropped and the tags are sorted. This lets the new control fields take
            // their place in code order before InsertRec or UpdateRec calls Unparse.
            Set000();
            Set001();
            SetSubTag("0050",tt.GetMarcDate());
            RemoveEmptyTags();
            SortTags();
            if (DocId == 0)
                return InsertRec();
            return UpdateRec();
        }

        public bool InsertRec() // DocId==0
        {
            // DocId is assigned before the INSERT runs, so later SaveRec calls take the update
            // path.
            DocId = GetNewDocId();
            string item = Unparse();
            // ITEM goes in as a parameter. RecType and BibLevel are formatted into the text with
            // single quotes doubled and null turned into an empty string. Returns true when the
            // returned count is positive.
            string sql = string.Format("INSERT INTO DOC (DOC_ID,RECTYPE,BIBLEVEL,ITEM) VALUES({0},'{1}','{2}',@item)",DocId,(RecType ?? "").Replace("'", "''"),(BibLevel ?? "").Replace("'", "''"));
            int g = db.conn.ExecWithParam(sql, new SqlParameter("@item", item));
            return g>0;
        }

        public bool UpdateRec()
        {
            string item = Unparse();
            // Handles the columns like InsertRec; returns false when the count is zero, such as
            // when no row has this DocId.
            string sql = string.Format(@"UPDATE DOC SET RECTYPE='{1}',BIBLEVEL='{2}',ITEM=@item WHERE DOC_ID={0}", DocId, (RecType ?? "").Replace("'", "''"), (BibLevel ?? "").Replace("'", "''"));
            int g = db.conn.ExecWithParam(sql, new SqlParameter("@item", item));
            return g > 0;
        }

        public static int GetNewDocId()
        {
            // The batch increments the DBRES counter named DOC_ID and returns the new value, and
            // the method subtracts one. A counter at 41 becomes 42, and the method returns 41.
            return db.conn.GetInt("declare @docId as int update DBRES set @docId=IRES=IRES+1 WHERE NAME='DOC_ID' select @docId AS DOC_ID")-1;
        }

        public void AddKeyWords(string keyWords)
        {
            List<string> list = tt.ToList(keyWords, ",;", true, true);
            if (list.Count==0)
                return;
            // All keywords go into the first tag with the code from mf.URT, created if missing,
            // one subfield each; the tag's subfields are sorted afterwards. An empty list leaves
            // the record unchanged.
            string stag = mf.URT("653a", "610a");
            MarcTag mt = GetOrAddTag(stag);
            
            foreach (string x in list)
            {
                mt.Add(stag.Substring(3, 1), x);
            }
            mt.SortSubtags();
        }

        public void AddAuthors(string authors)
        {
            List<string> list = tt.ToList(authors, ",;", true, true);
            if (list.Count == 0)
                return;
            // Unlike AddKeyWords, each author gets a new tag of its own.
            string stag = mf.URT("700a", "701a");
            foreach (string author in list)
            {
                MarcTag mt = new MarcTag(tt.Left(stag,3));
                mt.Add(stag.Substring(3,1),author);
                Add(mt);
            }
        }

        public MarcTag GetOrAddTag(string code)
        {
            // Returns the first tag with the code. When IsNull holds for the returned tag, it is
            // given the code and appended through AddTag, which sets Modify.
            MarcTag mt = GetTag(code);
            if (mt.IsNull())
            {
                mt.Code = code;
                AddTag(mt);
            }
            return mt;
        }

        public string DocToMarc(bool bInv)
        {
            // bInv adds one 993 tag per INV row to this record itself before conversion, so
            // repeated calls add them again.
            if (bInv) InvToMarc();
            // Field data comes from Unparse split at spTag; the 000 tag is skipped because the
            // leader is rebuilt below.
            List<string> qlist = tt.ToList(Unparse(), spTag, false, false);
            StringBuilder sbDir = new StringBuilder();
            StringBuilder sbRec = new StringBuilder();
            int j = 0;
            foreach (string tag in qlist)
            {
                string q = tag.Substring(0, 3);
                if (q == "000")
                    continue;
                // Control tags drop their first seven characters: the code, two indicators, the
                // delimiter and subfield code 0, which is the layout MarcToDocItem creates. Other
                // tags drop only the code and keep their indicators and subfields.
                int k = MarcTag.IsControlTag(tag, false) ?  7 : 3;
                string s = tag.Substring(k) + dTag;
                // Each directory entry is the code, a four-digit length and a five-digit offset,
                // and the length counts the field terminator. A first field of 5 characters gets
                // length 6 and offset 0, and the next field starts at 6. Lengths here are in
                // characters; ToUTF8 converts them to bytes.
                sbDir.AppendFormat("{0}{1:D4}{2:D5}", q, s.Length, j);
                j += s.Length;
                sbRec.Append(s);
            }
            sbRec.Append(spRec);
            sbDir.Append(spTag);
            // Record length is 24 plus the directory plus the data, and the base address is 24
            // plus the directory including its terminator. The fixed parts make the leader 24
            // characters when RecType and BibLevel are one character each.
            string s1 = string.Format("{0:D5}n{1}{2}  22{3:D5}   450",24 + sbDir.Length + sbRec.Length, RecType, BibLevel, 24 + sbDir.Length);
            s1 += mf.MARC21 ? "0": " ";
            string res = s1 + sbDir.ToString() + sbRec.ToString();
            // A leader length that differs from the result's length is passed to tt.Logout, and
            // the string is still returned.
            if (tt.ToInt(res.Substring(0, 5), 0) != res.Length)
                tt.Logout("Wrong MARC format!", "MarcRecord.DocToMarc", "", "");
            return res;
        }

        public void InvToMarc()
        {
            string letters = "abcdefghijklmnopqrstuvwxyz";
            if (DocId <= 0)
                return;
            // Columns map to subfield codes in SELECT order: INV_ID to a, DOC_ID to b, T990t to c
            // and so on, and the 25 columns fit in the 26 letters. A record without a positive
            // DocId gets nothing.
            QData d = QData.Load("SELECT INV_ID,DOC_ID,T990t,T090h,T090e, T090f, T090w, \r\n" +
                                 "T876c,T876p,T020d,T020e,T990n,CNT,REGDATE,INVMODE,CUSTOM1,CUSTOM2,CUSTOM3,\r\n" +
                                 "CUSTOM4,CUSTOM5,INT1,DATE1,SOURCE,RFID,SHELF FROM INV WHERE DOC_ID={0}", DocId);
            string tag = "993";
            foreach (QRow qr in d)
            {
                MarcTag mt = new MarcTag(tag);
                for (int i = 0; i < qr.Count; i++)
                {
                    mt.Add(letters[i].ToString(), qr[i].Val.ToString());
                }
                // AddTag marks the record modified for each row.
                AddTag(mt);
            }
        }

        public static string MarcToDocItem(string marcDoc)
        {
            
            StringBuilder sb = new StringBuilder();
            try
            {
                // Builds the internal leader tag: code 000, two blank indicators, subfield 0 and a
                // 24-character value. Positions 6 and 7 of that value are copied from the same
                // positions of the exchange leader, where Parse looks for them.
                sb.AppendFormat("000  {0}0     n{1}  2200217   4500",spSubtag, marcDoc.Substring(6, 2));
                int i = 24;
                // k is the base address minus one, which is the position of the directory
                // terminator. Entries before it are 12 characters each, so a base address of 61
                // gives k = 60 and n = (60 - 24) / 12 = 3.
                int k = tt.ToInt(marcDoc.Substring(12, 5), 0) - 1;
                int n = (k - i) / 12;
                for (int j = 0; j < n; j++)
                {
                    int len = tt.ToInt(marcDoc.Substring(i + 3, 4), 0);
                    int offset = tt.ToInt(marcDoc.Substring(i + 7, 5), 0);
                    sb.Append(spTag);
                    string s = marcDoc.Substring(i, 3);
                    sb.Append(s);
                    if (MarcTag.IsControlTag(s, false))
                    {
                        // Control fields get blank indicators and subfield 0 so they parse like
                        // single-subfield tags, and DocToMarc strips the same seven characters.
                        sb.Append("  \u001F0");
                    }
                    // Field data starts at offset + k + 1, which is the base address plus the
                    // offset, and len - 1 drops the field terminator.
                    sb.Append(marcDoc.Substring(offset + k + 1, len - 1));
                    i += 12;
                }
                return sb.ToString();
            }
            catch (Exception e)
            {
                // A malformed record stops the conversion, and the part built so far is returned
                // after the message goes to tt.Logout.
                tt.Logout(string.Format("Обнаружена некорректная запись при загрузке документов! {0}", e.Message), "", "", "");
                return sb.ToString();
            }
        }

        public static string ToUTF8(string marcDoc)
        {
            // Rewrites the directory lengths and offsets as UTF-8 byte counts while copying the
            // data unchanged; a 5-character field holding one Cyrillic letter gets length 6. The
            // base address in the leader is kept, since the directory keeps its size.
            StringBuilder sbDir = new StringBuilder();
            int i = 24; // offset 
            int k = tt.ToInt(marcDoc.Substring(12, 5), 0) - 1; // startOffset
            int n = (k - i) / 12; //tags count
            int offset = 0;
            for (int j = 0; j < n; j++)
            {
                int len = tt.ToInt(marcDoc.Substring(i + 3, 4), 0);
                int ofst = tt.ToInt(marcDoc.Substring(i + 7, 5), 0);
                string tag = marcDoc.Substring(i, 3);
                string content = marcDoc.Substring(ofst + k, len);
                int byteLen = Encoding.UTF8.GetByteCount(content);
                sbDir.AppendFormat("{0}{1:D4}{2:D5}", tag, byteLen, offset);
                offset += byteLen;
                i += 12;
            }
            // Record length is 24 for the leader, 12 per directory entry, the field bytes, and 2
            // for the directory and record terminators.
            int k2 = offset + 24 + (n * 12) + 2;
            string s = k2.ToString("D5") + marcDoc.Substring(5, 19);
            return string.Format("{0}{1}{2}", s, sbDir.ToString(), marcDoc.Substring(24 + n * 12));
        }

        public static string FromUTF8(string marcDoc)
        {
            int i = marcDoc.Length;
            // Input shorter than 24 characters, or not ending in the record terminator, is
            // returned as is.
            if (i < 24 || marcDoc[i - 1] != 0x1d)
                return marcDoc;
            // A field terminator is inserted before the record terminator when it is missing, and
            // the expected length i grows by one.
            if (marcDoc[i - 2] != 0x1e)
            {
                marcDoc = marcDoc.Substring(0, i - 1) + "\u001E\u001D";
                i += 1;
            }
            StringBuilder sbDir = new StringBuilder();
            int j = 24; // offset 
            // Here k is the base address itself, so the data starts at k, and n = (k - 24 - 1) /
            // 12 entries come before the directory terminator.
            int k = tt.ToInt(marcDoc.Substring(12, 5), 0); // startOffset
            string doc = marcDoc.Substring(k); //marc value
            int n = (k - j - 1) / 12; //tags count
            int o = 0;
            for (int q = 0; q < n; q++)
            {
                int startPos = o;
                // Each field length is recomputed in characters by scanning up to and including
                // the next dTag, and offsets run from the start of the data; the byte-based
                // numbers in the input are not used. If a terminator is missing, marcDoc is
                // returned without a rebuilt directory.
                o = doc.IndexOf(dTag, o) + 1;
                if (o == 0)
                    return marcDoc;
                int len = o - startPos;
                string tag = marcDoc.Substring(j, 3);
                sbDir.AppendFormat("{0}{1:D4}{2:D5}", tag, len, startPos);
                j += 12;
            }
            // The record length becomes the character count i. A result of another length is
            // passed to tt.Logout but still returned.
            string s = i.ToString("D5") + marcDoc.Substring(5, 19);
            string res = string.Format("{0}{1}{2}", s, sbDir.ToString(), marcDoc.Substring(24 + n * 12));
            if (res.Length != i)
                tt.Logout("Wrong Doc Length", "MarcRecord.FromUtf8", "", "");
            return res;
        }

        // Для функции SaveChanges у Biblio
        public bool IsModify()
        {
            // True when the record flag or any tag's IsModify is set.
            if (Modify)
                return true;
            return this.Find(x => x.IsModify()) != null;
        }
        
        public void SetModify()
        {
            if (Modify)
                return;
            // Only raises the flag from the tags' modify fields and never clears it.
            Modify = FindIndex(x => x.modify) >= 0;
        }
        
        public void ResetModify()
        {
            // Clears the flag at both record and tag level, as after a fresh load.
            Modify = false;
            foreach (MarcTag mt in this)
            {
                mt.ResetModify();
            }
        }

        public void RemoveEmptySubtags()
        {
            // SetModify afterwards carries any tag-level change into the record flag.
            ForEach(x => x.RemoveEmptySubtags());
            SetModify();
        }

        public void RemoveEmptyTags()
        {
            // Runs backwards so RemoveAt does not shift tags still to be checked; Modify is set
            // only when a tag is removed.
            for (int j = Count - 1; j >= 0; j--)
            {
                if (base[j].Count == 0)
                {
                    RemoveAt(j);
                    Modify = true;
                }
            }
        }

        // Тип документа
        public string GetDocType()
        {
            // 901t takes precedence; when it is empty, BibLevel is returned.
            string s = this.GetSubTag("901t");
            if (string.IsNullOrEmpty(s))
            {
                s = BibLevel;
            }
            return s;
        }

        public string GetDocTypeName()
        {
            // Unknown codes give "Документ", and under mf.MARC21 the article name gets an extra
            // suffix.
            string x = GetDocType();
            if (x == "m")
                return "Книга";
            if (x == "n")
                return "Отдельный том";
            if (x == "v")
                return "Многотомник";
            if (x == "a")
            {
                string res = "Статья";
                if (mf.MARC21)
                    res = tt.Append(res, "(мон.)", " ");
                return res;
            }
            if (x == "b")
                return "Статья из журнала";
            if (x == "d")
                return "Диссертация";
            // IndexOf of an empty string returns 0, so the IndexOf test alone would accept an
            // empty x; the tt.IsOn call comes first.
            if (tt.IsOn(x) && "cey".IndexOf(x) >= 0)
                return "Сост. часть";
            if (x == "p")
                return "Патенты, ГОСТы";
            if (x == "s")
                return "Номер журнала";
            if (x == "u")
                return "Журнал";
            if (x == "x")
                return "Подборка";
            return "Документ";
        }

        // Конвертирует запись в объект MarcTag, эквивалентный ссылке на запись (тэг 10) 
        public MarcTag ToLinkTag(string tag) // "tag~indexstring"
        {
            // Everything after the first three characters of tag becomes the indicators. A control
            // field adds subfield 1 holding its code and first subfield value. A data field adds
            // subfield 1 holding its code and indicators, then its own subfields: a 200 field with
            // indicators "1 " adds 1="2001 " followed by its subfields. GetAllLinkedMarcSubTags
            // reads this layout.
            MarcTag t = new MarcTag(tag);
            t.Inds = tag.Substring(3);
            foreach (MarcTag x in this)
            {
                if (MarcTag.IsControlTag(x.Code, false))
                {
                    t.Add("1", x.Code + x[0].Val);
                }
                else
                {
                    t.Add("1", x.Code + x.Inds);
                    foreach (MarcSubtag y in x)
                    {
                        t.Add(y);
                    }
                }
            }
            return t;
        }
        
        // Удаляет пустые подполя
        public void Norm()
        {
            // Each tag is normalized first and removed if left empty; the loop runs backwards so
            // removals do not skip tags.
            for (int i = Count - 1; i >= 0; i--)
            {
                base[i].Norm();
                if (base[i].IsEmpty())
                {
                    this.RemoveAt(i);
                }
            }
        }

        public string GetTitle(bool bSmart = true)
        {
            string res = "";
            Biblio biblio = new Biblio(this);
            // The first author from Biblio is combined with the title part at the end.
            string s1 = biblio.GetFirstAuthor(false, false);
            if (bSmart)
            {
                string tpe = GetSubTag("901t");
                // With bSmart, records of type "s" and "n" build the title from parts in order.
                // Under mf.RUSMARC these are the linked 461 titles, the record's own 200a and, for
                // "n", the linked 461 volume numbers. Otherwise "s" uses 245a with 245n. "n" uses
                // the parent title (773t, else the parent record's 245a), then the title (245a,
                // else all 245p) and the number (245n, else all 773g).
                if (mf.RUSMARC)
                {
                    if (tpe == "s")
                    {
                        string pov = tt.ToStr(GetAllLinkedSubTags("461200a"), ". ");
                        res = tt.Append(pov, GetSubTag("200a"), " ");
                    }
                    else if (tpe == "n")
                    {
                        string pov = tt.ToStr(GetAllLinkedSubTags("461200a"), ". ");
                        string num = tt.ToStr(GetAllLinkedSubTags("461200v"), ". ");
                        string glavzag = GetSubTags("200a", ". ");
                        res = tt.Append(tt.Append(pov, glavzag, ". "), num, ". ");
                    }

                }
                else
                {
                    if (tpe == "s")
                    {
                        res = tt.MT(GetSubTag("245a"), GetSubTag("245n"), " ");
                    }
                    if (tpe == "n")
                    {
                        string pov = GetSubTag("773t");
                        if (tt.IsEmpty(pov))
                        {
                            MarcRecord r = GetHighDoc();
                            if (!r.IsEmpty())
                                pov = r.GetSubTag("245a");
                        }
                        string glavzag = GetSubTag("245a");
                        if (tt.IsEmpty(glavzag))
                            glavzag = GetSubTags("245p", ". ");
                        string num = GetSubTag("245n");
                        if (tt.IsEmpty(num))
                            num = GetSubTags("773g", ". ");
                        res = tt.Append(tt.Append(pov, glavzag, ". "), num, ". ");
                    }
                }
            }
            // When the smart part gives nothing usable, all title subfields with the code from
            // mf.URT are used, separated by "; ".
            if (tt.IsOff(res))
                res = GetSubTags(mf.URT("245a", "200a"), "; ");

            // Author and title are passed to tt.MT with ". " as the separator, and doubled periods
            // are then collapsed.
            return tt.MT(s1, res, ". ").Replace("..",".");
        }
        
        // Код книгохранения
        public string GetShelfCode()
        {
            // Under mf.MARC21, 090a is tried before 852j; otherwise 852j comes before 899j. The
            // last fallback is returned even when empty.
            string s = "";
            if (mf.MARC21)
            {
                s = GetSubTag("090a");
                if (tt.IsOn(s))
                    return s;
                return GetSubTag("852j");
            }
            s = GetSubTag("852j");
            if (tt.IsOn(s))
                return s;
            return GetSubTag("899j");
        }
        
        // Авторский знак
        public string GetAuthSign()
        {
            // Uses the same fallback order as GetShelfCode, but with 090x and the i subfields.
            string s = "";
            if (mf.MARC21)
            {
                s = GetSubTag("090x");
                if (tt.IsOn(s))
                    return s;
                return GetSubTag("852i");
            }
            s = GetSubTag("852i");
            if (tt.IsOn(s))
                return s;
            return GetSubTag("899i");
        }

        //  Для биртовской карточки
        public string GetShelfCodeForCard()
        {
            // Works like GetShelfCode, except the last fallback joins every 899j with "<br />"
            // instead of taking only the first.
            string s = "";
            if (mf.MARC21)
            {
                s = GetSubTag("090a");
                if (tt.IsOn(s))
                    return s;
                return GetSubTag("852j");
            }
            s = GetSubTag("852j");
            if (tt.IsOn(s))
                return s;
            return GetSubTags("899j","<br />");
        }

        // Для PrepCatCard - подбиблиотеки
        public List<string> GetShelfCodesByBP(int idp)
        {
            // Collects the distinct non-empty INV shelves of this record, limited to the sigla ids
            // from SysApi.GetIdsListForBp, and appends the record's own shelf code when it is not
            // already listed. With no ids, only the record's own code can appear.
            List<string> list = new List<string>();
            List<int> ids = SysApi.GetIdsListForBp(idp); 
            if (ids.Count() > 0)
            {
                list = QRow.GetStringList("SELECT DISTINCT SHELF FROM INV WHERE DOC_ID={0} AND SIGLA_ID IN({1}) AND (SHELF IS NOT NULL AND SHELF <> N'')", DocId, tt.ToIn(ids, ", ", "0"));
            }
            string s = GetShelfCode();
            if (tt.IsOn(s) && list.IndexOf(s) < 0)
            {
                list.Add(s);
            }
            return list;
        }
        
        // Для карточки каталогизации
        public List<string> GetShelfList()
        {
            // n comes from the BiblioParams.ShowShelfCode setting. With n = 0 the list holds only
            // the record's shelf code. With 1 it holds the INV shelves, or the record's code when
            // INV has none. With 2 it holds the INV shelves plus the record's code. Any larger n
            // gives only the INV shelves, and a negative n gives nothing.
            int n = tt.ToInt(tt.GetProp.Invoke("BiblioParams.ShowShelfCode", "", -1),0);
            string s = GetShelfCode();
            List<string> list = new List<string>();
            if (n > 0)
            {
                list = QRow.GetStringList("SELECT DISTINCT SHELF FROM INV WHERE DOC_ID={0} AND (SHELF IS NOT NULL AND SHELF <> N'')", DocId);
            }
            if (tt.IsOn(s))
            {
                if ((n == 0 && list.Count==0) || (n == 1 && list.Count == 0) || n == 2)
                    list.Add(s);
            }
            return list;
        }

        // Возвращает строку, содержащую сведения о шифре: код книгохранения и авторский знак
        public string GetCodes(string sep=" - ")
        {
            return tt.MT(GetShelfCode(),GetAuthSign(),sep);
        }
    }
}
