// Stand-in for Microsoft SQL Server: serves SqlClient callers on 127.0.0.1 over TDS, keeping the data in a SQLite file.
// Usage: dotnet run --project stubs/SqlServer -- <port> <database file>
using System;
using System.Threading;

namespace SqlServerStandIn
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			int port = args.Length > 0 ? int.Parse(args[0]) : 14330;
			string file = args.Length > 1 ? args[1] : "evvorix.db";
			using (var server = new TdsServer(port, file))
			{
				Console.WriteLine("SQL Server stand-in on 127.0.0.1:{0}, data in {1}", server.Port, file);
				Thread.Sleep(Timeout.Infinite);
			}
		}
	}
}
