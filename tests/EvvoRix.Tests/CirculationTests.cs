/*
 * Drives the circulation classes against the shared database: book state rows and the statistics
 * entry written on delete, inventory items, readers with their categories and debts, service
 * points and siglas. Helper methods insert siglas and points directly with SQL. Several static
 * delegates (MarcStat.GetUser, ReaderColumns.GetRdrDefColumnVal, ReaderDef.GetReaderName,
 * ReaderData.GetReaderName, tt.GetProp) are set just for one call and cleared right after, because
 * every test in the collection sees them.
 */
using System;
using System.Linq;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	[Collection("Database")]
	public class CirculationTests
	{
		readonly db conn;

		public CirculationTests(DatabaseFixture fx)
		{
			fx.Use();
			conn = fx.Conn;
		}

		/// <summary>
		/// Inserts a SIGLAS row and returns its identity; storage 1 is read back later as
		/// SiglaDef.STORAGE being true.
		/// </summary>
		int Sigla(string name, int storage = 0)
		{
			return conn.Insert(string.Format("INSERT INTO SIGLAS (SHORTNAME, STORAGE, ACCLEVEL) VALUES (N'{0}', {1}, 0)", name, storage));
		}

		/// <summary>
		/// Creates a point in branch 1 and links each given sigla to it through POINTSIGLA, in
		/// argument order.
		/// </summary>
		int Point(string name, params int[] siglas)
		{
			int idp = conn.Insert(string.Format("INSERT INTO BOOKPOINTS (SHORTNAME, STATUS, BRANCH_ID) VALUES (N'{0}', 0, 1)", name));
			foreach (int ids in siglas) conn.Exec(string.Format("INSERT INTO POINTSIGLA (IDP, IDS) VALUES ({0}, {1})", idp, ids));
			return idp;
		}

		[Fact]
		public void BookStatesInsertLoadUpdateAndDeleteWithStatistics()
		{
			var bs = new BSDef { RDR_ID = "R-BS", DOC_ID = 5, IDP = 3, IDS = 4, STATE = BS.ORDER, CHSDATE = new DateTime(2026, 3, 1) };
			// Insert sets IDBS to the new row's id, which Load then uses.
			Assert.True(bs.Insert());
			BSDef loaded = BSDef.Load(bs.IDBS);
			Assert.Equal((BS.ORDER, "R-BS", new DateTime(2026, 3, 1), 4), (loaded.STATE, loaded.RDR_ID, loaded.CHSDATE, loaded.IDS));
			Assert.Equal("Заказан", loaded.GetStateName((int)loaded.STATE));

			var changed = loaded.Clone();
			changed.STATE = BS.ORDER_IN_STORAGE;
			changed.RETDATE = new DateTime(2026, 4, 1);
			// Update takes the previous state to compare against, and it still succeeds when
			// nothing differs, as the second call checks.
			Assert.True(changed.Update(loaded));
			Assert.True(changed.Update(changed.Clone()));
			loaded = BSDef.LoadByCond("RDR_ID=N'R-BS'");
			Assert.Equal((BS.ORDER_IN_STORAGE, new DateTime(2026, 4, 1)), (loaded.STATE, loaded.RETDATE));

			MarcStat.GetUser = () => "librarian";
			// Delete(true) writes a MARCSTAT row with INT6 set to IDBS and the user from the
			// GetUser hook. The hook is cleared straight after, so later entries use the default
			// user.
			Assert.True(loaded.Delete(true));
			MarcStat.GetUser = null;
			Assert.True(BSDef.Load(bs.IDBS).IDBS == 0);
			var stat = QRow.Load("SELECT USERNAME, OPCODE, STR1, INT1, INT4, INT6, DATE1 FROM MARCSTAT WHERE INT6={0}", bs.IDBS);
			// The entry records DELETED as the state, not the state the row had, and the row's
			// RETDATE as DATE1.
			Assert.Equal(("librarian", 14, "R-BS", 5, (int)BS.DELETED), (stat.AsString("USERNAME"), stat.AsInt("OPCODE"), stat.AsString("STR1"), stat.AsInt("INT1"), stat.AsInt("INT4")));
			Assert.Equal(new DateTime(2026, 4, 1), stat.AsDateTime("DATE1"));

			// Insert refuses a row missing the reader id or the change date, and Delete refuses a
			// row never saved.
			Assert.False(new BSDef { DOC_ID = 5, IDP = 3, STATE = BS.ORDER, CHSDATE = DateTime.Now }.Insert());
			Assert.False(new BSDef { RDR_ID = "R-BS", DOC_ID = 5, IDP = 3, STATE = BS.ORDER }.Insert());
			Assert.False(new BSDef().Delete());
		}

		[Fact]
		public void InventoryInsertAndLookups()
		{
			int ids = Sigla("АБ-инв");
			int docId = new MarcRecord(Offline.Rec("200 1$aИнвентарь", "899  $j84(2)7")).SaveRec() ? conn.GetInt("SELECT MAX(DOC_ID) FROM DOC") : 0;
			var inv = new InvDef { DOC_ID = docId, T090e = "100200", T876p = "BAR-1", SIGLA_ID = ids };
			// This item has an inventory number and a barcode; the next one has only a sigla name
			// and a count of 3.
			int invId = inv.Insert();
			var plain = new InvDef { DOC_ID = docId, T090f = "АБ-инв", CNT = 3, REGDATE = new DateTime(2025, 5, 6) };
			int plainId = plain.Insert();

			InvDef loaded = InvDef.Load(invId);
			// Insert fills in the gaps: mode I, count 1, today's registration date, and T090f from
			// the sigla id. The name-only item gets mode U and its sigla id looked up from T090f.
			Assert.Equal(("I", 1, "АБ-инв", ids, DateTime.Today), (loaded.INVMODE, loaded.CNT, loaded.T090f, loaded.SIGLA_ID, loaded.REGDATE.Date));
			loaded = InvDef.Load(plainId);
			Assert.Equal(("U", 3, ids, new DateTime(2025, 5, 6)), (loaded.INVMODE, loaded.CNT, loaded.SIGLA_ID, loaded.REGDATE));
			Assert.Equal(invId, InvDef.LoadByCode("BAR-1").INV_ID);
			// The flag picks the column searched: true for the inventory number T090e, false for
			// the barcode T876p. Only the barcoded item counts as identified.
			Assert.Equal(invId, InvDef.GetInvId("100200", true));
			Assert.Equal(invId, InvDef.GetInvId("BAR-1", false));
			Assert.Equal(docId, InvDef.GetDocId(plainId));
			Assert.True(InvDef.Load(invId).IsIdentified());
			Assert.False(loaded.IsIdentified());
			int codeType;
			// For a row with a barcode, the identifying sign is its T876p, with code type 1.
			Assert.Equal("BAR-1", new InvDef().GetIdentifSign(conn.Insert(string.Format("INSERT INTO INV (DOC_ID, T876p) VALUES ({0}, N'BAR-1')", docId)), out codeType));
			Assert.Equal(1, codeType);

			// With no SHELF on the row, the shelf code comes from the record's 899j; once SHELF is
			// set, it takes precedence.
			Assert.Equal("84(2)7", InvDef.GetShelfCode(plainId));
			conn.Exec("UPDATE INV SET SHELF=N'Ш-1' WHERE INV_ID=" + invId);
			Assert.Equal("Ш-1", InvDef.GetShelfCode(invId));
			Assert.Equal("", new InvDef().GetShelfCode());
			// An item whose document id is missing is not inserted, and Insert returns 0.
			Assert.Equal(0, new InvDef { T090e = "no document" }.Insert());
		}

		[Fact]
		public void ReadersLoadSearchInsertUpdateDebtsAndAccess()
		{
			// Category limits: 5 on hand and 2 orders, with the DEBT column set to 1.
			conn.Exec("INSERT INTO RDRCODE (NAME, MAXHAND, MAXORDER, DEBT) VALUES (N'STUDENT', 5, 2, 1)");
			int idp = Point("ПК-читатели");
			Assert.True(new ReaderDef { RDR_ID = "R-100", CODE = "STUDENT", NAME = "Петров П. П.", RFID = "RF-100" }.Insert());
			// The hook supplies "" for each column read while R-101 is inserted, and it is cleared
			// afterwards.
			ReaderColumns.GetRdrDefColumnVal = col => "";
			Assert.True(new ReaderDef { RDR_ID = "R-101", CODE = "STUDENT" }.Insert());
			ReaderColumns.GetRdrDefColumnVal = null;
			conn.Exec(string.Format("INSERT INTO RDRBP (RDR_ID, IDP) VALUES (N'R-100', {0})", idp));
			// Two state-4 rows give R-100 two items at this point, one due three days ago and one
			// due in ten days, stored as OLE automation dates.
			conn.Exec(string.Format("INSERT INTO BOOKSTATES (RDR_ID, DOC_ID, STATE, IDP, CHSDATE, RETDATE) VALUES (N'R-100', 1, 4, {0}, 46000, {1})", idp, DateTime.Today.AddDays(-3).ToOADate()));
			conn.Exec(string.Format("INSERT INTO BOOKSTATES (RDR_ID, DOC_ID, STATE, IDP, CHSDATE, RETDATE) VALUES (N'R-100', 2, 4, {0}, 46000, {1})", idp, DateTime.Today.AddDays(10).ToOADate()));

			ReaderDef rd = ReaderDef.Load("R-100");
			Assert.Equal(("Петров П. П.", "STUDENT", 2, true, true), (rd.NAME, rd.Rdc.NAME, rd.Rdc.MAXORDER, rd.Debtor, rd.DenyOrder));
			// Only the overdue item counts as a debt; both count as on hand at this point, and
			// none at the next point id.
			Assert.Equal((1, 2, 2, 0), (rd.DebtCount, rd.HandCount, rd.GetHandBooksCount(idp), rd.GetHandBooksCount(idp + 1)));
			Assert.Equal(new[] { 1 }, rd.aBranch);
			// Access depends on an RDRBP row, which only R-100 has.
			Assert.True(ReaderDef.IsBPAccessibleForReader("R-100", idp));
			Assert.False(ReaderDef.IsBPAccessibleForReader("R-101", idp));
			Assert.Equal("R-100", ReaderDef.Load("RF-100", "RDR_ID, RFID").RDR_ID);
			Assert.Equal("Петров П. П.", rd["NAME"]);

			// GetRdrIdByCode searches the column named by the RFIDColumn setting; the hook is
			// restored on the next line.
			tt.GetProp = (name, def, uid) => name == "RFIDColumn" ? "RFID" : def;
			Assert.Equal("R-100", ReaderDef.GetRdrIdByCode("RF-100"));
			tt.GetProp = (name, def, uid) => def;
			Assert.True(ReaderDef.IsReaderExists("R-101"));
			// IsReaderExists matches RDR_ID only, so the RFID value is not found.
			Assert.False(ReaderDef.IsReaderExists("RF-100"));

			// R-101 has no stored name, so Load takes it from GetReaderName; it has no book rows,
			// so it has no debt.
			ReaderDef.GetReaderName = id => "Имя " + id;
			ReaderDef other = ReaderDef.Load("R-101");
			ReaderDef.GetReaderName = null;
			Assert.Equal(("Имя R-101", false, 0), (other.NAME, other.Debtor, other.DebtCount));
			var edited = ReaderDef.Load("R-100");
			edited.PHONE = "123-45-67";
			edited.NAME = "Петров Петр";
			Assert.True(edited.Update(rd));
			Assert.Equal(("Петров Петр", "123-45-67"), (ReaderDef.GetNameById("R-100"), ReaderDef.GetTextData("R-100", "PHONE")));
			// Updating a record against itself still reports success.
			Assert.True(rd.Update(rd));

			var unknown = ReaderDef.Load("NO-SUCH");
			Assert.True(unknown.IsEmpty());
			// An unknown reader loads as empty, with no category attached.
			Assert.Null(unknown.Rdc);

			var data = new ReaderData("R-100");
			Assert.Equal(("Петров Петр", 5, true, 1, 2, true), (data.Name, data.Code.MaxHand, data.Debtor, data.DebtCount, data.HandCount, data.DenyOrder));
			// Moving every return date 30 days ahead leaves nothing overdue, and ResetDebt
			// recomputes the flag from the rows.
			conn.Exec("UPDATE BOOKSTATES SET RETDATE=RETDATE+30 WHERE RDR_ID=N'R-100'");
			data.ResetDebt();
			Assert.False(data.Debtor);
			var none = new ReaderData("NO-SUCH");
			Assert.Equal((false, false), (none.IsOn(), none.Debtor));
			ReaderData.GetReaderName = id => "Имя " + id;
			Assert.Equal("Имя R-101", new ReaderData("R-101").Name);
			ReaderData.GetReaderName = null;
			Assert.Equal(2, RdrCodeDef.LoadByRdrId("R-101").MAXORDER);
			// An unknown category id still loads, with MAXHAND 30.
			Assert.Equal(30, RdrCodeDef.Load(999).MAXHAND);
		}

		[Fact]
		public void BookPointsAndStorageSiglas()
		{
			int store = Sigla("Хранилище", 1);
			int hall = Sigla("Абонемент");
			int idp = Point("ПК-1", store, hall);
			int docId = new MarcRecord(Offline.Rec("200 1$aКнига сигл")).SaveRec() ? conn.GetInt("SELECT MAX(DOC_ID) FROM DOC") : 0;
			int invId = new InvDef { DOC_ID = docId, SIGLA_ID = store, CNT = 2 }.Insert();
			new InvDef { DOC_ID = docId, SIGLA_ID = hall }.Insert();
			// One copy from the storage sigla is on loan at this point.
			conn.Exec(string.Format("INSERT INTO BOOKSTATES (RDR_ID, DOC_ID, INV_ID, STATE, IDP, IDS, CHSDATE) VALUES (N'R-X', {0}, {1}, 4, {2}, {3}, 46000)", docId, invId, idp, store));

			var bp = new BPDef("ПК-1");
			Assert.Equal((idp, 1), (bp.IDP, bp.BRANCH_ID));
			bp.LoadIds();
			// aIds lists the point's siglas in the order they were linked.
			Assert.Equal(new[] { store, hall }, bp.aIds);
			Assert.Equal("ПК-1", BPDef.GetName(idp));
			Assert.Equal(idp, BPDef.GetIDP("ПК-1"));
			Assert.Equal(0, new BPDef(999).IDP);
			Assert.True(BPDef.IsSiglaInBP(hall, idp));
			Assert.False(BPDef.IsSiglaInBP(hall, idp + 1));
			// The names of the point's siglas that hold items of the document are joined with ",
			// ".
			Assert.Equal("Хранилище, Абонемент", BPDef.SiglasToString(idp, docId));
			conn.Exec(string.Format("UPDATE INV SET SHELF=N'84(2)1' WHERE INV_ID={0}", invId));
			Assert.Equal(new[] { "84(2)1" }, MarcRecord.Load(docId).GetShelfCodesByBP(idp));
			// A point with no shelf codes for the document gives an empty list.
			Assert.Empty(MarcRecord.Load(docId).GetShelfCodesByBP(idp + 100));

			var sigla = new SiglaDef();
			Assert.True(sigla.Load(store));
			Assert.Equal(("Хранилище", true), (sigla.SHORTNAME, sigla.STORAGE));
			sigla.BindDoc(docId);
			// For the storage sigla: two copies in all from CNT 2, one of them on loan and one
			// free.
			Assert.Equal((2, 1, 1, true), (sigla.TotalItems, sigla.HandItems, sigla.FreeItems, sigla.LastItem));
			Assert.True(SiglaDef.BookInStorage(invId));
			Assert.Equal(hall, SiglaDef.GetIdByName("Абонемент"));
			Assert.Equal("Абонемент", SiglaDef.GetNameById(hall));
			Assert.True(new SiglaDef().LoadByName("Абонемент"));
			Assert.Equal(new[] { "Хранилище", "Абонемент" }, SiglaDef.LoadList(string.Format("WHERE ID IN ({0},{1}) ORDER BY ID", store, hall)).Select(x => x.SHORTNAME));

			// With no GetUser hook, the entry is logged under the name Web. DocCreate is stored as
			// opcode 6, which the query below relies on.
			new MarcStat { OpCode = (int)MarcStat.StatCode.DocCreate, str1 = "ключ", int1 = docId, date1 = new DateTime(2026, 1, 2) }.Logout();
			var stat = QRow.Load("SELECT TOP 1 * FROM MARCSTAT WHERE OPCODE=6 ORDER BY ID DESC");
			Assert.Equal(("Web", "ключ", docId, "02.01.2026"), (stat.AsString("USERNAME"), stat.AsString("STR1"), stat.AsInt("INT1"), stat.AsDate("DATE1")));
			// Fields not set on MarcStat are left NULL.
			Assert.True(stat.IsNull("INT2"));
		}
	}
}
