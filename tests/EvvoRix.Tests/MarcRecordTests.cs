/*
 * Exercises MarcRecord on one small record: parse and Unparse round trip, subfield paths through
 * the fields embedded in tag 461, editing, filtering and sorting tags, MARCXML output, and ISO
 * 2709 export and reimport. Each test first calls Offline.Use, so the MARC format comes from a
 * fixed db object and no database is needed. The second test changes the format partway through,
 * which changes whether 461 counts as a link tag and the last character of the leader.
 */
using System.Linq;
using System.Text;
using System.Xml;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	public class MarcRecordTests
	{
		const string Item = "001  $0ru-001\u001E200 1$aВойна и мир$eроман$fЛев Толстой\u001E610  $aроман$aистория\u001E"
			+ "461  $1001ru-set$1200 1$aСобрание сочинений$vТ. 1\u001E700  $aТолстой$bЛ. Н.";

		[Fact]
		public void ParsesEditsAndWritesXmlAndIso2709()
		{
			Offline.Use("rusmarc");
			var rec = new MarcRecord(Item.Replace("$", MarcRecord.spSubtag));
			Assert.Equal(Item.Replace("$", MarcRecord.spSubtag), rec.Unparse());
			// A path such as 461200a reads link tag 461, then embedded tag 200, then subfield a.
			Assert.Equal(new[] { "Собрание сочинений" }, rec.GetAllLinkedSubTags("461200a"));
			Assert.Equal("Т. 1", rec.GetAllLinkedMarcSubTags("461200v").Single().Val);
			// The embedded 001 control value is addressed as subfield 0.
			Assert.Equal("ru-set", rec.LinkTagToRec("461").GetSubTag("0010"));
			Assert.Equal("Т. 1", rec.GetSubTagEx("461200v"));

			rec.SetSubTag("200f", "Л. Н. Толстой");
			rec.AddSubTag("610a", "эпопея", false);
			rec.AddSubTag("701a", "Иванов", true);
			// DeleteSubTag removes and returns the first 610a, which leaves история and the
			// appended эпопея in the order the later GetAllSubTags assertion expects.
			Assert.Equal("роман", rec.DeleteSubTag("610a").Val);
			rec.DeleteTag("700");
			rec.RenameTag("701", "702");
			Assert.Equal("Л. Н. Толстой", rec.GetSubTag("200f"));
			Assert.Equal(new[] { "Война и мир", "история", "эпопея" }, rec.GetAllSubTags("200a, 610a"));
			Assert.Equal("Иванов", rec.GetSubTag("702a"));
			Assert.True(rec.GetTag("700").IsNull());
			Assert.Equal("200 1\u001FaВойна и мир", rec.Filter("200a 001").GetTag("200").Unparse());
			rec.SortTags();
			Assert.Equal("001 200 461 610 702", string.Join(" ", rec.Select(t => t.Code)));

			var xml = new XmlDocument();
			xml.LoadXml(MarcRecord.WrapXml(rec.ToXml()));
			var ns = new XmlNamespaceManager(xml.NameTable);
			ns.AddNamespace("m", "http://www.loc.gov/MARC21/slim");
			Assert.Equal("ru-001", xml.SelectSingleNode("//m:controlfield[@tag='001']", ns).InnerText);
			Assert.Equal("Л. Н. Толстой", xml.SelectSingleNode("//m:datafield[@tag='200'][@ind2='1']/m:subfield[@code='f']", ns).InnerText);

			string iso = rec.DocToMarc(false);
			Assert.Equal(iso.Length, int.Parse(iso.Substring(0, 5)));
			// Reimport adds a 000 leader tag that holds the record type and bibliographic level,
			// so that tag is deleted before the comparison with the edited record.
			var back = new MarcRecord(MarcRecord.MarcToDocItem(iso));
			Assert.Equal("a", back.RecType);
			Assert.Equal("m", back.BibLevel);
			back.DeleteTag("000");
			Assert.Equal(rec.Unparse(), back.Unparse());

			// ToUTF8 rewrites the five-digit length prefix as a UTF-8 byte count, which is larger
			// here because each Cyrillic letter takes two bytes; FromUTF8 restores the
			// character-counted form.
			string utf8 = MarcRecord.ToUTF8(iso);
			Assert.Equal(Encoding.UTF8.GetByteCount(utf8), int.Parse(utf8.Substring(0, 5)));
			Assert.Equal(iso, MarcRecord.FromUTF8(utf8));
		}

		[Fact]
		public void LinkTagsAndRecordTypeFollowTheFormat()
		{
			Offline.Use("rusmarc");
			var rec = new MarcRecord(Item.Replace("$", MarcRecord.spSubtag));
			MarcTag link = rec.LinkTagToRec("461").ToLinkTag("461  ");
			Assert.Equal(rec.GetTag("461").Unparse(), link.Unparse());
			Assert.True(MarcTag.IsLinkTag("461"));
			Assert.Equal("Книга", rec.GetDocTypeName());
			Assert.EndsWith(" ", rec.DocToMarc(false).Substring(0, 24));
			Offline.Use("marc21");
			Assert.False(MarcTag.IsLinkTag("461"));
			Assert.EndsWith("0", rec.DocToMarc(false).Substring(0, 24));
		}
	}
}
