/*
 * Reads the system's reference tables: the sigla ids linked to a book point, one reader row, and a
 * reader category copied into a ReaderCode.
 */
using System.Collections.Generic;

namespace EvvoRix
{
	/// <summary>
	/// Обращения к справочникам системы: сиглы пункта выдачи, читатели, категории читателей
	/// </summary>
	public static class SysApi
	{
		public static List<int> GetIdsListForBp(int idp)
		{
			return db.conn.GetIntList(string.Format("SELECT IDS FROM POINTSIGLA WHERE IDP={0}", idp));
		}

		public static QRow GetReader(string rdrId, int branchId)
		{
			string sql = string.Format("SELECT * FROM READERS WHERE RDR_ID={0}", tt.ToSql(rdrId, true, true));
			// A branchId of zero or less searches readers of every branch.
			if (branchId > 0) sql += " AND BRANCH_ID=" + branchId;
			return QRow.Load(sql);
		}

		public static ReaderCode GetReaderCode(string code)
		{
			var def = RdrCodeDef.LoadByName(code);
			// An unknown category is recognised by an empty NAME and gives null.
			if (tt.IsEmpty(def.NAME)) return null;
			var rc = new ReaderCode();
			rc.Name = def.NAME;
			rc.MaxHand = def.MAXHAND;
			rc.MaxOrder = def.MAXORDER;
			rc.bDebt = def.DEBT;
			return rc;
		}
	}
}
