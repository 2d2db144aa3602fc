/*
 * Builds a reader record on top of QRow, turning the ID, RDR_ID, NAME, BRANCH_ID and PINCODE
 * columns into typed properties that read and write the row's items. Building from a row copies
 * its items, fills a blank NAME through the static GetReaderName hook, and looks up the ReaderCode
 * for the CODE column through SysApi.GetReaderCode. Debt and on-hand counts are queried from
 * BOOKSTATES on first use and cached; ResetDebt clears only the debt cache. ReaderCode's bDebt
 * flag decides whether overdue books count against the reader.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Name starts as "" and the other members at 0 or false; bDebt switches the debt checks in
/// IsDebtor and DenyOrder on.
/// </summary>
public class ReaderCode
{
    public string Name { get; set; }
    public int MaxHand { get; set; }
    public int MaxOrder { get; set; }
    public bool bDebt { get; set; }

    public ReaderCode()
    {
        Name = "";
    }
}

namespace EvvoRix
{
    public class ReaderData : QRow
    {
        /// <summary>
        /// Static hook shared by all instances; while it is null, a blank name stays blank.
        /// </summary>
        public delegate string GetReaderNameFunc(string id);
        public static GetReaderNameFunc GetReaderName { get; set; }

        /// <summary>
        /// Getters go through the As* accessors, so a missing column reads as 0 or ""; setters use
        /// Set, which replaces an existing item.
        /// </summary>
        public int idr { get { return AsInt("ID"); } set { Set("ID", value); } }
        public string RdrId { get { return AsString("RDR_ID"); } set { Set("RDR_ID", value); } }
        public string Name { get { return AsString("NAME"); } set { Set("NAME", value); } }

        public int BranchId { get { return AsInt("BRANCH_ID"); } set { Set("BRANCH_ID", value); } }

        public string PinCode { get { return AsString("PINCODE"); } set { Set("PINCODE", value); } }

        public ReaderCode Code { get; set; } = new ReaderCode();

        /// <summary>
        /// Only the parameterless constructor fills these, each with a single 0; the other
        /// constructors leave them null.
        /// </summary>
        public List<int> IdpList { get; set; }
        public List<int> IdsList { get; set; }

        #region delayed
        /// <summary>
        /// Null means the count has not been queried yet.
        /// </summary>
        private int? debtCount;
        private int? handCount;
        #endregion

        public ReaderData()
        {
            Code = new ReaderCode();
            IdpList = new List<int>();
            IdpList.Add(0);
            IdsList = new List<int>();
            IdsList.Add(0);
            PinCode = "";
        }

        /// <summary>
        /// Loads the reader row through SysApi.GetReader and hands it to the row constructor.
        /// </summary>
        public ReaderData(string rdrId)
            : this(SysApi.GetReader(rdrId, 0))
        {
        }

        public ReaderData(QRow qr)
        {
            // Copies the references of qr's items, so this object and qr share the same QItem
            // instances.
            AddRange(qr);
            // When RDR_ID is off, the name and code lookups are skipped and Code keeps the blank
            // ReaderCode from its initializer.
            if (tt.IsOff(RdrId)) return;
            if (tt.IsOff(Name) && GetReaderName != null) Name = GetReaderName(RdrId);

            // The indexer returns "" when there is no CODE column; a null lookup result is
            // replaced by a blank ReaderCode.
            ReaderCode code = SysApi.GetReaderCode(this["CODE"]);
            Code = code != null ? code : new ReaderCode();
        }

        /// <summary>
        /// Counts items in state 4 whose RETDATE is before today and caches the result until
        /// ResetDebt.
        /// </summary>
        public int DebtCount
        {
            get
            {
                if (!debtCount.HasValue)
                {
                    debtCount = QRow.GetInt("SELECT COUNT(*) FROM BOOKSTATES WHERE RDR_ID={0} AND STATE=4 AND RETDATE < {1}", tt.ToSql(RdrId, true, true), tt.ToSql(DateTime.Today, false));
                }
                return debtCount.Value;
            }
        }

        private bool? debtor { get; set; }

        public bool Debtor
        {
            get
            {
                if (!debtor.HasValue)
                {
                    debtor = IsDebtor();
                }
                return debtor.Value;
            }
        }

        /// <summary>
        /// Unless bIgnoreForbidOnDebts is set, a code without bDebt returns false without querying.
        /// With three overdue books and bDebt false, IsDebtor() is false while IsDebtor(true) is
        /// true.
        /// </summary>
        public bool IsDebtor(bool bIgnoreForbidOnDebts = false)
        {
            if (!bIgnoreForbidOnDebts && !Code.bDebt) return false;

            return DebtCount > 0;
        }

        public void ResetDebt()
        {
            debtCount = null;
            debtor = null;
        }
        /// <summary>
        /// Counts all items in state 4 with no date filter; this cache is not cleared by ResetDebt.
        /// </summary>
        public int HandCount
        {
            get
            {
                if (handCount.HasValue) return handCount.Value;

                handCount = QRow.GetInt("SELECT COUNT(*) FROM BOOKSTATES WHERE RDR_ID={0} AND STATE=4", tt.ToSql(RdrId, true, true));
                return handCount.Value;
            }
        }

        /// <summary>
        /// True only when the code has bDebt set and DebtCount is above zero.
        /// </summary>
        public bool DenyOrder { get { return Debtor && Code.bDebt; } }

        public bool IsOn()
        {
            return tt.IsOn(RdrId);
        }

    }

    /// <summary>
    /// Property names serve as keys when QRow.ToProperties fills an instance from a reader row;
    /// BRANCH_ID is a field and is filled only by ToMembers.
    /// </summary>
    public class ReaderDataColumns
    {
        public string RDR_ID { get; set; }
        public string CODE { get; set; }
        public string NAME { get; set; }
        public DateTime BIRTHDAY { get; set; }
        public string PASSPORT { get; set; }
        public string ADDRESS { get; set; }
        public string EMAIL { get; set; }
        public string HOMEPHONE { get; set; }
        public string WORKPHONE { get; set; }
        public string PAGER { get; set; }
        public string EMPLOYMENT { get; set; }
        public string COURSE { get; set; }
        public string PROFESSION { get; set; }
        public string POST { get; set; }
        public string BARCODE { get; set; }
        public string RFID { get; set; }
        public string RDR_GUID { get; set; }
        public string NATIONALITY { get; set; }
        public string COUNTRY { get; set; }
        public string FACULTY { get; set; }
        public string SGROUP { get; set; }
        public string SFORM { get; set; }
        public string SPERIOD { get; set; }
        public string SPECIALITY { get; set; }
        public string SPCODE { get; set; }
        public string SPROFILE { get; set; }
        public DateTime REGDATE { get; set; }
        public DateTime REREGDATE { get; set; }
        public string NOTES { get; set; }
        public string SEX { get; set; }
        public string BOOKPOINTS { get; set; }
        public string CUSTOM1 { get; set; }
        public string CUSTOM2 { get; set; }
        public string CUSTOM3 { get; set; }
        public string CUSTOM4 { get; set; }
        public string CUSTOM5 { get; set; }
        public string CUSTOM6 { get; set; }
        public string CUSTOM7 { get; set; }
        public string CUSTOM8 { get; set; }
        public string CUSTOM9 { get; set; }
        public string CUSTOM10 { get; set; }
        public string CUSTOM11 { get; set; }
        public string CUSTOM12 { get; set; }
        public string CUSTOM13 { get; set; }
        public string CUSTOM14 { get; set; }
        public string CUSTOM15 { get; set; }
        public string CUSTOM16 { get; set; }
        public string CUSTOM17 { get; set; }
        public string CUSTOM18 { get; set; }
        public string CUSTOM19 { get; set; }
        public string CUSTOM20 { get; set; }
        public string PINCODE { get; set; }
        public string ACC { get; set; }
        public DateTime DATE1 { get; set; }
        public DateTime DATE2 { get; set; }
        public DateTime DATE3 { get; set; }
        public DateTime DATE4 { get; set; }
        public int INT1 { get; set; }
        public int INT2 { get; set; }
        public int INT3 { get; set; }
        public int INT4 { get; set; }
        public int BRANCH_ID;
    }
}
