/*
 * Checks how settings are read: Par against the shipped Circulation.ini, IniFiles against a file
 * written during the test, CirculationParams with and without per-user values from tt.GetProp, and
 * money amounts spelled out in Russian words.
 */
using System;
using System.IO;
using System.Xml;
using EvvoRix;
using Xunit;

namespace EvvoRix.Tests
{
	public class SettingsTests
	{
		[Fact]
		public void ParReadsTheShippedIni()
		{
			tt.ini = new IniFiles();
			Assert.Equal(2, Par.IPARAM("OrderPermissionLevel"));
			Assert.False(Par.BPARAM("DoNotHandLastItem"));
			Assert.False(Par.BPARAM("StraightwayToStorage"));
			Assert.Equal("", Par.SPARAM("SiglasPriority"));
			Assert.Equal(-1, Par.IPARAM("NoSuchKey"));
		}

		[Fact]
		public void IniFilesSectionsAndTypedValues()
		{
			File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "ini", "SettingsTest.ini"),
				"[Zeta]\r\nCount = 12\r\nOn=yes\r\nOff=0\r\nWhen=05.03.2026\r\nEmpty=\r\n; comment=1\r\n[Alpha]\r\nName=x\r\nName=y\r\n");
			var ini = new IniFiles();
			// Sections come back sorted, and the file can be named with or without the .ini
			// suffix.
			Assert.Equal(new[] { "Alpha", "Zeta" }, ini.GetSectionList("SettingsTest.ini"));
			Assert.Equal(12, ini.GetInt("SettingsTest", "Zeta", "Count"));
			// For a repeated key the last value wins, and text that is not a number reads as -1.
			Assert.Equal(("y", -1), (ini.GetString("SettingsTest", "Alpha", "Name", ""), ini.GetInt("SettingsTest", "Alpha", "Name")));
			Assert.True(ini.GetBool("SettingsTest", "Zeta", "On"));
			// An explicit 0 overrides the default of true, while an empty value falls back to the
			// default.
			Assert.False(ini.GetBool("SettingsTest", "Zeta", "Off", true));
			Assert.True(ini.GetBool("SettingsTest", "Zeta", "Empty", true));
			Assert.Equal(new DateTime(2026, 3, 5), ini.GetDate("SettingsTest", "Zeta", "When"));
			Assert.Equal("def", ini.GetString("SettingsTest", "Zeta", "comment", "def"));
			Assert.Equal("def", ini.GetString("NoSuchFile", "Zeta", "Count", "def"));
			Assert.Empty(ini.GetSectionList("NoSuchFile"));
		}

		[Fact]
		public void CirculationParamsInDaysAndAsDateLimit()
		{
			var days = new CirculationParams(7);
			// Without user properties, both terms default to 30 days from today and idp is 0.
			Assert.Equal((0, 30, 30, true, true), (days.idp, days.DaysTo, days.DaysProlong, days.bDaysTo, days.bDaysProlong));
			Assert.Equal((DateTime.Today.AddDays(30), DateTime.Today.AddDays(30)), (days.DateTo, days.DateProlong));

			int limit = (int)DateTime.Today.AddDays(45).ToOADate();
			// For user 7, RetBookParam is an OLE date 45 days ahead and is read as a fixed return
			// date, which clears bDaysTo; the prolong value 14 stays a day count. Other users get
			// the defaults.
			tt.GetProp = (name, def, uid) => uid != 7 ? def : name == "Circulation.RetBookParam" ? limit.ToString() : name == "Circulation.IDP" ? "3" : "14";
			try
			{
				var user = new CirculationParams(7);
				Assert.Equal((3, 45, false, DateTime.Today.AddDays(45)), (user.idp, user.DaysTo, user.bDaysTo, user.DateTo));
				Assert.Equal((14, true, DateTime.Today.AddDays(14)), (user.DaysProlong, user.bDaysProlong, user.DateProlong));
				Assert.Equal(30, new CirculationParams(8).RetBookParam);
			}
			finally
			{
				// Put back to return the default, so later tests see no user values.
				tt.GetProp = (name, def, uid) => def;
			}
		}

		[Fact]
		public void AmountsInRussianWords()
		{
			// The noun follows the last digits: рубль after один, рубля after два, рублей
			// otherwise; kopecks print as two digits.
			Assert.Equal("двадцать один рубль 05 копеек", tt.ToRusPrice(21.05));
			Assert.Equal("два рубля 50 копеек", tt.ToRusPrice(2.5));
			Assert.Equal("одна тысяча двести двенадцать рублей 01 копейка", tt.ToRusPrice(1212.01));
			Assert.Equal("два миллиона сто одиннадцать тысяч рублей 22 копейки", tt.ToRusPrice(2111000.22));
			Assert.Equal("ноль рублей 00 копеек", new QItem("SUM", 0d, "RusMoney").ToString());

			var xml = new XmlDocument();
			xml.LoadXml("<rusCurrency><currency code=\"EUR\" male=\"0\"><senior one=\"евро-единица\" two=\"евро-единицы\" five=\"евро-единиц\"/>"
				+ "<junior one=\"евроцент\" two=\"евроцента\" five=\"евроцентов\"/></currency></rusCurrency>");
			// Create returns null but makes the EUR entry available to ToRusPrice; male="0" gives
			// the feminine forms одна and две.
			Assert.Null(new RusCurrencySectionHandler().Create(null, null, xml.DocumentElement));
			Assert.Equal("одна евро-единица 02 евроцента", RusCurrency.ToRusPrice(1.02, "EUR"));
			Assert.Equal("двадцать две евро-единицы 11 евроцентов", RusCurrency.ToRusPrice(22.11, "EUR"));
		}
	}
}
