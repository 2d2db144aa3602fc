using System.Collections.Generic;

namespace EvvoRix
{
	/// <summary>
	/// Валюты для записи сумм прописью: род основной единицы и формы (1, 2, 5) основной и дробной единиц
	/// </summary>
	public class RusCurrency
	{
		public string Code;
		public bool Male;
		public string[] Senior;
		public string[] Junior;

		static Dictionary<string, RusCurrency> currencies = new Dictionary<string, RusCurrency>();

		public static void Register(string code, bool male, string seniorOne, string seniorTwo, string seniorFive,
			string juniorOne, string juniorTwo, string juniorFive)
		{
			var rc = new RusCurrency();
			rc.Code = code;
			rc.Male = male;
			rc.Senior = new[] { seniorOne, seniorTwo, seniorFive };
			rc.Junior = new[] { juniorOne, juniorTwo, juniorFive };
			lock (currencies) currencies[code] = rc;
		}

		public static string ToRusPrice(double price)
		{
			return tt.ToStr(price, true, true);
		}
	}
}
