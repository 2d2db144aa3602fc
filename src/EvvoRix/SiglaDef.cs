/*
 * Describes one SIGLAS row. After BindDoc it also holds how many copies of a document the sigla
 * has, has in hand and has on order, and whether the document can be ordered there. A shared
 * priority list of sigla ids, read from the SiglasPriority setting, drives Comparison. Every Clear
 * call, and so every constructor, makes sure that list is loaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace EvvoRix
{
	public class SiglaDef
	{
		/// <summary>
		/// Guards the one-time fill of aPrior when several threads create objects at once.
		/// </summary>
		static object locker = new object();
		static public List<int> aPrior
		{
			get;
			set;
		}

		public int Priority
		{
			get;
			set;
		}

		public int IDS;
		public string SHORTNAME;
		public bool STORAGE;
		public bool ACCLEVEL;
		public int DocId
		{
			get;
			set;
		}

		public int TotalItems
		{
			get;
			set;
		}

		public int HandItems
		{
			get;
			set;
		}

		public int FreeItems
		{
			get;
			set;
		}

		public int OrderItems
		{
			get;
			set;
		}

		public bool ReadyToOrder
		{
			get;
			set;
		}

		public bool LastItem
		{
			get;
			set;
		}

		public static void LoadPriorList()
		{
			lock (locker)
			{
				if (aPrior == null)
				{
					aPrior = new List<int>();
					// Names with no SIGLAS match give id 0 and are skipped. The list is built only
					// while aPrior is null.
					var parts = tt.ToList(Par.SPARAM("SiglasPriority"), ",");
					foreach (var part in parts)
					{
						var ids = GetIdByName(part);
						if (ids > 0) aPrior.Add(ids);
					}
				}
			}
		}

		public static int Comparison(int ids1, int ids2)
		{
			// Ids not in aPrior rank 9999, after every listed id. With aPrior [7,3],
			// Comparison(3,7) is 1-0=1, so 7 sorts first, and Comparison(5,3) is 9999-1, also
			// positive. aPrior must already be filled.
			var idx1 = aPrior.IndexOf(ids1);
			if (idx1 < 0) idx1 = 9999;
			var idx2 = aPrior.IndexOf(ids2);
			if (idx2 < 0) idx2 = 9999;
			return idx1-idx2;
		}

		public SiglaDef()
		{
			Clear();
		}

		/// <summary>
		/// light keeps the identity and storage flags and clears only the per-document counters, so
		/// BindDoc can reuse a loaded sigla.
		/// </summary>
		public void Clear(bool light=false)
		{
			LoadPriorList();

			if (!light)
			{
				SHORTNAME="";
				IDS=0;
				STORAGE=false;
				ACCLEVEL = false;
			}

			DocId=0;
			TotalItems=0;
			HandItems=0;
			FreeItems=0;
			OrderItems=0;
			ReadyToOrder=false;
			LastItem=false;
		}

		public static int GetIdByName(string name)
		{
			return db.conn.GetInt(string.Format("SELECT ID FROM SIGLAS WHERE SHORTNAME={0}", tt.ToSql(name)));
		}

		public static string GetNameById(int ids)
		{
			return db.conn.GetString(string.Format("SELECT SHORTNAME FROM SIGLAS WHERE ID={0}", ids));
		}

		public bool Load(int ids)
		{
			Clear();
			string sql = string.Format("SELECT ID AS IDS,SHORTNAME,STORAGE,ACCLEVEL FROM SIGLAS WHERE ID={0}", ids);
			db.LoadRowToMembers(sql, this);
			return IDS>0;
		}

		public static List<SiglaDef> LoadList(string cond)
		{
			var list = new List<SiglaDef>();
			// cond is placed after FROM as given, so it must carry its own WHERE; an empty cond
			// lists every sigla.
			var sql = string.Format("SELECT ID AS IDS,SHORTNAME,STORAGE,ACCLEVEL FROM SIGLAS {0}", cond);
			var qData = QData.Load(sql);
			foreach (var qRow in qData)
			{
				var def = new SiglaDef();
				qRow.ToMembers(def);
				list.Add(def);
			}
			return list;
		}

		// Указанный документ находится в указанной сигле
		public void BindDoc(int docId)
		{
			Clear(true);
			TotalItems = db.conn.GetInt(string.Format("SELECT SUM(CNT) FROM INV WHERE DOC_ID={0} AND SIGLA_ID={1}", docId, IDS));
			// With no copies of the document here, DocId stays 0 and ReadyToOrder stays false.
			if (TotalItems==0) return;
			DocId = docId;
			OrderItems = db.conn.GetInt(string.Format("SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={0} AND INV_ID IS NULL AND IDS={1} AND STATE IN (2,6,7,9)", docId, IDS));
			HandItems = db.conn.GetInt(string.Format("SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={0} AND IDS={1} AND INV_ID IS NOT NULL AND STATE IN(4,5,7,9,10,12)", docId, IDS));
			FreeItems = TotalItems - HandItems;
			if (ACCLEVEL) 
			{
				ReadyToOrder = false;
				return;
			}

			int orderClass = Par.IPARAM("OrderPermissionLevel");
			// OrderPermissionLevel 1 checks all copies, other levels only free ones, and level 3
			// also subtracts pending orders. Example: 5 copies, 3 in hand and 1 order at level 3
			// give 5-3-1=1. That sets LastItem, and ordering is allowed unless DoNotHandLastItem
			// is on, in which case RevokeLastItemIndicator decides.
			int checkedItems = (orderClass == 1) ? TotalItems : FreeItems;
			if (orderClass==3) checkedItems -= OrderItems;
			if (checkedItems<=0) ReadyToOrder = false;
			if (checkedItems>1) ReadyToOrder = true;
			if (checkedItems==1)
			{
				LastItem = true;
				if (!Par.BPARAM("DoNotHandLastItem"))
				{
					ReadyToOrder = true;
					return;
				}
				ReadyToOrder = RevokeLastItemIndicator(docId);
			}
		}

		public bool RevokeLastItemIndicator(int docId)
		{
			string colum = Par.SPARAM("RevokeLastItemInvColumn");
			// True when any copy of the document in this sigla has '1' in the INV column named by
			// RevokeLastItemInvColumn; with no column set the result is false.
			if (tt.IsEmpty(colum)) return false;
			string sql = string.Format("SELECT 1 FROM INV WHERE DOC_ID={0} AND SIGLA_ID={1} AND {2}='1'", docId, IDS, colum);
			return !db.conn.IsEmpty(sql);
		}

		public bool LoadByName(string sname)
		{
			string sql = string.Format("SELECT ID AS IDS,SHORTNAME,STORAGE,ACCLEVEL FROM SIGLAS WHERE SHORTNAME={0}", tt.ToSql(sname));
			// Unlike Load, this does not Clear first, so counters from an earlier BindDoc remain.
			return db.LoadRowToMembers(sql, this);
		}

		/// <summary>
		/// Указанный экземпляр единственный в указанной сигле
		/// </summary>
		bool IsLastItem(int idp, int ids, int docId)
		{
			// True only when exactly one copy is free and no exemption applies. The exemptions are
			// the setting being off, the point's STATUS equal to bpReadingRoom, the revoke column
			// being set, and DocDef.IsItemHandedOnReadingRoom returning true.
			if (!Par.BPARAM("DoNotHandLastItem")) return false;
			var bp = new BPDef();
			bp.Load(idp);
			if (bp.STATUS == BPDef.bpReadingRoom) return false;
			var sigla = new SiglaDef();
			sigla.Load(ids);
			if (sigla.RevokeLastItemIndicator(docId)) return false;
			if (DocDef.IsItemHandedOnReadingRoom(docId, ids)) return false;
			string sql = string.Format("SELECT SUM(CNT) FROM INV WHERE DOC_ID={0} AND SIGLA_ID={1}", docId, ids);
			int exemps = db.conn.GetInt(sql);
			if (exemps == 0) return false;
			sql = string.Format("SELECT count(*) FROM BOOKSTATES WHERE DOC_ID={0} AND IDS={1} AND INV_ID IS NOT NULL AND STATE IN(4,5,7,9,10,12)", docId, ids);
			int hand = db.conn.GetInt(sql);
			int free = exemps - hand;
			return free == 1;
		}

		public static bool BookInStorage(int iInvId)
		{
			return 1 == db.conn.GetInt(string.Format("SELECT S.STORAGE FROM SIGLAS S, INV I WHERE I.SIGLA_ID=S.ID AND I.INV_ID={0}", iInvId));
		}

		bool IsStorage(int iSiglaId)
		{
			return 1 == db.conn.GetInt(string.Format("SELECT STORAGE FROM SIGLAS WHERE ID={0}", iSiglaId));
		}
	}
}
