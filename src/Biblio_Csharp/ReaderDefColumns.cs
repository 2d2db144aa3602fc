namespace EvvoRix
{
    /// <summary>
    /// Параметры читателя 
    /// </summary>
    public class ReaderColumns
    {
        /// <summary>
        /// Property names here double as READERS column names. ReaderDef builds its SELECT, INSERT
        /// and UPDATE text from them by reflection, so renaming or adding a property changes that
        /// SQL.
        /// </summary>
        public string RDR_ID { get; set; }    //  [VARCHAR](17) NOT NULL,
        public string CODE { get; set; }      //  [VARCHAR](17) NOT NULL,
        public string NAME { get; set; }      //  [VARCHAR](80) NULL,
        public string AUTHORITY { get; set; } //  [VARCHAR](80) NULL,
        public string ADDRESS { get; set; }   //  [VARCHAR](80) NULL,
        public string REPORTDATE { get; set; }//  [VARCHAR](10) NULL,
        public string DOCTYPE { get; set; }   //  [VARCHAR](MAX) NULL,
        public string DOCNUM { get; set; }    //  [VARCHAR](12) NULL,
        public string DOCSER { get; set; }    //  [VARCHAR](12) NULL,
        public string EXPIRY { get; set; }    //  [VARCHAR](10) NULL,
        public string EDUCATION { get; set; } //  [VARCHAR](20) NULL,
        public string WORK { get; set; }      //  [VARCHAR](80) NULL,
        public string STUDY { get; set; }     //  [VARCHAR](80) NULL,
        public string RFID { get; set; }      //  [VARCHAR](13) NULL,
        public string BPID { get; set; }      //  [VARCHAR](3) NULL,
        public string DOCCATEGORY { get; set; } //  [VARCHAR](10) NULL,
        public string COMMENT { get; set; }   //  [VARCHAR](MAX) NULL,
        public string BIRTHDATE { get; set; } //  [VARCHAR](10) NULL,
        public string PHONE { get; set; }     //  [VARCHAR](20) NULL,
        public string DOCADDR { get; set; }   //  [VARCHAR](80) NULL

        /// <summary>
        /// The delegate property is static, so one assignment is shared by every instance.
        /// GetPropVal returns an empty string without calling it while tt.IsOff holds for it.
        /// </summary>
        public delegate string GetColumn(string colName);
        public static GetColumn GetRdrDefColumnVal { get; set; }

        public string GetPropVal(string propName)
        {
            if (tt.IsOff(GetRdrDefColumnVal))
                return "";

            return GetRdrDefColumnVal(propName);
        }
    }
}
