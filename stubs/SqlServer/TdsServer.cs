// Stand-in for Microsoft SQL Server: as much TDS 7.4 as System.Data.SqlClient uses (PRELOGIN without TLS, LOGIN7,
// SQL batches, sp_executesql RPCs), listening on 127.0.0.1 only; the SQL runs in SQLite through Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
	public sealed class TdsServer : IDisposable
	{
		const int PacketSize = 4096;
		const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
		static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		readonly TcpListener listener;
		readonly SqliteConnection sqlite;
		readonly object dbLock = new object();

		public int Port { get; private set; }

		/// <summary>Listens on 127.0.0.1:port (0 takes a free port) and keeps the data in the SQLite file</summary>
		public TdsServer(int port, string file)
		{
			sqlite = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
			sqlite.Open();
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			Port = ((IPEndPoint)listener.LocalEndpoint).Port;
			new Thread(Accept) { IsBackground = true }.Start();
		}

		public void Dispose()
		{
			listener.Stop();
			lock (dbLock) sqlite.Dispose();
		}

		void Accept()
		{
			while (true)
			{
				TcpClient client;
				try { client = listener.AcceptTcpClient(); }
				catch (Exception) { return; }
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		void Serve(TcpClient client)
		{
			using (client)
			using (var stream = client.GetStream())
			{
				try
				{
					byte type;
					byte[] msg;
					while ((msg = Receive(stream, out type)) != null)
					{
						if (type == 0x12) Send(stream, PreLogin());
						else if (type == 0x10) Send(stream, Login());
						else if (type == 0x01) Send(stream, Batch(msg));
						else if (type == 0x03) Send(stream, Rpc(msg));
						else if (type == 0x06) Send(stream, Done(0xFD, 0x20, 0, 0));
						else return;
					}
				}
				catch (Exception) { }	// the client went away or sent what is not served: drop the connection
			}
		}

		//_________ packets ___________________

		static byte[] Receive(Stream stream, out byte type)
		{
			type = 0;
			var msg = new MemoryStream();
			var header = new byte[8];
			while (true)
			{
				if (!ReadFully(stream, header, 8)) return null;
				type = header[0];
				var body = new byte[((header[2] << 8) | header[3]) - 8];
				if (!ReadFully(stream, body, body.Length)) return null;
				msg.Write(body, 0, body.Length);
				if ((header[1] & 0x01) != 0) return msg.ToArray();
			}
		}

		static bool ReadFully(Stream stream, byte[] buf, int count)
		{
			for (int got = 0, n; got < count; got += n)
				if ((n = stream.Read(buf, got, count - got)) == 0) return false;
			return true;
		}

		static void Send(Stream stream, byte[] data)
		{
			int pos = 0;
			byte id = 1;
			do
			{
				int len = Math.Min(PacketSize - 8, data.Length - pos);
				bool last = pos + len == data.Length;
				var packet = new byte[len + 8];
				packet[0] = 0x04;
				packet[1] = (byte)(last ? 0x01 : 0x00);
				packet[2] = (byte)((len + 8) >> 8);
				packet[3] = (byte)(len + 8);
				packet[6] = id++;
				Array.Copy(data, pos, packet, 8, len);
				stream.Write(packet, 0, packet.Length);
				pos += len;
			}
			while (pos < data.Length);
			stream.Flush();
		}

		//_________ login ___________________

		static byte[] PreLogin()
		{
			// options: VERSION, ENCRYPTION (not supported: no TLS), INSTOPT, THREADID, MARS off
			byte[][] values = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 0x02 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
			var w = new Tokens();
			int offset = values.Length * 5 + 1;
			for (int i = 0; i < values.Length; i++)
			{
				w.Byte((byte)i).BigUShort(offset).BigUShort(values[i].Length);
				offset += values[i].Length;
			}
			w.Byte(0xFF);
			foreach (var v in values) w.Bytes(v);
			return w.ToArray();
		}

		/// <summary>
		/// The LOGIN7 message is never read: any user name and password are let in, and the reply
		/// is the same whatever database or packet size the client asked for. SQL Server, by
		/// contrast, checks the credentials and refuses a failed login.
		/// </summary>
		static byte[] Login()
		{
			var w = new Tokens();
			w.Token(0xE3, t => t.Byte(1).BVarChar("EvvoRix").BVarChar("master"));
			w.Token(0xE3, t => t.Byte(7).Byte((byte)Collation.Length).Bytes(Collation).Byte(0));
			w.Token(0xE3, t => t.Byte(4).BVarChar(PacketSize.ToString()).BVarChar(PacketSize.ToString()));
			w.Token(0xAD, t => t.Byte(1).Bytes(new byte[] { 0x74, 0, 0, 0x04 }).BVarChar("Microsoft SQL Server").Bytes(new byte[] { 16, 0, 0x07, 0xD0 }));
			return w.Bytes(Done(0xFD, 0, 0, 0)).ToArray();
		}

		static byte[] Done(byte token, ushort status, ushort curCmd, long count)
		{
			return new Tokens().Byte(token).UShort(status).UShort(curCmd).Long(count).ToArray();
		}

		//_________ requests ___________________

		byte[] Batch(byte[] msg)
		{
			int headers = BitConverter.ToInt32(msg, 0);
			return Execute(Encoding.Unicode.GetString(msg, headers, msg.Length - headers), new Dictionary<string, object>(), false);
		}

		// sp_executesql: statement, declarations, then the named values
		byte[] Rpc(byte[] msg)
		{
			var r = new BinaryReader(new MemoryStream(msg), Encoding.Unicode);
			r.BaseStream.Position = BitConverter.ToInt32(msg, 0);
			ushort nameLen = r.ReadUInt16();
			// Any other procedure is answered with an error, whereas SQL Server runs any stored
			// procedure the login is allowed to call.
			if (nameLen == 0xFFFF ? r.ReadUInt16() != 10 : new string(r.ReadChars(nameLen)).ToLower() != "sp_executesql")
				return Error("Only sp_executesql is served", true);
			r.ReadUInt16();
			var values = new List<KeyValuePair<string, object>>();
			while (r.BaseStream.Position < msg.Length)
			{
				string name = new string(r.ReadChars(r.ReadByte()));
				r.ReadByte();
				values.Add(new KeyValuePair<string, object>(name, ReadParam(r)));
			}
			var args = values.Skip(2).ToDictionary(x => x.Key, x => x.Value);
			return Execute((string)values[0].Value, args, true);
		}

		/// <summary>
		/// Only integer, nvarchar and ntext parameters are read. Any other type throws, and Serve
		/// then closes the connection, whereas SQL Server accepts parameters of all its types.
		/// </summary>
		static object ReadParam(BinaryReader r)
		{
			byte type = r.ReadByte();
			switch (type)
			{
				case 0x26:	// INTN
					r.ReadByte();
					int len = r.ReadByte();
					return len == 0 ? null : len == 4 ? (object)r.ReadInt32() : len == 8 ? r.ReadInt64() : len == 2 ? r.ReadInt16() : r.ReadByte();
				case 0xE7:	// NVARCHAR, (max) as PLP
					ushort max = r.ReadUInt16();
					r.ReadBytes(5);
					if (max != 0xFFFF)
					{
						ushort size = r.ReadUInt16();
						return size == 0xFFFF ? null : Encoding.Unicode.GetString(r.ReadBytes(size));
					}
					if (r.ReadUInt64() == ulong.MaxValue) return null;
					var text = new MemoryStream();
					for (int chunk; (chunk = r.ReadInt32()) != 0; ) text.Write(r.ReadBytes(chunk), 0, chunk);
					return Encoding.Unicode.GetString(text.ToArray());
				case 0x63:	// NTEXT
					r.ReadInt32();
					r.ReadBytes(5);
					int bytes = r.ReadInt32();
					return bytes == -1 ? null : Encoding.Unicode.GetString(r.ReadBytes(bytes));
			}
			throw new NotSupportedException("parameter type 0x" + type.ToString("X2"));
		}

		byte[] Execute(string tsql, Dictionary<string, object> args, bool rpc)
		{
			var w = new Tokens();
			byte done = (byte)(rpc ? 0xFF : 0xFD);
			bool failed = false;
			// One lock over one SQLite connection runs requests from all connections strictly one
			// after another, whereas SQL Server runs sessions side by side.
			lock (dbLock)
			{
				try
				{
					foreach (string sql in SqlRewriter.Rewrite(tsql))
					{
						using (var cmd = sqlite.CreateCommand())
						{
							cmd.CommandText = sql;
							foreach (var a in args) cmd.Parameters.AddWithValue(a.Key, a.Value ?? DBNull.Value);
							using (var reader = cmd.ExecuteReader())
							{
								if (reader.FieldCount > 0) w.Bytes(Rows(reader));
								else w.Bytes(Done(done, (ushort)(DoneMore | (reader.RecordsAffected >= 0 ? DoneCount : 0)), CurCmd(sql), Math.Max(reader.RecordsAffected, 0)));
							}
						}
					}
				}
				catch (Exception e)
				{
					w.Bytes(Error(e.Message, false));
					failed = true;
				}
			}
			if (rpc) w.Byte(0x79).Int(0);
			return w.Bytes(Done((byte)(rpc ? 0xFE : 0xFD), (ushort)(failed ? DoneError : 0), 0, 0)).ToArray();
		}

		static ushort CurCmd(string sql)
		{
			string verb = sql.TrimStart().Split(' ', '\t', '\r', '\n')[0].ToUpper();
			return verb == "INSERT" ? (ushort)0xC3 : verb == "DELETE" ? (ushort)0xC4 : verb == "UPDATE" ? (ushort)0xC5 : (ushort)0xB9;
		}

		static byte[] Error(string message, bool withDone)
		{
			var w = new Tokens();
			// Every failure is reported as error 50000, severity 16, state 1, carrying only the
			// exception's message rather than the number SQL Server would give for that error.
			w.Token(0xAA, t => t.Int(50000).Byte(1).Byte(16).UsVarChar(message).BVarChar("EvvoRix").BVarChar("").Int(1));
			if (withDone) w.Bytes(Done(0xFD, DoneError, 0, 0));
			return w.ToArray();
		}

		//_________ result sets ___________________

		enum Kind { Int, BigInt, Real, Text }

		// COLMETADATA, ROWs and DONE; a column's type: its declared type, else what its values hold
		static byte[] Rows(SqliteDataReader reader)
		{
			int n = reader.FieldCount;
			var decl = Enumerable.Range(0, n).Select(i => reader.GetDataTypeName(i).ToUpper()).ToArray();
			var rows = new List<object[]>();
			while (reader.Read())
			{
				var row = new object[n];
				reader.GetValues(row);
				rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
			}
			var kinds = new Kind[n];
			for (int i = 0; i < n; i++)
			{
				var vals = rows.Select(x => x[i]).Where(v => v != null).ToList();
				// SQLite names the first value's storage class (BLOB for a NULL) where a column has no declared type
				bool numbers = decl[i] == "BLOB" && vals.Count > 0 && vals.All(v => v is long || v is double);
				// Column types are inferred per result, so the same query can describe a column as
				// int in one result and as bigint, float or nvarchar in another, and an undeclared
				// column holding only NULLs as nvarchar. SQL Server reports the column's own type.
				Kind k = decl[i].Contains("INT") || numbers ? Kind.Int
					: decl[i].Contains("FLOA") || decl[i].Contains("REAL") || decl[i].Contains("DOUB") ? Kind.Real : Kind.Text;
				if (k == Kind.Int && vals.Any(v => v is double)) k = Kind.Real;
				if (k == Kind.Int && vals.Any(v => v is string)) k = Kind.Text;
				if (k == Kind.Int && vals.Any(v => (long)v < int.MinValue || (long)v > int.MaxValue)) k = Kind.BigInt;
				kinds[i] = k;
			}
			var w = new Tokens();
			w.Byte(0x81).UShort((ushort)n);
			for (int i = 0; i < n; i++)
			{
				w.Int(0).UShort(0x0001);
				if (kinds[i] == Kind.Int || kinds[i] == Kind.BigInt) w.Byte(0x26).Byte((byte)(kinds[i] == Kind.Int ? 4 : 8));
				else if (kinds[i] == Kind.Real) w.Byte(0x6D).Byte(8);
				else w.Byte(0xE7).UShort(0xFFFF).Bytes(Collation);
				w.BVarChar(reader.GetName(i));
			}
			foreach (var row in rows)
			{
				w.Byte(0xD1);
				for (int i = 0; i < n; i++)
				{
					object v = row[i];
					if (kinds[i] == Kind.Text)
					{
						if (v == null) { w.Long(-1); continue; }
						byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture));
						w.Long(text.Length);
						if (text.Length > 0) w.Int(text.Length).Bytes(text);
						w.Int(0);
					}
					else if (v == null) w.Byte(0);
					else if (kinds[i] == Kind.Int) w.Byte(4).Int((int)(long)v);
					else if (kinds[i] == Kind.BigInt) w.Byte(8).Long((long)v);
					else w.Byte(8).Bytes(BitConverter.GetBytes(Convert.ToDouble(v)));
				}
			}
			return w.Bytes(Done(0xFD, DoneMore | DoneCount, 0xC1, rows.Count)).ToArray();
		}

		/// <summary>Little-endian token writer</summary>
		sealed class Tokens
		{
			readonly MemoryStream ms = new MemoryStream();
			public Tokens Byte(byte b) { ms.WriteByte(b); return this; }
			public Tokens Bytes(byte[] b) { ms.Write(b, 0, b.Length); return this; }
			public Tokens UShort(ushort v) { return Bytes(BitConverter.GetBytes(v)); }
			public Tokens BigUShort(int v) { return Byte((byte)(v >> 8)).Byte((byte)v); }
			public Tokens Int(int v) { return Bytes(BitConverter.GetBytes(v)); }
			public Tokens Long(long v) { return Bytes(BitConverter.GetBytes(v)); }
			public Tokens BVarChar(string s) { return Byte((byte)s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }
			public Tokens UsVarChar(string s) { return UShort((ushort)s.Length).Bytes(Encoding.Unicode.GetBytes(s)); }
			public Tokens Token(byte token, Action<Tokens> body)
			{
				var t = new Tokens();
				body(t);
				byte[] b = t.ToArray();
				return Byte(token).UShort((ushort)b.Length).Bytes(b);
			}
			public byte[] ToArray() { return ms.ToArray(); }
		}
	}
}
