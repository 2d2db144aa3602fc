using System;
using System.IO;
using EvvoRix;
using SqlServerStandIn;
using Xunit;

namespace EvvoRix.Tests
{
	/// <summary>
	/// Starts the SQL Server stand-in on a free loopback port with a fresh file and runs the shipped schema, as a caller would
	/// </summary>
	public sealed class DatabaseFixture : IDisposable
	{
		readonly TdsServer server;
		/// <summary>
		/// A GUID in the file name keeps every run on its own database.
		/// </summary>
		readonly string file = Path.Combine(Path.GetTempPath(), "evvorix-" + Guid.NewGuid().ToString("N") + ".db");
		public readonly db Conn;

		public DatabaseFixture()
		{
			// Port 0 lets the server pick a free port; the connection string reads the chosen one
			// back from server.Port.
			server = new TdsServer(0, file);
			Conn = new db(string.Format("Data Source=127.0.0.1,{0};User ID=sa;Password=stand-in;Pooling=false", server.Port));
			Use();
			Assert.True(Conn.ExecScript(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sql", "EvvoRix.sql"))));
		}

		/// <summary>Hands this database in as db.GetDbConn, in the format of DBRES</summary>
		public void Use()
		{
			// Every test class calls Use again, so the shared Conn's format is reset before it
			// becomes the global connection.
			Conn.ResetFormat();
			db.GetDbConn = () => Conn;
		}

		public void Dispose()
		{
			// Close the connection first, then stop the server, then delete its file.
			Conn.Disconnect();
			server.Dispose();
			File.Delete(file);
		}
	}

	[CollectionDefinition("Database")]
	public class DatabaseCollection : ICollectionFixture<DatabaseFixture> { }
}
