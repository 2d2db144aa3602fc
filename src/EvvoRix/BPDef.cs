/*
 * Loads one BOOKPOINTS row, by id or short name, into its properties. Static helpers map a point
 * id to its name and back, list the sigla names tied to a point or a document, and check whether a
 * sigla belongs to a point.
 */
using System.Data;
using System.Collections.Generic;

namespace EvvoRix
{
	public class BPDef
	{
		/// <summary>
		/// STATUS value that SiglaDef.IsLastItem compares against before it counts free copies.
		/// </summary>
		public const int bpReadingRoom = 1;

		public int IDP { get; set; }
		public string SHORTNAME { get; set; }
		public int STATUS { get; set; }
		public int BRANCH_ID { get; set; }
		/// <summary>
		/// Clear leaves this as an empty list; only LoadIds fills it, from SysApi.GetIdsListForBp
		/// for the current IDP.
		/// </summary>
		public List<int> aIds { get; set; }
		public int m_docId { get; set; }

		public BPDef(){ Clear(); }
		public BPDef(int idp){ Load(idp); }
		public BPDef(string name){ Load(name); }

		public bool Load(int idp)
		{
			string cond = string.Format("idp={0}", idp);
			return LoadBP(cond);
		}

		public bool Load(string name)
		{
			string cond = string.Format("SHORTNAME={0}", tt.ToSql(name));
			return LoadBP(cond);
		}

		public bool LoadBP(string cond)
		{
			// Clear runs first, so a lookup that finds no row leaves IDP at 0 and the method
			// returns false. GetName and GetIDP then return the cleared "" and 0.
			Clear();
			string sql = "SELECT IDP,SHORTNAME,STATUS,BRANCH_ID FROM BOOKPOINTS WHERE " + cond;
			db.LoadRowToProperties(sql, this);
			return IDP>0;
		}

		public void Clear()
		{
			IDP=0;
			STATUS=0;
			SHORTNAME="";
			BRANCH_ID=0;
			m_docId=0;
			aIds = new List<int>();
		}

		public void LoadIds()
		{	aIds = SysApi.GetIdsListForBp(IDP);
		}

		public static string SiglasToString(int IDP, int docID)
		{
			string bpsql = ""; string docsql ="";
			string sql = "SELECT SHORTNAME FROM SIGLAS";

			// Each filter is built only when its id is positive, so a zero id adds no restriction
			// from that side.
			if (IDP>0) bpsql = string.Format("ID = ANY(SELECT IDS FROM POINTSIGLA WHERE IDP={0})", IDP);
			if (docID>0) docsql = string.Format("ID = ANY(SELECT SIGLA_ID FROM INV WHERE DOC_ID={0})", docID);
			string part = tt.MT(bpsql, docsql, " AND ");
			sql = tt.MT(sql, part," WHERE ");
			return tt.ToStr(db.conn.GetStringList(sql), ", ");
		}

		public static string GetName(int idp)
		{
			BPDef bp = new BPDef();
			bp.Load(idp);
			return bp.SHORTNAME;
		}

		public static int GetIDP(string name)
		{
			BPDef bp = new BPDef();
			bp.Load(name);
			return bp.IDP;
		}

		public static bool IsSiglaInBP(int ids, int idp)
		{
			string sql = string.Format("SELECT IDPS FROM POINTSIGLA WHERE IDS={0} AND IDP={1}", ids, idp);
			return !db.conn.IsEmpty(sql);
		}
	}
}
