/*
 * Checks the description text that MarcRecord builds in RUSMARC and MARC21 layouts: the full form
 * with a bold heading, the plain form, the title, the document type name and the shelf codes, plus
 * records linked into volumes, articles and collections. Offline.Use switches the field layout for
 * everything that follows, so each expected string depends on which format is active when the
 * description is built. The shared tt.GetProp hook is swapped for the one case that reads a
 * setting, and restored afterwards.
 */
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	public class BiblioTests
	{
		[Fact]
		public void MonographDescriptionsInBothFormats()
		{
			Offline.Use("rusmarc");
			// Each Offline.Rec line is a tag, two indicator characters and $-prefixed subfields;
			// "2001 " is tag 200 with indicators "1 " and "700 1" is tag 700 with " 1".
			var ru = new MarcRecord(Offline.Rec("2001 $aВойна и мир$eроман$fЛ. Н. Толстой", "205  $a2-е изд.", "700 1$aТолстой$bЛ. Н.$f1828-1910",
				"210  $aМосква$cЭксмо$d2026", "215  $a1300 с.$d21 см", "225  $aКлассика$v12", "300  $aПер. с фр. яз.", "010  $a978-5-04-000000-1$d500 р.",
				"852  $j84(2)1$iТ52"));
			// The full form wraps the heading in <b> and closes it with <br>, and GetBiblio(true)
			// gives the same text with plain spaces there; the price in 010d never appears in
			// either.
			Assert.Equal("<b>Толстой Л. Н. (1828-1910).</b><br>   Война и мир : роман / Л. Н. Толстой; Л. Н. Толстой. - 2-е изд. - Москва : Эксмо, 2026. "
				+ "- 1300 с. ; 21 см. - (Классика ; 12). - Пер. с фр. яз. - ISBN 978-5-04-000000-1.", ru.GetBiblioFull());
			Assert.Equal("Толстой Л. Н. (1828-1910).   Война и мир : роман / Л. Н. Толстой; Л. Н. Толстой. - 2-е изд. - Москва : Эксмо, 2026. "
				+ "- 1300 с. ; 21 см. - (Классика ; 12). - Пер. с фр. яз. - ISBN 978-5-04-000000-1.", ru.GetBiblio(true));
			Assert.Equal("Толстой Л. Н. (1828-1910). Война и мир", ru.GetTitle());
			Assert.Equal(("Книга", "84(2)1", "84(2)1 - Т52"), (ru.GetDocTypeName(), ru.GetShelfCode(), ru.GetCodes()));
			// Numbers from 013, 015 and 016 are each added as their own area after the title, each
			// with its own label.
			Assert.Equal("   Ноты. - ISMN M-001. - ISRN R-1. - ISRC C-1.", new MarcRecord(Offline.Rec("2001 $aНоты", "013  $aM-001", "015  $aR-1", "016  $aC-1")).GetBiblio(true));

			Offline.Use("marc21");
			var us = new MarcRecord(Offline.Rec("1001 $aТолстой, Лев$d1828-1910", "24510$aВойна и мир$bроман$cЛ. Н. Толстой", "250  $a2-е изд.",
				"260  $aМосква$bЭксмо$c2026", "300  $a1300 с.$c21 см", "490  $aКлассика$v12", "020  $a978-5-04-000000-1$c500 р.", "090  $a84(2)1$xТ52"));
			Assert.Equal("<b>Толстой, Лев (1828-1910).</b><br>   Война и мир : роман / Толстой, Лев; Л. Н. Толстой. - 2-е изд. - Москва : Эксмо, 2026. "
				+ "- 1300 с. ; 21 см. - (Классика ; 12). - ISBN 978-5-04-000000-1.", us.GetBiblioFull());
			Assert.Equal("   Журнал. - ISSN 1234-5678.", new MarcRecord(Offline.Rec("24510$aЖурнал", "022  $a1234-5678")).GetBiblio(true));
			Assert.Equal(("84(2)1", "84(2)1 - Т52", "Статья (мон.)"), (us.GetShelfCode(), us.GetCodes(), new MarcRecord { BibLevel = "a" }.GetDocTypeName()));

			Offline.Use("rusmarc");
			// By default 700g puts the full name both in the heading and after the slash; with
			// BiblioParams.ShowFullAuthName set to no, initials are used in both places instead.
			var named = new MarcRecord(Offline.Rec("2001 $aКнига", "700 1$aТолстой$bЛ. Н.$gЛев Николаевич"));
			Assert.Equal("Толстой Лев Николаевич.   Книга / Толстой Лев Николаевич.", named.GetBiblio(true));
			// tt.GetProp is a static hook shared by every test, so the finally block puts back the
			// default-returning version even when the assert fails.
			tt.GetProp = (name, def, uid) => name == "BiblioParams.ShowFullAuthName" ? "no" : def;
			try
			{
				Assert.Equal("Толстой Л. Н.   Книга / Л. Н. Толстой.", named.GetBiblio(true));
			}
			finally
			{
				tt.GetProp = (name, def, uid) => def;
			}
		}

		[Fact]
		public void VolumeArticleAndCollectionDescriptions()
		{
			Offline.Use("rusmarc");
			// 461 embeds the set record through $1 subfields, each of which starts one field of
			// the linked record; 901t picks the document type name checked below.
			var vol = new MarcRecord(Offline.Rec("2001 $aДетство$fЛ. Н. Толстой", "215  $a300 с.",
				"461  $12001 $aСобрание сочинений$vТ. 1$1210  $aМосква$cНаука$d1990$1700 1$aТолстой$bЛ. Н.", "901  $tn"));
			// A volume is described with the set first and the volume number before its own title,
			// and this layout uses <br /> rather than <br>.
			Assert.Equal("<b>Толстой Л. Н.</b><br />   Собрание сочинений / Л. Н. Толстой. - Москва : Наука, 1990.   Т. 1 : Детство / Л. Н. Толстой. - 300 с.", vol.GetBiblio(true));
			Assert.Equal("Собрание сочинений. Детство. Т. 1", vol.GetTitle());
			Assert.Equal("Отдельный том", vol.GetDocTypeName());

			var article = new MarcRecord(Offline.Rec("2001 $aО романе$fИ. И. Иванов", "700 1$aИванов$bИ. И.",
				"463  $12001 $aВопросы литературы$v№ 5$1210  $d2020", "901  $ta"));
			// An article linked through 463 is followed by // and then the source title, year and
			// issue.
			Assert.Equal("Иванов И. И.   О романе / И. И. Иванов; И. И. Иванов// Вопросы литературы. - 2020. - № 5.", article.GetBiblio(true));

			var collection = new MarcRecord(Offline.Rec("2001 $aПовести$fА. Пушкин", "700 1$aПушкин$bА. С.",
				"423  $12001 $aРассказы$fН. Гоголь$1700 1$aГоголь$bН. В.", "901  $tm"));
			Assert.Equal("Пушкин А. С.   Повести / А. С. Пушкин; А. Пушкин. Рассказы / Н. В. Гоголь; Н. Гоголь.", collection.GetBiblio(true));
		}
	}
}
