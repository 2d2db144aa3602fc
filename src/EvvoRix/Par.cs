using System.Text;

namespace EvvoRix
{
	public static class Par
	{
		/// <summary>
		/// Each reads a named setting under "Circulation", "Common", with -1, false and "" given as
		/// the fallback values.
		/// </summary>
		public static int IPARAM(string s) { return tt.ini.GetInt("Circulation", "Common", s, -1); }
		public static bool BPARAM(string s) { return tt.ini.GetBool("Circulation", "Common", s, false); }
		public static string SPARAM(string s) { return tt.ini.GetString("Circulation", "Common", s, ""); }
	}
}
