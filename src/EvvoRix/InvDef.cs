/*
 * Mirrors one INV inventory row in public fields named after its columns. It loads that row by id,
 * by code or by a free condition, and inserts new rows after filling defaults. Static helpers look
 * up inventory and document ids by code. Shelf code lookup prefers the row's SHELF and falls back
 * to the bibliographic record of DOC_ID.
 */
using System;
using System.Linq;

namespace EvvoRix
{
	public class InvDef
	{
		public int INV_ID;	
		public int DOC_ID;
		public string T990t;
		public string T090h;
		public string T090e;
		public string T090f;
		public string T090w;
		public string T876c;
		public string T876p;
		public string T020d;
		public string T020e;
		public string T990n;
		public string RFID;
		public string SHELF;
		public int CNT;		// количество книг данного инвентаря (по умолчанию=1)
		public DateTime REGDATE; // регистрация 990$e ^dyyyymmdd или текущая, если не задана
		public string INVMODE;  //(849$a) I - если есть 090$e, иначе U
		public string CUSTOM1;
		public string CUSTOM2;
		public string CUSTOM3;
		public string CUSTOM4;
		public string CUSTOM5;
		public int INT1;	// целочисленное дополнительное поле
		public DateTime DATE1;	// Дата дополнительное поле
		public string SOURCE;		// Источник  // произвольная строка (обязательно)
		public int SIGLA_ID;

		public InvDef()
		{
			tt.ClearMembers(this);
		}

		public string GetIdentifSign(int invId, out int codeType)
		{
			codeType = 0;
			var q = QRow.Load("SELECT T090e, T876p, RFID FROM INV WHERE INV_ID={0}", invId);
			// Checks T090e, T876p and RFID in that order, and codeType gets the index of the first
			// value tt.IsOn accepts. A T090e hit and no hit at all both leave codeType 0; when
			// nothing matches the result is "".
			for (int i = 0; i < q.Count(); i++)
			{
				if (tt.IsOn(q.AsString(i)))
				{
					codeType = i;
					return q.AsString(i);
				}
			}
			return "";
		}

		public bool IsIdentified()
		{
			// Uses this object's INV_ID. isnull turns missing columns into empty strings before
			// they are joined, so any one filled code makes the result non-empty.
			var s = QRow.GetString("SELECT isnull(T090e,'') + isnull(T876p,'')  + isnull(RFID,'') FROM INV WHERE INV_ID={0}", INV_ID);
			return tt.IsOn(s);
		}

		public static int GetInvId(string code, bool barCodeIsInv)
		{
			string fld = barCodeIsInv ? "T090e" : "T876p";
			string sql = string.Format("SELECT INV_ID FROM INV WHERE {0}={1}", fld, tt.ToSql(code));
			return db.conn.GetInt(sql);
		}

		public static int GetDocId(int invId)
		{
			return db.conn.GetInt("SELECT DOC_ID FROM INV WHERE INV_ID="+invId.ToString());
		}

		public static InvDef LoadByCond(string cond)
		{
			var inv = new InvDef();
			// The column list comes from this class's member names, so every field must keep
			// matching an INV column.
			string sql = string.Format("SELECT {0} FROM INV WHERE {1}", tt.MembersToString(inv), cond);
			db.LoadRowToMembers(sql, inv);
			return inv;
		}

		public static InvDef Load(int invId)
		{
			string cond = string.Format("INV_ID={0}", invId);
			return LoadByCond(cond);
		}

		public static InvDef LoadByCode(string code)
		{
			string cond = string.Format("T876p={0} OR RFID={0}", tt.ToSql(code));
			return LoadByCond(cond);
		}

		public static string GetShelfCode(int invId, MarcRecord rec = null)
		{
			var inv = Load(invId);
			return inv.GetShelfCode(rec);
		}

		public string GetShelfCode(MarcRecord rec = null)
		{
			// An instance with INV_ID 0, such as one whose load found no row, yields "".
			if (INV_ID == 0) return "";
			if (tt.IsOn(SHELF)) return SHELF;
			if (rec == null) rec = MarcRecord.Load(DOC_ID);
			return rec.GetShelfCode();
		}

		public static string GetShelfCode(QRow qInv, MarcRecord rec = null)
		{
			if (tt.IsOn(qInv["SHELF"])) return qInv["SHELF"];
			if (rec == null) rec = MarcRecord.Load(qInv.AsInt("DOC_ID"));
			return rec.GetShelfCode();
		}

		public int Insert()
		{
			if (DOC_ID <= 0) return 0;
			INVMODE = tt.IsOn(T090e) ? "I" : "U";
			// CNT and REGDATE get defaults. The sigla id and the T090f name are each filled from
			// the other when only one of them is given.
			if (CNT <= 0) CNT = 1;
			if (tt.IsEmpty(REGDATE)) REGDATE = DateTime.Now;
			// Сигла - добавлена из рек. исполнения
			if (SIGLA_ID > 0 && tt.IsOff(T090f))
			{
				T090f = SiglaDef.GetNameById(SIGLA_ID);
			}
			else if (SIGLA_ID == 0 && tt.IsOn(T090f))
			{
				SIGLA_ID = SiglaDef.GetIdByName(T090f);
			}
			string sql = db.BuildInsertQuery("INV", this, "INV_ID");
			// The returned id is not stored back into INV_ID.
			return db.conn.Insert(sql);
		}
	}
}
