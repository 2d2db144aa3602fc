/*
 * Holds one RDRCODE reader category with its limits, loaded by id, by name or by a reader's id
 * through one condition loader.
 */
namespace EvvoRix
{
	public class RdrCodeDef
	{
		public int ID;
		public string NAME;
		public int MAXHAND;		// количество книг на руках
		public int MAXORDER;	// количество заказов, запросов
		public bool DEBT;

		public RdrCodeDef()
		{
			Clear();
		}

		public static RdrCodeDef LoadByCond(string cond)
		{
			var def = new RdrCodeDef();
			string sql = string.Format("SELECT {0} FROM RDRCODE WHERE {1}", tt.MembersToString(def), cond);
			db.LoadRowToMembers(sql, def);
			return def;
		}

		public static RdrCodeDef Load(int id)
		{
			var cond = "ID="+id.ToString();
			return LoadByCond(cond);
		}

		public static RdrCodeDef LoadByName(string name)
		{
			var cond = string.Format("NAME={0}", tt.ToSql(name));
			return LoadByCond(cond);
		}

		public static RdrCodeDef LoadByRdrId(string rdrId)
		{
			// Picks the RDRCODE row whose NAME equals that reader's CODE in READERS.
			var cond = string.Format("NAME IN(SELECT CODE FROM READERS WHERE RDR_ID = {0})", tt.ToSql(rdrId));
			return LoadByCond(cond);
		}
		
		public void Clear()
		{
			// Defaults before each load: 30 books in hand, 30 orders and DEBT on; ID is left
			// unchanged.
			MAXHAND = 30;
			MAXORDER = 30;
			DEBT = true;
			NAME = "";
		}
	}
}
