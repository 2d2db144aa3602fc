// EvvoRix example: the caller's part. Connects (argument 1, else EVVORIX_DB, else the SQL Server stand-in on
// 127.0.0.1:14330), creates the tables on a new database, catalogues a record and orders it for a new reader.
using System;
using System.IO;
using EvvoRix;

public static class Program
{
	public static void Main(string[] args)
	{
		string cs = args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("EVVORIX_DB");
		if (string.IsNullOrEmpty(cs)) cs = "Data Source=127.0.0.1,14330;User ID=sa;Password=stand-in";
		var conn = new db(cs);
		// From here on, GetDbConn hands back this same connection object each time it is called.
		db.GetDbConn = () => conn;
		MarcStat.GetUser = () => "example";
		// Tables are created only when DOC is missing; an existing database is kept, so repeated
		// runs add to it.
		if (!conn.IsTableExists("DOC"))
		{
			conn.ExecScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", "EvvoRix.sql")));
			Console.WriteLine("Database created from sql/EvvoRix.sql");
		}

		var rec = new MarcRecord();
		rec.SetSubTag("200a", "Война и мир");
		rec.SetSubTag("200e", "роман");
		rec.SetSubTag("200f", "Л. Н. Толстой");
		rec.GetTag("200").Ind1 = "1";
		rec.SetSubTag("700a", "Толстой");
		rec.SetSubTag("700b", "Л. Н.");
		rec.SetSubTag("210a", "Москва");
		rec.SetSubTag("210c", "Эксмо");
		rec.SetSubTag("210d", "2026");
		rec.SetSubTag("215a", "1300 с.");
		rec.SaveRec();
		// DocId is read after SaveRec, and it also seeds the names used below.
		Console.WriteLine("Saved record {0} ({1}): {2}", rec.DocId, conn.MarcFormat, rec.GetBiblio(true));

		MarcRecord marc21 = new MarcConverter().DoConvert(rec, false);
		// The connection is switched to marc21 only while the converted record is printed;
		// ResetFormat runs before the holdings and order steps.
		conn.SetFormat("marc21");
		Console.WriteLine("As MARC21: {0}", marc21.GetBiblio(true));
		conn.ResetFormat();

		// Appending the record id gives the sigla, book point, inventory number and reader id
		// different values on each run against a reused database.
		string tag = rec.DocId.ToString();
		int ids = conn.Insert("INSERT INTO SIGLAS (SHORTNAME, STORAGE, ACCLEVEL) VALUES (N'Хранилище-" + tag + "', 1, 0)");
		int idp = conn.Insert("INSERT INTO BOOKPOINTS (SHORTNAME, STATUS, BRANCH_ID) VALUES (N'Абонемент-" + tag + "', 0, 1)");
		// SysApi.GetIdsListForBp reads POINTSIGLA, so this row is what lets book point idp serve
		// sigla ids.
		conn.Exec(string.Format("INSERT INTO POINTSIGLA (IDP, IDS) VALUES ({0}, {1})", idp, ids));
		int invId = new InvDef { DOC_ID = rec.DocId, SIGLA_ID = ids, T090e = "И-" + tag, CNT = 2 }.Insert();
		Console.WriteLine("Book point {0} serves sigla {1}; inventory item {2}: {3}", BPDef.GetName(idp), SiglaDef.GetNameById(ids), invId, InvDef.Load(invId).T090e);

		string rdrId = "R-" + tag;
		new ReaderDef { RDR_ID = rdrId, CODE = "", NAME = "Петров Петр" }.Insert();
		// RDRBP attaches the reader to the same book point that the order is placed at.
		conn.Exec(string.Format("INSERT INTO RDRBP (RDR_ID, IDP) VALUES (N'{0}', {1})", rdrId, idp));
		ReaderDef reader = ReaderDef.Load(rdrId);
		Console.WriteLine("Reader {0}: {1}", reader.RDR_ID, reader.NAME);

		var doc = new DocDef(rec.DocId);
		int idbs = doc.OrderBook(idp, reader);
		// OrderBook returns either a positive order id, or zero or a negative code whose negation
		// indexes OrderBookMessage: -3 prints OrderBookMessage[3].
		if (idbs <= 0)
		{
			Console.WriteLine("Order refused: {0}", DocDef.OrderBookMessage[-idbs]);
			return;
		}
		BSDef order = BSDef.Load(idbs);
		Console.WriteLine("Order {0}: {1}", idbs, order.GetStateName((int)order.STATE));
		Console.WriteLine("Allocation: {0}", new DocDef(rec.DocId).GetAllocationTable(reader));
	}
}
