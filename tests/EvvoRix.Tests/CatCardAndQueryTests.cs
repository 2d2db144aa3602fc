/*
 * Covers two in-memory helpers with no database: MultiCatCardInfo, which cuts a long description
 * into card lines, and the QQuery/QCond builder, which turns conditions, brackets and sort keys
 * into SQL text and can split a query around a bracket. Flat collapses runs of whitespace, so the
 * asserts compare tokens only.
 */
using System.Linq;
using System.Text.RegularExpressions;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	public class CatCardAndQueryTests
	{
		static string Flat(string s) { return Regex.Replace(s, @"\s+", " ").Trim(); }

		[Fact]
		public void LongDescriptionSplitsAtAreaSeparators()
		{
			// Five 30-character areas joined by ". - " make 166 characters. With a limit of 70,
			// areas 0 and 1 fit together in 64 characters, but adding area 2 would reach 98. Each
			// break therefore falls on a separator, which is dropped there. aBiblio[0] keeps the
			// whole text, and currentLevel is the count of pieces.
			var areas = "abcde".Select(c => new string(c, 30)).ToArray();
			string text = string.Join(". - ", areas);
			var card = new MultiCatCardInfo(text, 70, 40, 9);
			Assert.Equal(text, card.aBiblio[0]);
			Assert.Equal(new[] { areas[0] + ". - " + areas[1], areas[2] + ". - " + areas[3], areas[4] }, card.aBiblio.Skip(1));
			Assert.Equal(3, card.currentLevel);

			// With no separators the text is cut hard: 150 characters become 70, 70 and 10.
			var plain = new MultiCatCardInfo(new string(Enumerable.Range(0, 150).Select(i => (char)('А' + i)).ToArray()), 70, 40);
			Assert.Equal(new[] { 70, 70, 10 }, plain.aBiblio.Skip(1).Select(x => x.Length));
		}

		[Fact]
		public void QueryBuildsWhereTextAndOrderBy()
		{
			// beg and notinc become LIKE 'x%' and NOT LIKE '%x%'. Conditions appended with no bind
			// between them are joined by AND, as YEAR after the closing bracket shows.
			var q = new QQuery().Append(qbind.bb).Append("NAME", "Ив", qop.beg).Append(qbind.or)
				.Append("NAME", "ов", qop.notinc).Append(qbind.be).Append("YEAR", 2020, qop.ge);
			Assert.Equal("WHERE ( NAME LIKE N'Ив%' OR NAME NOT LIKE N'%ов%' ) AND YEAR >= 2020", Flat(q.SqlCond("WHERE")));
			Assert.Equal("ORDER BY NAME asc, YEAR desc", q.AppendOrderBy("NAME").AppendOrderBy("YEAR", qdir.desc).sqlOrderBy());
			Assert.Equal("d.TITLE = N'Мир'", new QCond("TITLE", "eq", "Мир").SetTable("d").SqlCond());
			Assert.Equal("NAME = N'O''Brien' AND NOTES IS NULL AND NAME LIKE N'%ита'",
				Flat(QQuery.Set("NAME", "O'Brien").Append("NOTES", qop.isnull, null).Append("NAME", "ита", qop.end).SqlCond()));
			// An operator name outside qop is rejected with a plain Exception.
			Assert.Throws<System.Exception>(() => QCond.GetOper("between"));
		}

		[Fact]
		public void SplitSeparatesBracketsFromTheRest()
		{
			// ToBracket wraps A OR B, so Split returns the bracket as qq1, the bind that follows
			// it as bind, and the rest as qq2.
			var q = QQuery.Set("A", 1).Append(qbind.or).Append("B", 2).ToBracket().Append("C", 3);
			QBiQuery biq = q.Split();
			Assert.Equal("A = 1 OR B = 2", Flat(biq.qq1.SqlCond()));
			Assert.Equal(qbind.and, biq.bind);
			Assert.Equal("C = 3", Flat(biq.qq2.SqlCond()));

			// Without a bracket, the first condition is split from the rest; a single condition
			// gives null.
			biq = QQuery.Set("A", 1).Append("B", 2).Split();
			Assert.Equal("A = 1", Flat(biq.qq1.SqlCond()));
			Assert.Equal("B = 2", Flat(biq.qq2.SqlCond()));
			Assert.Null(QQuery.Set("A", 1).Split());
		}
	}
}
