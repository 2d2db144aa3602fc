using EvvoRix;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvvoRix.Tests
{
	/// <summary>
	/// Hands in db.GetDbConn with a fixed MARC format and no database, as a caller that works offline would
	/// </summary>
	public static class Offline
	{
		/// <summary>
		/// Replaces the global connection with a fresh db holding only a format; the last call wins
		/// for every later reader.
		/// </summary>
		public static void Use(string format)
		{
			var conn = new db();
			conn.SetFormat(format);
			db.GetDbConn = () => conn;
		}

		/// <summary>Internal record form from tags written with '$' for the subfield delimiter</summary>
		public static string Rec(params string[] tags)
		{
			// Every "$", including one inside data, becomes a subfield delimiter.
			return string.Join(MarcRecord.spTag, tags).Replace("$", MarcRecord.spSubtag);
		}
	}
}
