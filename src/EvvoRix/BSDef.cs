/*
 * Holds one BOOKSTATES row and loads it by IDBS or by any condition. Insert adds a new row and
 * keeps the returned id. Update compares the object with an earlier snapshot and writes only the
 * changed columns. Delete removes the row by IDBS. Clone or the copy constructor gives that
 * snapshot, so the usual order is load, clone, edit, then Update(clone).
 */
using System;
using System.Data;

namespace EvvoRix
{
	public class BSDef
	{
		public int IDBS { get; set; }
		public string RDR_ID { get; set; }
		public int INV_ID { get; set; }
		public int DOC_ID { get; set; }
		public BS STATE { get; set; }
		public int IDP { get; set; }
		public DateTime CHSDATE { get; set; }
		public DateTime RETDATE { get; set; }
		public string FLAGS { get; set; }
		public int IDS { get; set; }

		public BSDef Clone(){ return new BSDef(this); }

		public static bool In(BS bstate, params BS [] args)
		{
			foreach (var state in args) if (state == bstate) return true;
			return false;
		}

		public BSDef(){Clear();}
		public BSDef(BSDef bs)
		{
			IDBS = bs.IDBS;
			RDR_ID = bs.RDR_ID;
			INV_ID = bs.INV_ID;
			DOC_ID = bs.DOC_ID;
			STATE = bs.STATE;
			IDP = bs.IDP;
			CHSDATE = tt.Clone(bs.CHSDATE);
			RETDATE = tt.Clone(bs.RETDATE);
			FLAGS = bs.FLAGS;
			IDS = bs.IDS;
		}

		public void Clear()
		{
			// Zero ids and BS.NOTHING mark an empty record; Insert needs IDBS to be 0 and refuses
			// NOTHING.
			IDBS=INV_ID=DOC_ID=IDP=IDS=0;
			STATE=BS.NOTHING;
			// new DateTime(0) is zero ticks, the smallest DateTime value.
			CHSDATE = new DateTime(0);
			RETDATE = new DateTime(0);
			RDR_ID = "";
			FLAGS = "";
		}

		public static BSDef Load(int idbs)
		{
			string cond = string.Format("IDBS={0}", idbs);
			return LoadByCond(cond);
		}

		public static BSDef LoadByCond(string cond)
		{
			var bs = new BSDef();
			string sql = "SELECT IDBS,RDR_ID,INV_ID,DOC_ID,STATE,IDP,CHSDATE,RETDATE,FLAGS,IDS FROM BOOKSTATES WHERE ";
			sql += cond;
			db.LoadRowToProperties(sql, bs);
			return bs;
		}

		/// <summary>
		/// bsOld must hold the row as it was before the edits; a column goes into the SET list only
		/// when its value differs from bsOld. With no differences no query runs and the result is
		/// true. Otherwise the result is true when at least one row was updated.
		/// </summary>
		public bool Update(BSDef bsOld)
		{
			string up = "UPDATE BOOKSTATES SET ";
			string whr = string.Format(" WHERE IDBS={0}", IDBS);
			var set = "";
			string tmp;

			if (bsOld.RDR_ID != RDR_ID)
			{
				tmp = string.Format("RDR_ID={0}", tt.ToSql(RDR_ID));
				set = tt.MT(set, tmp, ",");
			}

			if (bsOld.INV_ID != INV_ID)
			{
				set = tt.MT(set, string.Format("INV_ID={0}", INV_ID), ",");
			}

			if (bsOld.DOC_ID != DOC_ID)
			{
				set = tt.MT(set, string.Format("DOC_ID={0}", DOC_ID), ",");
			}

			if (bsOld.STATE != STATE)
			{
				set = tt.MT(set, string.Format("STATE={0}", (int)STATE), ",");
			}

			if (bsOld.IDP != IDP)
			{
				set = tt.MT(set, string.Format("IDP={0}", IDP), ",");
			}

			if (bsOld.CHSDATE != CHSDATE)
			{
				set = tt.MT(set, string.Format("CHSDATE={0}", tt.ToSql(CHSDATE, false)), ",");
			}

			if (bsOld.RETDATE != RETDATE)
			{
				set = tt.MT(set, string.Format("RETDATE={0}", tt.ToSql(RETDATE, false)), ",");
			}

			if (bsOld.FLAGS != FLAGS)
			{
				// An empty FLAGS is written as SQL null rather than as an empty string.
				tmp = tt.IsEmpty(FLAGS) ? "null" : tt.ToSql(FLAGS);
				set = tt.MT(set, "FLAGS="+tmp, ",");
			}

			if (bsOld.IDS != IDS)
			{
				set = tt.MT(set, string.Format("IDS={0}", IDS), ",");
			}
			if (string.IsNullOrEmpty(set)) return true;
			string sql = up + set + whr;
			int result = db.conn.Exec(sql);
			return result > 0;
		}

		public bool Insert()
		{
			// A record that already has an IDBS, or that lacks a reader, point, document, state or
			// CHSDATE, is refused before any query runs.
			if (IDBS != 0
				|| tt.IsEmpty(RDR_ID)
				|| IDP == 0
				|| DOC_ID == 0
				|| STATE == BS.NOTHING
				|| tt.IsEmpty(CHSDATE)) return false;

			string fields = "";
			string values = "";

			if (!tt.IsEmpty(RDR_ID))
			{
				fields = "RDR_ID";
				values = tt.ToSql(RDR_ID);
			}

			if (INV_ID > 0)
			{
				fields = tt.MT(fields, "INV_ID", ",");
				values = tt.MT(values, INV_ID.ToString(), ",");
			}

			if (DOC_ID > 0)
			{
				fields = tt.MT(fields, "DOC_ID", ",");
				values = tt.MT(values, DOC_ID.ToString(), ",");
			}

			if ((int)STATE > 0)
			{
				fields = tt.MT(fields, "STATE", ",");
				values = tt.MT(values, ((int)STATE).ToString(), ",");
			}

			if (IDP > 0)
			{
				fields = tt.MT(fields, "IDP", ",");
				values = tt.MT(values, IDP.ToString(), ",");
			}

			if (!tt.IsEmpty(CHSDATE))
			{
				fields = tt.MT(fields, "CHSDATE", ",");
				// Dates go in as the numeric OLE Automation value from ToOADate, not as a date
				// literal.
				values = tt.MT(values, tt.ToStr(CHSDATE.ToOADate(), false, true), ",");
			}

			if (!tt.IsEmpty(RETDATE))
			{
				fields = tt.MT(fields, "RETDATE", ",");
				values = tt.MT(values, tt.ToStr(RETDATE.ToOADate(), false, true), ",");
			}

			if (!tt.IsEmpty(FLAGS))
			{
				fields = tt.MT(fields, "FLAGS", ",");
				values = tt.MT(values, tt.ToSql(FLAGS), ",");
			}

			if (IDS > 0)
			{
				fields = tt.MT(fields, "IDS", ",");
				values = tt.MT(values, IDS.ToString(), ",");
			}

			var sql = string.Format("INSERT INTO BOOKSTATES ({0}) VALUES({1}); ", fields, values);
			// The new id is kept in IDBS, so a second Insert on the same object is refused by the
			// check at the top.
			IDBS = db.conn.Insert(sql);
			return IDBS>0;
		}

		public bool Delete(bool putStat = false)
		{
			if (IDBS==0) return false;
			string sql = string.Format("DELETE FROM BOOKSTATES WHERE IDBS={0}", IDBS);
			int result = db.conn.Exec(sql);
			// STATE is set to BS.DELETED only for the statistics call and is then restored, so the
			// object keeps its previous state.
			if (putStat && result > 0)
			{
				var stat = new MarcStat();
				var tmp = this.STATE;
				this.STATE = BS.DELETED;
				stat.BSLogout(this);
				this.STATE= tmp;
			}
			// True only when exactly one row was removed.
			return result==1;
		}

		public static bool StateIn(BS state, params BS [] args)
		{
			foreach (var p in args) if (p==state) return true;
			return false;
		}

		public string GetStateName(int state)
		{
			return db.conn.GetString("SELECT STNAME FROM STATES WHERE IDST="+state.ToString());
		}
	}
}
