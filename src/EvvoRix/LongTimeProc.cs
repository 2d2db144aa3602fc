using System;

namespace EvvoRix
{
    /// <summary>
    /// Класс работы с длительныыми процессами/задачами
    /// </summary>
    public static class LTProc
    {
        /// <summary>
        /// Поставить в очередь задачу перестройки словаря
        /// </summary>
        /// <param name="name">Название словаря, которое должно быть в Conf.LC1/WordFields[].DictName</param>
        public static void RebuildDict(string name)
        {
            // Only RebuildDict passes a dictionary name. The other tasks pass docId.
            SetLTP(LTP.RebuildDict,0,name);
        }

        /// <summary>
        /// Поставить в очередь задачу обновления словарей
        /// </summary>
        public static void RefreshAllDicts(int docId)
        {
            SetLTP(LTP.RefreshAllDicts, docId);
        }

        /// <summary>
        /// Поставить в очередь задачу полной перестройки всех словарей
        /// </summary>
        public static void RebuildAllDicts(int docId)
        {
            SetLTP(LTP.RebuildAllDicts,docId);
        }

        /// <summary>
        /// Поставить в очередь задачу перестройки всех индексов
        /// </summary>
        public static void BuildIdxAll(int docId)
        {
            SetLTP(LTP.BuildIdxAll, docId);
        }

        /// <summary>
        /// Записать задачу в длительные процессы 
        /// </summary>
        /// <param name="opCode">Код действия</param>
        /// <param name="docId">Условия отбора документов для Ltp_*Filtered(), или 0</param>
        /// <param name="name">Название словаря из Conf.LC1/WordFields[].DictName</param>
        /// <param name="tparam">Произвольный текст-параметр для Ltp_*(), или ""</param>
        /// <param name="iparam">Произвольный целый параметр для Ltp_*(), или 0</param>
        /// <param name="rparam">Результат операции, или ""</param>
        /// <param name="staffId">Код сотрудника или 0</param>
        public static void SetLTP(LTP opCode, int docId = 0, string name = "", string tparam = "",
                                  int iparam = 0, string rparam = "",int staffId=0)
        {
            // docId and the text values go through tt.ToSql, while iparam and staffId are written
            // as plain numbers.
            var sql = string.Format("INSERT INTO LONGTIMEPROC(OPCODE,DOC_ID,NAME,TPARAM,IPARAM,RPARAM, STAFF_ID) VALUES ({0},{1},{2},{3},{4},{5},{6})",
                                                              (int)opCode, tt.ToSql(docId), tt.ToSql(name), tt.ToSql(tparam), iparam, tt.ToSql(rparam),staffId);
            db.conn.Exec(sql);
        }

        /// <summary>
        /// получить задачу из длительных процессов
        /// </summary>
        /// <returns>строка в QRow</returns>
        public static QRow GetLTP()
        {
            // Picks the oldest task not yet started, by ID. StartLTP setting SDATE is what takes a
            // row out of this query.
            return QRow.Load("SELECT TOP 1 * FROM LONGTIMEPROC WHERE SDATE IS NULL ORDER BY ID");
        }

        /// <summary>
        /// Обработать задачу как взятую в работу указанная строка LTProcess
        /// </summary>
        /// <param name="qltp">QRow LTProcess</param>
        public static void StartLTP(QRow qltp)
        {
            QRow.Exec("UPDATE LONGTIMEPROC SET SDATE={0} WHERE ID={1}", tt.ToSql(DateTime.Now,false), qltp.AsInt("ID"));
        }

        /// <summary>
        /// Закончить обработку указанной строки в LTProcess
        /// </summary>
        /// <param name="qltp">QRow LTProcess</param>
        /// <param name="retCode">Результат (0-успешно)</param>
        /// <param name="msg">Сообщение об ошибке</param>
        public static void DoneLTP(QRow qltp, int retCode, string msg = "", string rparam = "")
        {
            QRow.Exec("UPDATE LONGTIMEPROC SET FDATE={0}, RETCODE={1}, MSG={2}, RPARAM={3} WHERE ID={4}", tt.ToSql(DateTime.Now,false), retCode, tt.ToSql(msg), tt.ToSql(rparam), qltp.AsInt("ID"));
        }

        /// <summary>
        /// Закончить обработку указанной строки в LTProcess
        /// </summary>
        /// <param name="qltp">QRow LTProcess</param>
        /// <param name="qret">QRow результатов выполнения методов</param>
        public static void DoneLTP(QRow qltp, QRow qret)
        {
            // A missing result row or a NULL RESULT is recorded as -1 with "Unknown error".
            if (qret == null || qret.IsNull("RESULT")) { DoneLTP(qltp, -1, "Unknown error"); return; }
            DoneLTP(qltp, qret.AsInt("RESULT"), qret.AsString("MSG"));
        }

        /// <summary>
        /// Переставить указанную строку в конец очереди
        /// </summary>
        /// <param name="qltp">QRow LTProcess</param>
        public static void MoveToEnd(QRow qltp)
        {
            if (qltp.IsEmpty()) return;
            // The copy gets a new ID, which places it after the others in GetLTP's ORDER BY ID.
            // SDATE is copied too, so a row already started stays out of GetLTP. RPARAM, RETCODE,
            // FDATE and MSG are not carried over.
            db.conn.Exec(string.Format("INSERT INTO LONGTIMEPROC(OPCODE,DOC_ID,NAME,TPARAM,IPARAM,QDATE,SDATE,STAFF_ID) SELECT OPCODE,DOC_ID,NAME,TPARAM,IPARAM,QDATE,SDATE,STAFF_ID FROM LONGTIMEPROC WHERE ID={0} DELETE FROM LONGTIMEPROC WHERE ID={0}",qltp.AsInt("ID")));
        }
    }
}
