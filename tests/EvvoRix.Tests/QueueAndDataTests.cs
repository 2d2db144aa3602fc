/*
 * Covers the LONGTIMEPROC task queue and the QRow and QData row classes. The first class uses the
 * shared database: it queues, takes, requeues and finishes tasks, and it inserts and then updates
 * a row through SaveWithID. DataRowTests needs no database and checks in-memory sorting, lookup,
 * merging and typed values, plus the JSON, HTML and SQL text that rows produce.
 */
using System.Linq;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	[Collection("Database")]
	public class QueueAndDataTests
	{
		public QueueAndDataTests(DatabaseFixture fx)
		{
			fx.Use();
		}

		[Fact]
		public void LongTimeTaskQueue()
		{
			LTProc.RebuildDict("авторы");
			LTProc.RefreshAllDicts(7);
			QRow task = LTProc.GetLTP();
			Assert.Equal(((int)LTP.RebuildDict, "авторы"), (task.AsInt("OPCODE"), task.AsString("NAME")));
			// MoveToEnd requeues the task under a larger ID and removes the old row, as the later
			// ID and IsEmpty checks show; once next has been started, GetLTP skips it and returns
			// the moved task.
			LTProc.MoveToEnd(task);
			QRow next = LTProc.GetLTP();
			Assert.Equal(((int)LTP.RefreshAllDicts, 7), (next.AsInt("OPCODE"), next.AsInt("DOC_ID")));
			LTProc.StartLTP(next);
			QRow moved = LTProc.GetLTP();
			Assert.Equal("авторы", moved.AsString("NAME"));
			Assert.True(moved.AsInt("ID") > next.AsInt("ID"));
			LTProc.DoneLTP(next, 0, "", "готово");
			// A null result is stored as RETCODE -1 with the message Unknown error, and a finished
			// task also gets FDATE set.
			LTProc.DoneLTP(moved, null);
			var rows = QData.Load("SELECT ID, RETCODE, MSG, RPARAM, FDATE FROM LONGTIMEPROC WHERE ID IN ({0},{1}) ORDER BY ID", next.AsInt("ID"), moved.AsInt("ID"));
			Assert.Equal(("готово", 0, -1, "Unknown error"), (rows[0].AsString("RPARAM"), rows[0].AsInt("RETCODE"), rows[1].AsInt("RETCODE"), rows[1].AsString("MSG")));
			Assert.False(rows[0].IsNull("FDATE"));
			Assert.True(QRow.IsEmpty("SELECT ID FROM LONGTIMEPROC WHERE ID={0}", task.AsInt("ID")));
			LTProc.BuildIdxAll(5);
			Assert.Equal(5, QRow.GetInt("SELECT DOC_ID FROM LONGTIMEPROC WHERE OPCODE={0}", (int)LTP.BuildIdxAll));
		}

		[Fact]
		public void RowsLoadSaveWithIdAndScript()
		{
			var row = new QRow("SIGLAS");
			row.Add("SHORTNAME", "ЧЗ-данные");
			// The i_ prefix saves ACCLEVEL as an integer, and a name with no matching column does
			// not stop the insert.
			row.Add("i_ACCLEVEL", "1");
			row.Add("NOT_A_COLUMN", "x");
			int id = row.SaveWithID();
			Assert.True(id > 0);
			Assert.Equal(id, row.AsInt("ID"));
			row.Set("SHORTNAME", "ЧЗ-2");
			// A row that already holds an ID is updated in place, so the same id comes back.
			Assert.Equal(id, row.SaveWithID());

			QData data = QData.Load("SELECT ID, SHORTNAME, ACCLEVEL, STORAGE FROM SIGLAS WHERE ID={0}", id);
			Assert.Equal(("ЧЗ-2", 1, "Int32"), (data[0].AsString("SHORTNAME"), data[0].AsInt("ACCLEVEL"), data[0].AsItem("ID").Type));
			Assert.True(data[0].IsNull("STORAGE"));

			string script = QData.GetTableContentScript("STATES", "STNAME, IDST");
			Assert.Contains("INSERT INTO STATES(IDST, STNAME) VALUES(6, N'Заказан в хранилище')<br />", script);
			// Columns come out as IDST, STNAME regardless of the order requested, and STATES is
			// expected to hold 11 rows.
			Assert.Equal(11, script.Split("INSERT").Length - 1);
		}
	}

	public class DataRowTests
	{
		[Fact]
		public void SortFindMergeAndOutputs()
		{
			var qd = new QData();
			qd.Append("NAME", "борис").Add("N", 2);
			qd.Append("NAME", "Анна").Add("N", 10);
			qd.Append("NAME", "вера").Add("PRICE", 12.5, "Double");
			qd.Sort("NAME");
			// Sorting by NAME ignores case, and FindFast matches БОРИС the same way and returns
			// null when nothing matches.
			Assert.Equal(new[] { "Анна", "борис", "вера" }, qd.Select(r => r["NAME"]));
			Assert.Equal("борис", qd.FindFast("NAME", "БОРИС")["NAME"]);
			Assert.Null(qd.FindFast("NAME", "глеб"));
			qd.Sort("N", false);
			// A row with no N column reads as 0, so вера sorts last in descending order and iSum
			// gives 10 + 2 = 12.
			Assert.Equal(new[] { 10, 2, 0 }, qd.Select(r => r.AsInt("N")));
			Assert.Equal("Анна", qd.FindRow("N", 10)["NAME"]);
			Assert.True(qd.FindRow("N", 11).IsEmpty());
			Assert.Equal(12, qd.iSum("N"));
			Assert.Equal("12.50", qd.FindRow("NAME", "вера").AsText("PRICE"));
			var rooms = new QData();
			rooms.Append("ROOM", "читальный зал").Add("FLOOR", "3");
			rooms.SetType("floor", "int");
			// SetType matches the column name regardless of case and converts the stored text to
			// int.
			Assert.IsType<int>(rooms[0].AsObject("FLOOR"));

			var extra = new QData();
			extra.Append("NAME", "Анна").Add("CITY", "Тверь");
			extra.Append("NAME", "глеб");
			// Merge adds CITY to the existing Анна row and appends глеб as a new row, which brings
			// the count to four.
			qd.Merge(extra, "NAME");
			Assert.Equal(("Тверь", 4), (qd.FindRow("NAME", "Анна")["CITY"], qd.Count));

			var pair = new QData();
			pair.Append("K", "a\"b").Add("N", 1);
			// JSON and JavaScript output quote every value as a string and escape quotes, HTML
			// uses &quot;, and the update clause wraps text in N'' but leaves numbers bare.
			Assert.Equal("[{\"K\":\"a\\\"b\",\"N\":\"1\"}]", pair.ToJsonArray());
			Assert.Equal("<thead><tr><th>K</th><th>N</th></tr></thead><tbody><tr><td>a&quot;b</td><td>1</td></tr></tbody>", pair.ToHtmlTable());
			Assert.Equal("{\"K\":\"a\\\"b\", \"N\":\"1\"}", pair[0].ToJavaScriptObject());
			Assert.Equal("K=N'a\"b', N=1", pair[0].ToUpdateClause());
			pair[0].Append("L", "x\r\ny").Append("E", null).Append("W", 1.5);
			// Line breaks are removed, null prints as an empty string, and doubles use a dot as
			// the decimal separator.
			Assert.Equal("{\"K\":\"a\\\"b\", \"N\":\"1\", \"L\":\"xy\", \"E\":\"\", \"W\":\"1.5\"}", pair[0].ToJavaScriptObject());
			Assert.Contains("\"c2\":\"xy\"", pair.ToJavaScriptArrayN());
			Assert.True(pair[0].Append("T", new System.DateTime(2026, 1, 2)).IsNull("E"));
			Assert.Equal(("", "02.01.2026"), (pair[0].AsString("E"), pair[0].AsDate("T")));

			var inv = new InvDef();
			QRow.LoadFromString("SHELF=A-1;REGDATE=05.06.2026", ";").ToMembers(inv);
			Assert.Equal(("A-1", new System.DateTime(2026, 6, 5)), (inv.SHELF, inv.REGDATE));

			// The d_ prefix stores B as a date under the plain name B; the trailing space of C is
			// dropped and the leading one kept.
			QRow parsed = QRow.LoadFromString("A=1;d_B=05.06.2026;C= x ", ";").Norm();
			Assert.Equal(("1", "05.06.2026", " x"), (parsed["A"], parsed.AsDate("B"), parsed["C"]));
		}
	}
}
