/*
 * Checks the ordering rules of DocDef against the database shared through DatabaseFixture. Setup
 * builds a document with items in a hall sigla and a storage sigla, and each sigla is reachable
 * only through its own book point. Reader registers a reader with a category code and attaches it
 * to points, and the tests then check the OrderTest return codes one cause at a time. WithIni
 * temporarily replaces Circulation.ini to switch circulation options, and the last test shows
 * SiglasPriority choosing which sigla receives an order.
 */
using System;
using System.IO;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	[Collection("Database")]
	public class OrderTests
	{
		readonly db conn;
		int store, hall, pointHall, pointStore;

		public OrderTests(DatabaseFixture fx)
		{
			fx.Use();
			conn = fx.Conn;
		}

		int Id(string sql, params object[] args) { return conn.Insert(string.Format(sql, args)); }

		// a document with items in the hall (2) and in the storage (1), each sigla served by its own book point
		int Setup(string tag, int hallItems = 2)
		{
			// STORAGE 0 marks the hall sigla and 1 marks the storage sigla; the tag suffix gives
			// each test its own names in the shared database.
			hall = Id("INSERT INTO SIGLAS (SHORTNAME, STORAGE, ACCLEVEL) VALUES (N'Абонемент-{0}', 0, 0)", tag);
			store = Id("INSERT INTO SIGLAS (SHORTNAME, STORAGE, ACCLEVEL) VALUES (N'Хранилище-{0}', 1, 0)", tag);
			pointHall = Id("INSERT INTO BOOKPOINTS (SHORTNAME, STATUS, BRANCH_ID) VALUES (N'ПК-А-{0}', 0, 1)", tag);
			pointStore = Id("INSERT INTO BOOKPOINTS (SHORTNAME, STATUS, BRANCH_ID) VALUES (N'ПК-Х-{0}', 0, 2)", tag);
			Id("INSERT INTO POINTSIGLA (IDP, IDS) VALUES ({0}, {1})", pointHall, hall);
			Id("INSERT INTO POINTSIGLA (IDP, IDS) VALUES ({0}, {1})", pointStore, store);
			var rec = new MarcRecord(Offline.Rec("2001 $aЗаказываемая книга " + tag));
			rec.SaveRec();
			// The hall gets hallItems copies, two by default, and the storage gets one inventory
			// row with CNT left unset; the totals of 3 overall and 2 at the hall point depend on
			// this.
			new InvDef { DOC_ID = rec.DocId, SIGLA_ID = hall, CNT = hallItems }.Insert();
			new InvDef { DOC_ID = rec.DocId, SIGLA_ID = store }.Insert();
			return rec.DocId;
		}

		ReaderDef Reader(string rdrId, string code, params int[] points)
		{
			new ReaderDef { RDR_ID = rdrId, CODE = code }.Insert();
			foreach (int idp in points) Id("INSERT INTO RDRBP (RDR_ID, IDP) VALUES (N'{0}', {1})", rdrId, idp);
			return ReaderDef.Load(rdrId);
		}

		/// <summary>
		/// Overwrites the shipped Circulation.ini with a [Common] section and rebuilds tt.ini so
		/// that the new values are read. The finally block restores the file and rebuilds tt.ini
		/// again, so later tests see the shipped settings even if body throws. The file is shared,
		/// which is why the tests must run one at a time.
		/// </summary>
		static void WithIni(string common, Action body)
		{
			string file = Path.Combine(AppContext.BaseDirectory, "ini", "Circulation.ini");
			string shipped = File.ReadAllText(file);
			File.WriteAllText(file, "[Common]\r\n" + common);
			tt.ini = new IniFiles();
			try { body(); }
			finally
			{
				File.WriteAllText(file, shipped);
				tt.ini = new IniFiles();
			}
		}

		[Fact]
		public void OrderGoesThroughOrIsRefusedForEachReason()
		{
			tt.ini = new IniFiles();
			// ORD allows five orders and ORD1 allows only one, so the single existing row for O-3
			// reaches the limit.
			conn.Exec("INSERT INTO RDRCODE (NAME, MAXHAND, MAXORDER, DEBT) VALUES (N'ORD', 10, 5, 1), (N'ORD1', 10, 1, 1)");
			int docId = Setup("1");
			ReaderDef reader = Reader("O-1", "ORD", pointHall, pointStore);
			ReaderDef stranger = Reader("O-2", "ORD");
			ReaderDef limited = Reader("O-3", "ORD1", pointHall);
			// Both rows use docId + 1000, which OrderTest treats as an unknown document, so they
			// count against their readers without occupying this document's items; O-4's row has a
			// return date of yesterday.
			Id("INSERT INTO BOOKSTATES (RDR_ID, DOC_ID, STATE, IDP, CHSDATE) VALUES (N'O-3', {0}, 2, {1}, 46000)", docId + 1000, pointHall);
			Id("INSERT INTO BOOKSTATES (RDR_ID, DOC_ID, STATE, IDP, CHSDATE, RETDATE) VALUES (N'O-4', {0}, 4, {1}, 46000, {2})", docId + 1000, pointHall, DateTime.Today.AddDays(-1).ToOADate());
			ReaderDef debtor = Reader("O-4", "ORD", pointHall);

			// Refusal codes: -1 for a reader with no points, a point that does not exist or an
			// unknown document; -5 for the order limit; -6 for the overdue reader.
			Assert.Equal(0, DocDef.OrderTest(docId, pointHall, reader));
			Assert.Equal(-1, DocDef.OrderTest(docId, pointHall, stranger));
			Assert.Equal(-1, DocDef.OrderTest(docId, pointHall + 100, reader));
			Assert.Equal(-1, DocDef.OrderTest(docId + 1000, pointHall, reader));
			Assert.Equal(-5, DocDef.OrderTest(docId, pointHall, limited));
			Assert.Equal(-6, DocDef.OrderTest(docId, pointHall, debtor));

			var doc = new DocDef(docId);
			int idbs = doc.OrderBook(pointHall, reader);
			BSDef bs = BSDef.Load(idbs);
			Assert.Equal((BS.ORDER, "O-1", docId, pointHall, hall), (bs.STATE, bs.RDR_ID, bs.DOC_ID, bs.IDP, bs.IDS));
			// Placing the order also writes a MARCSTAT row with opcode 14, linked through INT6 to
			// the new BOOKSTATES id; after that, the same reader ordering the same document at the
			// storage point gets -4.
			Assert.Equal(14, conn.GetInt("SELECT OPCODE FROM MARCSTAT WHERE INT6=" + idbs));
			Assert.Equal(-4, DocDef.OrderTest(docId, pointStore, reader));

			int total, hand, free, ordered;
			// Point 0 counts every sigla: 3 items, none on hand, all free and one ordered; at the
			// hall point only its 2 items count.
			new DocDef(docId).GetCountInfo(0, out total, out hand, out free, out ordered);
			Assert.Equal((3, 0, 3, 1), (total, hand, free, ordered));
			new DocDef(docId).GetCountInfo(pointHall, out total, out hand, out free, out ordered);
			Assert.Equal((2, 2), (total, free));
			Assert.Equal((3, 2, 1), (DocDef.GetTotalItems(docId), DocDef.GetTotalItems(docId, pointHall), DocDef.GetBookedItems(docId)));
			Assert.Equal(0, DocDef.GetBookedItems(docId, pointStore));

			string table = new DocDef(docId).GetAllocationTable(ReaderDef.Load("O-3"));
			// Each entry reads point:total:free:code:docId_idp, and code 5 matches the order limit
			// for O-3.
			Assert.Equal(string.Format("ПК-А-1:2:2:5:{0}_{1}", docId, pointHall), table);
			Assert.Equal(string.Format("ПК-А-1;Абонемент-1,2,2,1;5|ПК-Х-1;Хранилище-1,1,1,0;1"), new DocDef(docId).GetItemAllocationTable(ReaderDef.Load("O-3")));
			// Code 5 is rendered as the limit message, and code 0 as an Отобрать span whose id
			// carries the document and point from the last field.
			Assert.Equal("<table class = 'accTable'><tr><th>ПК</th><th>Всего</th><th>Доступно</th><th class=\"accTabOp\">Операция</th></tr>"
				+ "<tr><td>ПК-А-1</td><td>2</td><td>2</td><td>Достигнут лимит допустимого количества заказанных книг</td></tr>"
				+ "<tr><td>ПК-Х</td><td>1</td><td>1</td><td><span class='hreftab' id='SelectBook_7_3'>Отобрать</span></td></tr></table>",
				DocDef.GetHtmlAllocationTable(table + ";ПК-Х:1:1:0:7_3"));
		}

		[Fact]
		public void SelectionStorageOrdersAndLastItems()
		{
			int docId = Setup("2", 1);
			ReaderDef reader = Reader("S-1", "", pointHall, pointStore);
			ReaderDef other = Reader("S-2", "", pointHall, pointStore);

			// SelectBook stores a PREORDERS row at the point; after that, OrderTest returns -9 for
			// this reader and a second SelectBook fails.
			Assert.True(DocDef.SelectBook(docId, reader, pointHall));
			Assert.Equal(pointHall, conn.GetInt(string.Format("SELECT IDP FROM PREORDERS WHERE RDR_ID=N'S-1' AND DOC_ID={0}", docId)));
			Assert.Equal(-9, DocDef.OrderTest(docId, pointHall, reader));
			Assert.False(DocDef.SelectBook(docId, reader, pointHall));

			// With DoNotHandLastItem on, the other reader is refused with -2 at both points.
			WithIni("DoNotHandLastItem=yes\r\nStraightwayToStorage=yes\r\n", () =>
			{
				Assert.Equal(-2, DocDef.OrderTest(docId, pointHall, other));
				Assert.Equal(-2, DocDef.OrderTest(docId, pointStore, other));
			});
			WithIni("StraightwayToStorage=yes\r\n", () =>
			{
				// With only StraightwayToStorage set, the order at the storage point is placed in
				// the ORDER_IN_STORAGE state and leaves two MARCSTAT rows for this reader and
				// document.
				int idbs = new DocDef(docId).OrderBook(pointStore, other);
				Assert.Equal(BS.ORDER_IN_STORAGE, BSDef.Load(idbs).STATE);
				Assert.Equal(2, conn.GetInt(string.Format("SELECT COUNT(*) FROM MARCSTAT WHERE STR1=N'S-2' AND INT1={0}", docId)));
			});
			int invId = conn.GetInt(string.Format("SELECT INV_ID FROM INV WHERE DOC_ID={0} AND SIGLA_ID={1}", docId, hall));
			// Putting the hall's only inventory item into state 4 for another reader makes a new
			// hall reader get -3.
			Id("INSERT INTO BOOKSTATES (RDR_ID, DOC_ID, INV_ID, STATE, IDP, IDS, CHSDATE) VALUES (N'S-3', {0}, {1}, 4, {2}, {3}, 46000)", docId, invId, pointHall, hall);
			Assert.Equal(-3, DocDef.OrderTest(docId, pointHall, Reader("S-4", "", pointHall)));
		}

		[Fact]
		public void SiglasPriorityDecidesWhereTheOrderGoes()
		{
			int docId = Setup("3");
			int both = Id("INSERT INTO BOOKPOINTS (SHORTNAME, STATUS, BRANCH_ID) VALUES (N'ПК-3', 0, 1)");
			Id("INSERT INTO POINTSIGLA (IDP, IDS) VALUES ({0}, {1})", both, hall);
			Id("INSERT INTO POINTSIGLA (IDP, IDS) VALUES ({0}, {1})", both, store);
			ReaderDef first = Reader("P-1", "", both), second = Reader("P-2", "", both);
			WithIni("SiglasPriority=Хранилище-3,Абонемент-3\r\n", () =>
			{
				// aPrior is cleared before this order and again afterwards, so this order uses the
				// priority from the temporary ini and the second reader's order runs without it.
				SiglaDef.aPrior = null;
				try { Assert.Equal(store, BSDef.Load(new DocDef(docId).OrderBook(both, first)).IDS); }
				finally { SiglaDef.aPrior = null; }
			});
			// Without the setting, the order at the point that serves both siglas goes to the
			// hall.
			Assert.Equal(hall, BSDef.Load(new DocDef(docId).OrderBook(both, second)).IDS);
		}
	}
}
