/*
 * Checks MarcConverter between MARC21 and RUSMARC: DoConvert with true reads a MARC21 record and
 * returns RUSMARC, and with false it does the reverse. Each test builds a record under one Offline
 * format, converts it and compares fields through Field. It then switches format and checks that
 * Biblio gives the converted record the same short description as the source.
 */
using System.Linq;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	public class ConverterTests
	{
		/// <summary>
		/// Renders every field of the given tags as its two indicators, a colon and its subfields,
		/// with newlines turned into spaces and fields separated by " | ". An absent tag gives "".
		/// </summary>
		static string Field(MarcRecord rec, string tag)
		{
			return string.Join(" | ", rec.GetTags(tag).Select(t => t.Inds + ":" + t.ToString().Replace("\n", " ")));
		}

		[Fact]
		public void Marc21MonographToRusmarc()
		{
			Offline.Use("marc21");
			var us = new MarcRecord(Offline.Rec("008  $0260101s2026    ru            000 0 rus d", "1001 $aТолстой, Лев Николаевич$d1828-1910",
				"24510$aВойна и мир$bроман$cЛ. Н. Толстой", "260  $aМосква$bЭксмо$c2026", "300  $a1300 с.$c21 см",
				"020  $a978-5-04-000000-1$c500 р.", "653  $aроман$aистория", "0411 $arus$hfre", "0410 $aeng"));
			string usBiblio = new Biblio(us).GetBiblioLight();
			MarcRecord ru = new MarcConverter().DoConvert(us, true);

			// 245 a, b and c land in 200 a, e and f, and the heading's "surname, given" splits
			// into 700 a and g.
			Assert.Equal("1 :aВойна и мир eроман fЛ. Н. Толстой", Field(ru, "200"));
			Assert.Equal(" 1:aТолстой gЛев Николаевич f1828-1910", Field(ru, "700"));
			Assert.Equal("  :aМосква cЭксмо d2026", Field(ru, "210"));
			Assert.Equal("  :a1300 с. d21 см", Field(ru, "215"));
			Assert.Equal("  :a978-5-04-000000-1 d500 р.", Field(ru, "010"));
			Assert.Equal("  :aроман aистория", Field(ru, "610"));
			// The two 041 fields produce a single 101, in which h becomes c.
			Assert.Equal("0 :arus cfre", Field(ru, "101"));
			// Conversion adds two 801 fields, with indicators 0 and 1; the next line checks that
			// 100a is built from the 008 date and year.
			Assert.Equal(" 0:aRU bDE gPSBO |  1:aRU bDE gPSBO", Field(ru, "801"));
			Assert.StartsWith("a20260101d2026", Field(ru, "100").Substring(3));
			// Every source MARC21 field is removed after conversion.
			Assert.Empty(ru.GetTags("008 245 260 300 020 653 041"));
			MarcRecord works = new MarcConverter().DoConvert(new MarcRecord(Offline.Rec("24510$aПовести$bсборник$cА. Пушкин$nЧ. 1",
				"7001 $aГоголь, Н. В.$tРассказы", "7001 $aИванов, И. И.")), true);
			// A 700 with $t becomes an embedded work in 423 instead of a name, so the other added
			// name goes to 701. The title's remainder, responsibility and part go with the
			// embedded work, leaving only 200a.
			Assert.Equal(("1 :aПовести", " 1:aИванов bИ. И."), (Field(works, "200"), Field(works, "701")));
			Assert.Equal(" 0:12001  aРассказы eсборник fА. Пушкин hЧ. 1 1700 1 aГоголь bН. В.", Field(works, "423"));

			Offline.Use("rusmarc");
			// The descriptions match apart from the comma between surname and given name.
			Assert.Equal(usBiblio.Replace("Толстой, Лев", "Толстой Лев"), new Biblio(ru).GetBiblioLight());
		}

		[Fact]
		public void RusmarcMonographToMarc21()
		{
			Offline.Use("rusmarc");
			var ru = new MarcRecord(Offline.Rec("100  $a20260101d2026    k  y0rusy50      ca", "2001 $aВойна и мир$eроман$fЛ. Н. Толстой",
				"700 1$aТолстой$bЛ. Н.$f1828-1910", "701 1$aИванов$bИ. И.", "205  $a2-е изд.$bиспр.", "210  $aМосква$cЭксмо$d2026", "215  $a1300 с.$d21 см",
				"010  $a978-5-04-000000-1$bв пер.$d500 р.", "610  $aроман", "801 0$aRU$bMSU$gRCR", "801 1$aRU$bMSU"));
			string ruBiblio = new Biblio(ru).GetBiblioLight();
			MarcRecord us = new MarcConverter().DoConvert(ru, false);

			Assert.Equal("1 :aВойна и мир bроман cЛ. Н. Толстой", Field(us, "245"));
			// The 700 surname and initials are joined into one 100a with a space, and 701 becomes
			// 700.
			Assert.Equal("1 :aТолстой Л. Н. d1828-1910", Field(us, "100"));
			Assert.Equal("1 :aИванов И. И.", Field(us, "700"));
			Assert.Equal("  :aМосква bЭксмо c2026", Field(us, "260"));
			// 205 subfields come out in b, a order.
			Assert.Equal("  :bиспр. a2-е изд.", Field(us, "250"));
			Assert.Equal("  :a1300 с. c21 см", Field(us, "300"));
			// 010b is appended to 020a in parentheses, which is why the final comparison removes
			// it from both sides.
			Assert.Equal("  :a978-5-04-000000-1 (в пер.) c500 р.", Field(us, "020"));
			Assert.Equal("  :aroman", Field(us, "653").Replace("роман", "roman"));
			// 040 is built from the 801 fields: MSU as a and c, and 801g as e.
			Assert.Equal("  :aMSU cMSU eRCR", Field(us, "040"));
			// 0080 starts with the six-digit date taken from 100a, then s and the year.
			Assert.Equal("260101s2026", us.GetSubTag("0080").Substring(0, 11));

			Offline.Use("marc21");
			Assert.Equal(ruBiblio.Replace(" (в пер.)", ""), new Biblio(us).GetBiblioLight().Replace(" (в пер.)", ""));
		}

		[Fact]
		public void VolumeConvertsEachWay()
		{
			Offline.Use("rusmarc");
			var vol = new MarcRecord(Offline.Rec("2001 $aДетство$fЛ. Н. Толстой", "215  $a300 с.",
				"461  $12001 $aСобрание сочинений$vТ. 1$1210  $aМосква$cНаука$d1990$1700 1$aТолстой$bЛ. Н.", "901  $tn"));
			MarcRecord us = new MarcConverter().DoConvert(vol, false);
			// 461 becomes 773, with the set's author, title, volume and imprint in a, t, g and d;
			// 461 itself is dropped.
			Assert.Equal("  :aТолстой Л. Н. tСобрание сочинений gТ. 1 dМосква : Наука, 1990", Field(us, "773"));
			Assert.Equal("1 :aДетство cЛ. Н. Толстой", Field(us, "245"));
			Assert.Empty(us.GetTags("461"));

			Offline.Use("marc21");
			MarcRecord ru = new MarcConverter().DoConvert(us, true);
			// LinkTagToRec turns the embedded 461 back into a record so that its fields can be
			// read.
			MarcRecord set = ru.LinkTagToRec("461");
			Assert.Equal(("Собрание сочинений", "Т. 1", "Наука", "1990", "Толстой"), (set.GetSubTag("200a"), set.GetSubTag("200v"), set.GetSubTag("210c"), set.GetSubTag("210d"), set.GetSubTag("700a")));
			Assert.Equal(("Детство", "n"), (ru.GetSubTag("200a"), ru.GetSubTag("901t")));
			Assert.Empty(ru.GetTags("773"));

			var usVol = new MarcRecord(Offline.Rec("1001 $aТолстой, Лев", "7001 $aИванов, И. И.", "24510$aДетство", "773  $tСобрание сочинений", "901  $tn"));
			ru = new MarcConverter().DoConvert(usVol, true);
			// Both names in the MARC21 volume go into the linked set, leaving no 700 or 701 in the
			// main record.
			Assert.Equal(("Иванов", ""), (ru.LinkTagToRec("461").GetSubTag("701a"), Field(ru, "700 701")));
			Offline.Use("rusmarc");
			MarcRecord back = new MarcConverter().DoConvert(ru, false);
			// Converting back restores them as 100 and 700, without the comma.
			Assert.Equal(("1 :aТолстой Лев", "1 :aИванов И. И."), (Field(back, "100"), Field(back, "700")));
		}
	}
}
