using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvvoRix
{
    /// <summary>
    /// Карточка документа, с привязанными пунктами книговыдачи
    /// </summary>
    public class DocDef   // карточка документа
    {
        /// <summary>
        /// Rec, aBP and aSigla stay null here, so IsEmpty is true, and members that walk aBP or
        /// aSigla expect one of the loading constructors to have run.
        /// </summary>
        public DocDef()
        {
        }

        /// <summary>
        /// Загрузка карточки документа из записи MARC
        /// </summary>
        /// <param name="rec">MARC-запись</param>
        public DocDef(MarcRecord rec)
        {
            Load(rec);
        }

        /// <summary>
        /// Загрузка карточки документа
        /// </summary>
        /// <param name="docId">Id записи документа</param>
        public DocDef(int docId)
        {
            var rec = MarcRecord.Load(docId);
            // A missing record still goes through Clear, so aBP and aSigla are empty lists rather
            // than null, and later lookups find nothing instead of failing.
            if (rec.IsEmpty()) { Clear(); return; }   // документ не найден
            Load(rec);

        }

        /// <summary>
        /// Карточка документа - пустая?
        /// </summary>
        /// <returns>true-пустая</returns>
        public bool IsEmpty()
        {
            return Rec == null || Rec.DocId == 0;
        }

        /// <summary>
        /// Очистка карточки документа
        /// </summary>
        public void Clear()
        {
            Rec = new MarcRecord();
            aSigla = new List<SiglaDef>();
            aBP = new List<BPDef>();
        }

        /// <summary>
        /// Загрузка карточки докумена из записи MARC
        /// </summary>
        /// <param name="rec">MARC-запись</param>
        /// <returns>true-okey</returns>
        bool Load(MarcRecord rec)
        {
            // Cleared first so that a call with DocId 0 returns false with empty lists and keeps
            // no data from an earlier load.
            Clear();
            if (rec.DocId == 0) return false;  // документ не найден

            Rec = rec;
            // ищем все IDS для DocId и соответствующего IDS ищем IDP
            var sql = string.Format("SELECT IDP,IDS FROM POINTSIGLA WHERE IDS IN(SELECT DISTINCT SIGLA_ID FROM INV WHERE DOC_ID={0})"+
                                    "  ORDER BY IDP", Rec.DocId);
            // The query gives one row per pair of issue point and storage holding copies of this
            // document, so a storage serving two points comes back twice. ORDER BY IDP leaves aBP
            // in ascending IDP order, since points are appended when first seen.
            var qdata = QData.Load(sql);
            // формируем в памяти aSigla и aBP - какие аббревиатуры, и к каким пунктам списаны
            foreach (var qrow in qdata)
            {
                var idp = qrow.AsInt(0);   // ИД пункта
                var ids = qrow.AsInt(1);   // ИД книгохранителя

                // Each storage is loaded, bound and given a priority once, however many points it
                // serves.
                var sigla = aSigla.Find(x => x.IDS == ids);
                if (sigla == null)
                {
                    sigla = new SiglaDef();
                    sigla.Load(ids);    // загрузка данных по книгохранилищу
                    sigla.BindDoc(Rec.DocId);
                    var n = SiglaDef.aPrior.IndexOf(sigla.IDS);
                    // Priority is the storage's index in SiglaDef.aPrior, or 9999 when it is not
                    // listed. With aPrior = {5, 3}, IDS 3 gets 1 and IDS 7 gets 9999.
                    sigla.Priority = n < 0 ? 9999 : n;
                    aSigla.Add(sigla);

                }

                // добавляем ИД книгохранилища в пункт книговыдачи
                var bp = aBP.Find(x => x.IDP == idp);
                if (bp == null)
                {
                    bp = new BPDef();
                    bp.Load(idp);
                    aBP.Add(bp);
                }
                bp.aIds.Add(ids);
            }
            // Sorted only after every row is read. OrderBook takes the first eligible storage in
            // this order, so the comparison decides which storage serves an order.
            foreach (var bp in aBP) bp.aIds.Sort((x, y) => { return SiglaDef.Comparison(x,y); });
            return true;
        }

        /// <summary>
        /// Тестирование возможности оформить заказ документа
        /// </summary>
        /// <param name="docId">ИД документа</param>
        /// <param name="idp">ИД пункта книговыдачии</param>
        /// <param name="rdr">Карта читателя</param>
        /// <returns>>0-код ошибки, 0-доступен к оформлению заказа</returns>
        public static int OrderTest(int docId, int idp, ReaderDef rdr)
        {
            // An unknown docId leaves aBP empty, so once past the preorder check the result is -1.
            var doc = new DocDef(docId);
            return doc.OrderBook(idp, rdr, true);
        }

        /// <summary>
        /// Тестирование возможности оформить заказ документа
        /// </summary>
        /// <param name="idp">ИД пункта книговыдачии</param>
        /// <param name="rdr">Карта читателя</param>
        /// <returns>>0-код ошибки, 0-доступен к оформлению заказа</returns>
        public int OrderTest(int idp, ReaderDef rdr)
        {
            return OrderBook(idp, rdr, true);
        }

        /// <summary>
        /// Заказ комплекта книг из книгонесущих`s
        /// </summary>
        /// <param name="idp">В каком пункте</param>
        /// <param name="rdr">Карта читателя</param>
        /// <param name="testOnly">true-тестирование без оформления заказа</param>
        /// <returns>BookStates.ID созданной записи</returns>
        public int OrderBook(int idp, ReaderDef rdr, bool testOnly=false)
        {
            // Reset before any early return so a refusal never reports the state left by a
            // previous call.
            OrderState = BS.NOTHING;
            // The preorder check runs only in test mode. A real order goes ahead even when a
            // PREORDERS row exists.
            if (testOnly && IsDocSelected(rdr.RDR_ID)) return -9;

            var bp = aBP.Find(x=>x.IDP==idp);
            if (bp == null) return -1;

            if (!ReaderDef.IsBPAccessibleForReader(rdr.RDR_ID, idp)) return -1; // к этому пункту нет доступа у читателя (BOOKPOINTSACC)

            // The limit is per reader and per point. With MAXORDER 3 and three rows in states 2,
            // 6, 7 or 9 at this point, the answer is -5.
            var sql = string.Format("SELECT count(*) FROM BOOKSTATES WHERE RDR_ID={0} AND IDP={1} AND STATE IN(2,6,7,9)",
                                                                                  tt.ToSql(rdr.RDR_ID), idp);
            var cnt = db.conn.GetInt(sql);
            if (cnt >= rdr.Rdc.MAXORDER) return -5;

            // There is no IDP filter, so an active record of this document for the reader at any
            // point refuses the order. GetInt gives 0 when there is none.
            sql = string.Format("SELECT IDBS FROM BOOKSTATES WHERE RDR_ID={0} AND DOC_ID={1} AND STATE IN(2,4,6,7,8,9,11,12)", 
                                tt.ToSql(rdr.RDR_ID), Rec.DocId);
            var bsId = db.conn.GetInt(sql);
            if (bsId > 0) return -4;

            if (rdr.Debtor) return -6;

            // ищем только не заказанные
            int ids = 0;

            BS lastState = BS.ORDER;
            int lastReason = -3;   // нет свободных экземпляров

            // Storages are tried in the order sorted by Load, and the loop stops at the first
            // eligible one. A storage holding only its last copy qualifies when a copy is out in a
            // reading room or this point has status BPDef.bpReadingRoom.
            foreach (var sigId in bp.aIds)
            {
                var siglaDef = aSigla.Find(x => x.IDS == sigId);  // книгохранилище-информация
                if (siglaDef!=null)
                {
                    if (siglaDef.ReadyToOrder ||
                        (siglaDef.LastItem && (IsItemHandedOnReadingRoom(Rec.DocId, sigId) || 
                                               (siglaDef.LastItem && bp.STATUS == BPDef.bpReadingRoom))))
                    {
                        ids = siglaDef.IDS;
                        if (Par.BPARAM("StraightwayToStorage") && siglaDef.STORAGE)
                        {
                            lastState = BS.ORDER_IN_STORAGE;
                        }
                        else
                        {
                            lastState = BS.ORDER;
                        }
                        break;
                    }
 
                    // Once any skipped storage had only its last copy, the result is -2, even if
                    // later storages simply had none free.
                    if (siglaDef.LastItem) lastReason = -2;
                }
            }
            if (ids == 0) return lastReason;

            var bs = new BSDef();
            bs.IDP = idp;
            bs.DOC_ID = Rec.DocId;
            bs.RDR_ID = rdr.RDR_ID;
            bs.STATE = lastState;
            bs.IDS = ids;
            bs.CHSDATE = DateTime.Now;

            if (!testOnly)
            {
                // Only a real order writes a row. In test mode bs is built and its IDBS returned
                // without an insert.
                bs.Insert();
                // если выдача в читальный зал то сразу ставим "Заказан"
                if (bs.STATE == BS.ORDER_IN_STORAGE)
                {
                    // bs2 takes its fields from bs with STATE set to ORDER and is logged before
                    // bs. The log therefore gets an ORDER entry followed by ORDER_IN_STORAGE,
                    // while the inserted row keeps ORDER_IN_STORAGE.
                    var bs2 = new BSDef(bs); bs2.STATE = BS.ORDER;
                    var ms2= new MarcStat();
                    ms2.BSLogout(bs2);
                }

                var ms = new MarcStat();
                ms.BSLogout(bs);
            }
            // Set only on the path that gets this far. Refusals leave the NOTHING set at the start
            // of the call.
            OrderState = bs.STATE;
            return bs.IDBS;
        }

        /// <summary>
        /// Получить информацию о количестве книг в карточке документа
        /// в разрезе пункта книговыдачи и без разреза
        /// </summary>
        /// <param name="idp">0-общее количество, <>0 только по этому пункту</param>
        /// <param name="TotalCount">Общее количество книг</param>
        /// <param name="HandCount">На руках</param>
        /// <param name="FreeCount">Свободно</param>
        /// <param name="OrderCount">Заказано</param>
        public void GetCountInfo(int idp, out int TotalCount, out int HandCount, out int FreeCount, out int OrderCount)
        {
            TotalCount = HandCount = FreeCount = OrderCount = 0;
            // With idp 0 each storage counts once. Per point, a storage shared by two points
            // counts in both, so per-point figures can add up to more than the total.
            if (idp == 0)
            {
                for (var j = 0; j < aSigla.Count; j++)
                {
                    TotalCount += aSigla[j].TotalItems;
                    HandCount += aSigla[j].HandItems;
                    FreeCount += aSigla[j].FreeItems;
                    OrderCount += aSigla[j].OrderItems;
                }
                return;
            }
            // по определенному пункту
            var bp = aBP.Find(x => x.IDP == idp);
            // An idp not linked to this document leaves all four counts at 0.
            if (bp != null)
            {
                foreach (var ids in bp.aIds)
                {
                    var siglaDef = aSigla.Find(x => x.IDS == ids); // книгохранилище-информация
                        if (siglaDef != null)
                        {
                            TotalCount += siglaDef.TotalItems;
                            HandCount += siglaDef.HandItems;
                            FreeCount += siglaDef.FreeItems;
                            OrderCount += siglaDef.OrderItems;
                        }
                }
            }
            return;
        }

        public string GetItemAllocationTable(ReaderDef rdr)
        {
            var TotalStr = "";
            var AbbrStr = "";
            var CountStr = "";

            foreach (var bp in aBP)
            {
                AbbrStr = bp.SHORTNAME;
                foreach (var ids in bp.aIds)
                {
                    var siglaDef = aSigla.Find(x => x.IDS == ids);  // книгохранилище-информация
                    if (siglaDef != null)
                    {
                        CountStr = tt.MT(CountStr, siglaDef.SHORTNAME, ":");
                        CountStr = tt.MT(CountStr, siglaDef.TotalItems.ToString(), ",");
                        // Storages with ACCLEVEL show FORBIDORDER in place of the free count.
                        string s = siglaDef.ACCLEVEL ? "FORBIDORDER" : siglaDef.FreeItems.ToString();
                        CountStr = tt.MT(CountStr, s, ",");
                        CountStr = tt.MT(CountStr, siglaDef.OrderItems.ToString(), ",");
                    }
                }

                AbbrStr = tt.MT(AbbrStr, CountStr, ";");
                // Cleared for each point so one point's storages never carry into the next.
                CountStr = "";
                int opCode = OrderTest(bp.IDP, rdr);
                // A refusal -k becomes k, the OrderBookMessage index. Anything not negative
                // becomes 0.
                opCode = opCode > 0 ? 0 : -opCode;
                AbbrStr = tt.MT(AbbrStr, opCode.ToString(), ";");
                TotalStr = tt.MT(TotalStr, AbbrStr, "|");
                AbbrStr = "";
            }
            return TotalStr;
        }

        /// <summary>
        /// Возвращает таблицу аббревиатур и кол-в книг
        /// </summary>
        /// <param name="rdr">Карта читателя</param>
        /// <returns>"ПунктК:Всего:Свободно:КодОперации:ИДдокумента_ИДпункта;ПунктК:..."</returns>
        public string GetAllocationTable(ReaderDef rdr)
        {
            var sb = new StringBuilder();
            foreach (var bp in aBP)
            {
                // Only points in the reader's branches are listed. A reader with no branch list
                // gets an empty string.
                if (rdr.aBranch == null || rdr.aBranch.IndexOf(bp.BRANCH_ID) < 0) continue; // нет такого филиала

                var TotalCount = 0;
                var HandCount = 0;
                var FreeCount = 0;
                var OrderCount = 0;
                GetCountInfo(bp.IDP, out  TotalCount, out  HandCount, out  FreeCount, out  OrderCount);

                var opCode = OrderTest(bp.IDP, rdr);
                opCode = opCode > 0 ? 0 : -opCode;

                if (sb.Length > 0) sb.Append(';');
                // Entries look like "AB:5:2:0:123_4", meaning point AB, 5 copies, 2 free, op 0,
                // document 123 and point 4. GetHtmlAllocationTable reads them back by position.
                sb.AppendFormat("{0}:{1}:{2}:{3}:{4}_{5}", bp.SHORTNAME, TotalCount, FreeCount, opCode, Rec.DocId, bp.IDP);
            }
            return sb.ToString();
        }

        public static string GetHtmlAllocationTable(string strTab)
        {
            if (string.IsNullOrEmpty(strTab)) return "";

            var sb = new StringBuilder();
            sb.Append("<table class = 'accTable'><tr><th>ПК</th><th>Всего</th><th>Доступно</th><th class=\"accTabOp\">Операция</th></tr>");

            var nTab = tt.ToList(strTab, ";", false, false);
            foreach (var s in nTab)
            {
                sb.Append("<tr>");
                var nFields = tt.ToList(s, ":", false, false);
                // Each entry must hold at least five ':' fields. The first three are point, total
                // and free.
                for (var i = 0; i < 3; i++) sb.Append(string.Format("<td>{0}</td>", nFields[i]));

                int op = tt.ToInt(nFields[3]);
                string strOp;
                // Codes from 1 up to the last message index show the message. Code 0 shows the
                // select link, whose id is SelectBook_ plus the "docId_idp" field. Anything else
                // shows an empty cell.
                if (op > 0 && op < OrderBookMessage.Length) strOp = OrderBookMessage[op];
                else if (op == 0)
                {
                    strOp = string.Format("<span class='hreftab' id='SelectBook_{0}'>Отобрать</span>", nFields[4]);
                }
                else strOp = "&nbsp;";
                sb.Append(string.Format("<td>{0}</td>", strOp));

                sb.Append("</tr>");
            }
            sb.Append("</table>");
            return sb.ToString();
        }


        /// <summary>
        /// Экземпляр документа выдан в читальный зал?
        /// </summary>
        /// <param name="docId">ИД документа в БД "Каталог"</param>
        /// <param name="ids">ИД книгохранилища</param>
        /// <returns>true-выдан</returns>
        public static bool IsItemHandedOnReadingRoom(int docId, int ids)
        {
            // True for any BOOKSTATES row of this document and storage at a point with STATUS 1,
            // whatever state that row is in.
            var sql = string.Format("SELECT 1 FROM BOOKSTATES WHERE DOC_ID={0} AND IDS={1} AND IDP IN(SELECT IDP FROM BOOKPOINTS WHERE STATUS=1)", docId, ids);
            return !db.conn.IsEmpty(sql);
        }

        /// <summary>
        /// Данный документ уже отобран данным читателем?
        /// </summary>
        /// <param name="rdrId">Код читателя</param>
        /// <returns>true-отобран</returns>
        public bool IsDocSelected(string rdrId)
        {
            return !db.conn.IsEmpty(string.Format("SELECT DOC_ID FROM PREORDERS WHERE DOC_ID={0} AND RDR_ID={1}", Rec.DocId, tt.ToSql(rdrId)));
        }

        /// <summary>
        /// Отобрать документ для заказа читателем
        /// </summary>
        /// <param name="docId">ИД документа</param>
        /// <param name="rdr">Карта читателя</param>
        /// <param name="idp">ИД пункта книговыдачи</param>
        /// <returns>true-отобран</returns>
        public static bool SelectBook(int docId, ReaderDef rdr, int idp)
        {
            var doc = new DocDef(docId);
            if (doc.IsEmpty()) return false;

            // Only a result of exactly 0 inserts the preorder. The -9 check in OrderTest refuses a
            // second preorder for the same reader and document.
            var rc = doc.OrderTest(idp, rdr);
            if(rc==0)
            {
                var sql = string.Format("INSERT INTO PREORDERS (RDR_ID,DOC_ID,IDP,PREORDDATE) VALUES({0},{1},{2},{3})", tt.ToSql(rdr.RDR_ID), docId, idp, tt.ToSql(DateTime.Now,false));
                var n = db.conn.Exec(sql);
                // True only when exactly one row was inserted.
                return n == 1;
            }
            return false;
        }

        /// <summary>
        /// Получить общее кол-во экземпляров
        /// </summary>
        /// <param name="docId">ИД документа</param>
        /// <param name="idp">ИД пункта книговыдачи (0-любой)</param>
        /// <returns>Общее кол-во экземпляров</returns>
        public static int GetTotalItems(int docId, int idp=0)
        {
            if (idp == 0)
            {
                // SUM over no rows is NULL, which GetInt turns into 0.
                return db.conn.GetInt(string.Format("SELECT SUM(CNT) FROM INV WHERE DOC_ID={0}", docId));
            }
            else
            {
                return db.conn.GetInt(string.Format("SELECT SUM(CNT) FROM INV WHERE DOC_ID={0} AND SIGLA_ID IN(SELECT IDS FROM POINTSIGLA WHERE IDP={1})", docId, idp));
            }
        }

        /// <summary>
        /// Получить общее кол-во выданных экземпляров
        /// </summary>
        /// <param name="docId">ИД документа</param>
        /// <param name="idp">ИД пункта книговыдачи (0-любой)</param>
        /// <returns>Общее кол-во экземпляров</returns>
        public static int GetBookedItems(int docId, int idp = 0)
        {
            if (idp == 0)
            {
                return db.conn.GetInt(string.Format("SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={0}", docId));
            }
            else
            {
                // Counts every BOOKSTATES row of the document, whatever its state.
                return db.conn.GetInt(string.Format("SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={0} AND IDS IN(SELECT IDS FROM POINTSIGLA WHERE IDP={1})", docId, idp));
            }
        }


        BS OrderState { get; set; }		// состояние (BS)

        // 1-выполнен, 2-не доступен читателю, 3-последний экземпляр не оформляется, 4-нет своб. экз., 5-книга уже заказана либо выдана, 6-Максимум заказов, 7-долги
        //             8-нечитатель, 9-книга в читальном зале, 10-книга отобрана
        public static string[] OrderBookMessage = {"Заказ выполнен", "Пункт книговыдачи не доступен читателю", "Последний экземпляр не выдается",
                                                    "Нет свободных экземпляров", "Книга уже заказана или выдана", "Достигнут лимит допустимого количества заказанных книг", "У читателя есть задолженность",
                                                    "Читатель не зарегистрирован", "Книга доступна в читальном зале", "Книга отобрана для заказа",
                                                    "Книга доступна в читальном зале"};

        public MarcRecord Rec { get; set; }					// запись документа
        public List<BPDef> aBP { get; set; }				// таблица книговыдачи
        public List<SiglaDef> aSigla { get; set; }		// таблица аббревиатур и состояний
    }
}
