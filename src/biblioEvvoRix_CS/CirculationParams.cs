using System;

namespace EvvoRix
{
    public class CirculationParams
    {
        public int uid { get; set; }
        public int idp { get; set; }
        /// <summary>
        /// Срок в днях или предельная дата (OADate), в течение которого должен быть возвращен (продлен) документ
        /// </summary>
        public int RetBookParam { get; set; }
        /// <summary>
        /// Срок в днях или предельная дата (OADate), на который читателю возможно продление 
        /// </summary>
        public int ProlongBookParam { get; set; }

        /// <summary>
        /// Each value is read per uid. The defaults are point 0 and 30 for both terms.
        /// </summary>
        public CirculationParams(int uid)
        {
            this.uid = uid;
            idp = tt.ToInt(tt.GetProp("Circulation.IDP", "0", uid), 0);
            RetBookParam = tt.ToInt(tt.GetProp("Circulation.RetBookParam", "30", uid), 0);
            ProlongBookParam = tt.ToInt(tt.GetProp("Circulation.ProlongBookParam", "30", uid), 0);
        }

        /// <summary>
        /// Сколько осталось дней до последнего возврата/продления
        /// </summary>
        public int DaysTo
        {
            get
            {
                // Values of 30000 and above are read as an OADate, smaller ones as a day count.
                // Example: 14 gives 14; today's OADate plus 5 gives 5; a past date gives a
                // negative result.
                if (RetBookParam >= 30000)
                    return RetBookParam - (int)(DateTime.Today.ToOADate());
                else
                    return RetBookParam;
             }
        }
        /// <summary>
        /// Предельная дата возврата/продления
        /// </summary>
        public DateTime DateTo
        {
            get
            {
                // A day count is added to today. An OADate integer becomes midnight of that date.
                if (RetBookParam >= 30000)
                    return DateTime.FromOADate(RetBookParam);
                else
                    return DateTime.Today.AddDays(RetBookParam) ;
            }
        }
        /// <summary>
        /// True, если в параметрах заданное кол-во дней
        /// </summary>
        public bool bDaysTo {  get { return RetBookParam < 30000; } }
        /// <summary>
        /// Сколько осталось дней для продления
        /// </summary>
        public int DaysProlong
        {
            get
            {
                // Same rule as DaysTo, applied to ProlongBookParam.
                if (ProlongBookParam >= 30000)
                    return ProlongBookParam - (int)(DateTime.Today.ToOADate());
                else
                    return ProlongBookParam;
            }
        }
        /// <summary>
        /// Предельная дата для продления
        /// </summary>
        public DateTime DateProlong
        {
            get
            {
                if (ProlongBookParam >= 30000)
                    return DateTime.FromOADate(ProlongBookParam);
                else
                    return DateTime.Today.AddDays(ProlongBookParam) ;
            }
        }
        /// <summary>
        /// True, если заданное кол-во дней
        /// </summary>
        public bool bDaysProlong { get { return ProlongBookParam < 30000; } }
    }
}
