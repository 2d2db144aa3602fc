/*
 * Exercises the db wrapper on the shared database: scripts split at GO lines, scalar and list
 * queries, mapping rows to objects, schema checks, building inserts and saving QRows, plus long
 * parameters and failing statements. It creates its own tables, T_LAYER and T_NEXT, so the ids
 * asserted here start from 1.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	[Collection("Database")]
	public class DbLayerTests
	{
		readonly db conn;

		public DbLayerTests(DatabaseFixture fx)
		{
			fx.Use();
			conn = fx.Conn;
		}

		[Fact]
		public void ScriptsScalarsListsAndRowsToObjects()
		{
			// GO lines separate batches whether lines end in CRLF or LF.
			Assert.True(conn.ExecScript("CREATE TABLE T_LAYER (ID INT IDENTITY(1,1) NOT NULL PRIMARY KEY, NAME NVARCHAR(50) NULL, N INT NULL, D FLOAT NULL)\r\nGO\r\n"
				+ "CREATE TABLE T_NEXT (ID INT NOT NULL PRIMARY KEY, NAME NVARCHAR(50) NULL)\nGO\nINSERT INTO T_LAYER (NAME, N, D) VALUES (N'Анна', 5, 46000.5)\nGO\nINSERT INTO T_LAYER (NAME, N) VALUES (N'O''Brien', 7)\nGO\n"));
			Assert.Equal(new[] { 5, 7 }, conn.GetIntList("SELECT N FROM T_LAYER ORDER BY N"));
			Assert.Equal(new[] { "Анна", "O'Brien" }, conn.GetStringList("SELECT NAME FROM T_LAYER WHERE NAME IN (" + tt.ToSql("Анна", true, true) + ", " + tt.ToSql("O'Brien") + ") ORDER BY ID"));
			Assert.Equal(12, conn.GetInt("SELECT SUM(N) FROM T_LAYER"));
			Assert.Equal(2, conn.GetInt("SELECT COUNT(*) FROM T_LAYER"));
			Assert.Null(conn.GetIntOrNull("SELECT N FROM T_LAYER WHERE ID = 99"));
			// Insert returns the new identity: two rows already exist, so the new one is 3.
			Assert.Equal(3, conn.Insert("INSERT INTO T_LAYER (NAME) VALUES (N'x')"));
			// Exec returns the count of rows changed.
			Assert.Equal(1, conn.Exec("UPDATE T_LAYER SET N = 1 WHERE ID = 3"));

			var props = new Props();
			// Columns map to properties by name. D holds a float and is read into a DateTime as an
			// OLE automation date, so the fraction .5 gives noon.
			Assert.True(db.LoadRowToProperties("SELECT TOP 1 ID, NAME, N, D FROM T_LAYER ORDER BY ID", props));
			Assert.Equal(("Анна", 5, new DateTime(2025, 12, 9, 12, 0, 0)), (props.NAME, props.N, props.D));
			var members = new Members();
			Assert.True(db.LoadRowToMembers("SELECT NAME, N FROM T_LAYER WHERE ID = 2", members));
			Assert.Equal(("O'Brien", 7), (members.NAME, members.N));
			// With no row, the mapping returns false.
			Assert.False(db.LoadRowToMembers("SELECT NAME, N FROM T_LAYER WHERE ID = 99", members));

			// Columns come back in declaration order.
			Assert.Equal(new[] { "ID", "NAME", "N", "D" }, conn.GetTableColumns("T_LAYER"));
			Assert.True(conn.IsTableExists("T_LAYER"));
			Assert.False(conn.IsTableExists("NO_SUCH"));
			Assert.True(conn.IsColumnExists("T_LAYER", "NAME"));
			Assert.False(conn.IsColumnExists("T_LAYER", "NOPE"));

			// BuildInsertQuery writes the public fields; NAME is null, so it is stored as NULL,
			// and the new id feeds QRow.Load.
			QRow added = QRow.Load("SELECT NAME, D FROM T_LAYER WHERE ID={0}", conn.Insert(db.BuildInsertQuery("T_LAYER", new Members { N = 9, D = 2.5 })));
			Assert.Equal((true, 2.5), (added.IsNull("NAME"), added.AsDouble("D")));
			var next = new QRow("T_NEXT");
			next.Add("NAME", "a");
			// T_NEXT has no identity column, so SaveWithID2 assigns the ID itself: 1, then 2, even
			// when ID 0 is given.
			Assert.Equal((1, 2), (next.SaveWithID2(), new QRow("T_NEXT") { { "ID", 0 }, { "NAME", "b" } }.SaveWithID2()));
			Assert.Equal(new[] { "a", "b" }, conn.GetStringList("SELECT NAME FROM T_NEXT ORDER BY ID"));
		}

		[Fact]
		public void LongParameterAndBadQuery()
		{
			// 21 characters repeated 400 times give 8400 characters.
			string text = string.Concat(Enumerable.Repeat("Длинная запись MARC. ", 400));
			Assert.Equal(1, conn.ExecWithParam("INSERT INTO MARCSTAT (OPCODE, ITEM) VALUES (99, @item)", new SqlParameter("@item", text)));
			Assert.Equal(text, conn.GetString("SELECT ITEM FROM MARCSTAT WHERE OPCODE = 99"));
			// A failing ExecWithParam returns -1, while GetInt lets the SqlException out, with the
			// bad column name in its message.
			Assert.Equal(-1, conn.ExecWithParam("INSERT INTO NO_SUCH (A) VALUES (@item)", new SqlParameter("@item", "x")));
			var e = Assert.Throws<SqlException>(() => conn.GetInt("SELECT NOPE FROM DOC"));
			Assert.Contains("NOPE", e.Message);
			// The format is the one fx.Use reset from the database.
			Assert.Equal("rusmarc", conn.MarcFormat);
		}

		/// <summary>
		/// Props maps through properties and Members through public fields, covering both mapping
		/// paths; D is a DateTime in Props and a double in Members.
		/// </summary>
		public class Props { public string NAME { get; set; } public int N { get; set; } public DateTime D { get; set; } }
		public class Members { public string NAME; public int N; public double D; }
	}
}
