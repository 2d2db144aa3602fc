/*
 * Writes a money amount in Russian words. The amount is rounded to hundredths. Whole units are
 * spelled out in the gender of the currency's main unit, the fractional part stays as two digits,
 * and each noun takes the form its number calls for. Currencies sit in one static dictionary keyed
 * by code and guarded by a lock; the static constructor fills it, and Register adds or replaces
 * entries.
 */
using System.Collections.Generic;

namespace EvvoRix
{
	/// <summary>
	/// Валюты для записи сумм прописью: род основной единицы и формы (1, 2, 5) основной и дробной единиц.
	/// RUR зарегистрирован по умолчанию; секция конфигурации (RusCurrencySectionHandler) добавляет или заменяет валюты
	/// </summary>
	public class RusCurrency
	{
		/// <summary>
		/// Gender of the main unit: male picks один/два in the lowest triad, female picks одна/две.
		/// </summary>
		bool Male;
		string[] Senior;
		string[] Junior;

		static Dictionary<string, RusCurrency> currencies = new Dictionary<string, RusCurrency>();

		static RusCurrency()
		{
			Register("RUR", true, "рубль", "рубля", "рублей", "копейка", "копейки", "копеек");
			System.Configuration.ConfigurationManager.GetSection("currency-names");
		}

		public static void Register(string code, bool male, string seniorOne, string seniorTwo, string seniorFive,
			string juniorOne, string juniorTwo, string juniorFive)
		{
			var rc = new RusCurrency();
			rc.Male = male;
			rc.Senior = new[] { seniorOne, seniorTwo, seniorFive };
			rc.Junior = new[] { juniorOne, juniorTwo, juniorFive };
			lock (currencies) currencies[code] = rc;
		}

		static readonly string[] unitsMale = { "", "один", "два", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };
		static readonly string[] unitsFemale = { "", "одна", "две", "три", "четыре", "пять", "шесть", "семь", "восемь", "девять" };
		static readonly string[] teens = { "десять", "одиннадцать", "двенадцать", "тринадцать", "четырнадцать", "пятнадцать",
			"шестнадцать", "семнадцать", "восемнадцать", "девятнадцать" };
		static readonly string[] tens = { "", "", "двадцать", "тридцать", "сорок", "пятьдесят", "шестьдесят", "семьдесят", "восемьдесят", "девяносто" };
		static readonly string[] hundreds = { "", "сто", "двести", "триста", "четыреста", "пятьсот", "шестьсот", "семьсот", "восемьсот", "девятьсот" };
		static readonly string[][] groups = { new[] { "тысяча", "тысячи", "тысяч" }, new[] { "миллион", "миллиона", "миллионов" },
			new[] { "миллиард", "миллиарда", "миллиардов" } };

		/// <summary>Форма существительного при числе: 1, 2-4 или 5</summary>
		static string Form(long n, string[] forms)
		{
			// Only the last two digits count: 21 gives forms[0], 23 gives forms[1], and both 25
			// and 111 (which ends in 11) give forms[2].
			n %= 100;
			if (n >= 11 && n <= 19) return forms[2];
			n %= 10;
			return n == 1 ? forms[0] : n >= 2 && n <= 4 ? forms[1] : forms[2];
		}

		static string Triad(int n, bool male)
		{
			string s = hundreds[n / 100];
			n %= 100;
			if (n >= 10 && n <= 19) return tt.MT(s, teens[n - 10], " ");
			s = tt.MT(s, tens[n / 10], " ");
			return tt.MT(s, (male ? unitsMale : unitsFemale)[n % 10], " ");
		}

		/// <summary>Число прописью в заданном роде</summary>
		static string InWords(long n, bool male)
		{
			if (n == 0) return "ноль";
			string s = Triad((int)(n % 1000), male);
			n /= 1000;
			// Group g=0 is thousands, always spelled female; millions and billions are male. Zero
			// triads are skipped, so 2021000 gives два миллиона двадцать одна тысяча.
			for (int g = 0; n > 0 && g < groups.Length; g++, n /= 1000)
			{
				int triad = (int)(n % 1000);
				if (triad > 0) s = tt.MT(Triad(triad, g != 0) + " " + Form(triad, groups[g]), s, " ");
			}
			return s;
		}

		/// <summary>Сумма прописью: основные единицы словами, дробные двумя цифрами</summary>
		public static string ToRusPrice(double price, string code = "RUR")
		{
			RusCurrency rc;
			// A code that was never registered makes the dictionary indexer throw
			// KeyNotFoundException.
			lock (currencies) rc = currencies[code];
			// Example: 1234.56 gives 123456, that is 1234 units and 56, printed as одна тысяча
			// двести тридцать четыре рубля 56 копеек. Math.Round rounds an exact half to even.
			long total = (long)System.Math.Round(price * 100);
			long senior = total / 100, junior = total % 100;
			return string.Format("{0} {1} {2:D2} {3}", InWords(senior, rc.Male), Form(senior, rc.Senior), junior, Form(junior, rc.Junior));
		}
	}
}
