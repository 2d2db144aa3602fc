/*
 * Saves and loads MARC records in the shared test database: DOC_ID allocation, round trips,
 * inventory links, records kept only in DOCOFF, and the index tables that tie volumes to sets.
 * Rows from other tests in the Database collection stay in the same file, so ids are compared with
 * each other rather than with fixed numbers.
 */
using System.Linq;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	[Collection("Database")]
	public class CatalogueTests
	{
		readonly db conn;

		public CatalogueTests(DatabaseFixture fx)
		{
			// fx.Use points db.GetDbConn at this database and resets its format; the static
			// MarcRecord loaders depend on both.
			fx.Use();
			conn = fx.Conn;
		}

		[Fact]
		public void SavesLoadsAndUpdatesRecords()
		{
			var first = new MarcRecord(Offline.Rec("200 1$aПервая книга$fАвтор"));
			var second = new MarcRecord(Offline.Rec("200 1$aВторая книга", "010  $a5-02-000001-1"));
			Assert.True(first.SaveRec());
			Assert.True(second.SaveRec());
			// Ids come from the DOC_ID counter in DBRES, which then holds the next free value, so
			// two saves leave it two past the first id.
			Assert.Equal(first.DocId + 1, second.DocId);
			Assert.Equal(first.DocId + 2, conn.GetInt("SELECT IRES FROM DBRES WHERE NAME = N'DOC_ID'"));

			MarcRecord loaded = MarcRecord.Load(second.DocId);
			Assert.Equal(second.Unparse(), loaded.Unparse());
			Assert.Equal("5-02-000001-1", loaded.GetSubTag("010a"));
			// Saving fills 0010 with a 32-character value and sets leader positions 6 and 7 to a
			// and m.
			Assert.Equal(32, loaded.GetSubTag("0010").Length);
			Assert.Equal("am", loaded.GetSubTag("0000").Substring(6, 2));

			loaded.SetSubTag("200e", "роман");
			Assert.True(loaded.SaveRec());
			Assert.Equal("роман", MarcRecord.Load(second.DocId).GetSubTag("200e"));
			Assert.Equal("Вторая книга", QData.Load("SELECT * FROM DOC WHERE DOC_ID={0}", second.DocId)[0].GetRecord().GetSubTag("200a"));

			int invId = conn.Insert(string.Format("INSERT INTO INV (DOC_ID, T090e, CNT, SHELF) VALUES ({0}, N'И-17', 1, N'84(2)')", first.DocId));
			Assert.Equal("Первая книга", MarcRecord.LoadByInvId(invId).GetSubTag("200a"));
			first.InvToMarc();
			MarcTag t993 = first.GetTag("993");
			// InvToMarc adds a 993 field whose first five subfields are the inventory id, the
			// document id, two empty ones and the inventory number, with the shelf in y.
			Assert.Equal(new[] { invId.ToString(), first.DocId.ToString(), "", "", "И-17" }, t993.Take(5).Select(x => x.Val));
			Assert.Equal("84(2)", t993.GetSubTag("y"));

			conn.Exec(string.Format("INSERT INTO DOCOFF (DOC_ID, RECTYPE, BIBLEVEL, ITEM) VALUES (9001, 'a', 's', N'{0}')", Offline.Rec("200 1$aОтключенная")));
			// A row that exists only in DOCOFF gives an empty record from Load, but LoadEx reads
			// it and takes BibLevel from the row's column.
			Assert.True(MarcRecord.Load(9001).IsEmpty());
			MarcRecord off = MarcRecord.LoadEx(9001);
			Assert.Equal(("Отключенная", "s"), (off.GetSubTag("200a"), off.BibLevel));
		}

		[Fact]
		public void IndexTablesFindLinkedRecords()
		{
			var set = new MarcRecord(Offline.Rec("001  $0set-1", "2001 $aСобрание сочинений$fЛ. Н. Толстой", "210  $aМосква$d1990", "901  $tv"));
			set.SaveRec();
			var volume = new MarcRecord(Offline.Rec("001  $0vol-1", "2001 $aТом первый$v1", "210  $d1990", "901  $tn$wset-1"));
			volume.SaveRec();
			// rows the product's indexer would write
			int term = conn.Insert("INSERT INTO IDX0010 (TERM) VALUES (N'set-1')");
			// Each IDX<subtag> table holds terms, and its X table maps term ids to documents; the
			// lookups below find documents only through these rows.
			conn.Exec(string.Format("INSERT INTO IDX0010X (IDX_ID, DOC_ID) VALUES ({0}, {1})", term, set.DocId));
			term = conn.Insert("INSERT INTO IDX901w (TERM) VALUES (N'set-1')");
			conn.Exec(string.Format("INSERT INTO IDX901wX (IDX_ID, DOC_ID) VALUES ({0}, {1})", term, volume.DocId));

			Assert.Equal("IDX0010", EvvoRix.GetTableNameBySubtag("0010"));
			Assert.Equal(set.DocId, EvvoRix.GetDocIdBySubtag("0010", "set-1"));
			Assert.Equal(new[] { volume.DocId }, EvvoRix.GetDocIdsBySubtag("901w", "set-1"));
			Assert.Empty(EvvoRix.GetDocIdsBySubtag("999a", "set-1"));
			// GetHighDoc goes from the volume's 901w value to the record whose 0010 holds it, and
			// GetLowDocs goes the other way. The set's description then lists the volume after
			// <br>.
			Assert.Equal(set.DocId, volume.GetHighDoc().DocId);
			Assert.Equal("Том первый", set.GetLowDocs().Single().GetSubTag("200a"));
			Assert.Equal("   <b>Собрание сочинений</b> / Л. Н. Толстой. - Москва, 1990.<br>   1 : Том первый. - 1990.", set.GetBiblio());
		}
	}
}
