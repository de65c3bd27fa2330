// Stand-in for SQL Server: one client connection (PRELOGIN, LOGIN7, SQL batches, RPCs, transactions, bulk loads).
using System.Buffers.Binary;
using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

internal sealed class TdsConnection
{
	private static int s_spid = 50;
	private static long s_transactionId;

	private readonly Engine _engine;
	private readonly string _language;
	private readonly TcpClient _client;
	private readonly NetworkStream _stream;
	private readonly TdsWriter _w;
	private Session? _session;
	private string _database = "master";
	private long _transactionId;

	public TdsConnection(Engine engine, TcpClient client, string language)
	{
		_engine = engine;
		_language = language;
		_client = client;
		_client.NoDelay = true;
		_stream = client.GetStream();
		_w = new TdsWriter(_stream, (ushort)Interlocked.Increment(ref s_spid));
	}

	/// <summary>Serves the client until it goes away or Close is called.</summary>
	public void Run()
	{
		try
		{
			while (ReadMessage() is { } m && Handle(m.Type, m.Status, m.Data))
			{
			}
		}
		catch (Exception e) when (IsNetwork(e))
		{
		}
		catch (Exception e)
		{
			// Never let a connection's failure take the process down: drop that connection only.
			Console.Error.WriteLine($"SQL Server stand-in: connection dropped: {e}");
		}
		finally
		{
			_client.Dispose();
			try
			{
				_session?.Dispose();
			}
			catch (Exception e)
			{
				Console.Error.WriteLine($"SQL Server stand-in: session dispose failed: {e.Message}");
			}
		}
	}

	public void Close() => _client.Dispose();

	private static bool IsNetwork(Exception e) => e is IOException or SocketException or ObjectDisposedException;

	private (byte Type, byte Status, byte[] Data)? ReadMessage()
	{
		byte[] header = new byte[8];
		using MemoryStream body = new();
		byte type = 0;
		byte status = 0;
		for (bool first = true; ; first = false)
		{
			if (_stream.ReadAtLeast(header, 8, false) < 8)
			{
				return null;
			}

			byte[] part = new byte[Math.Max(0, BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(2)) - 8)];
			if (_stream.ReadAtLeast(part, part.Length, false) < part.Length)
			{
				return null;
			}

			if (first)
			{
				(type, status) = (header[0], header[1]);
			}

			body.Write(part);
			if ((header[1] & 0x01) != 0)
			{
				return (type, status, body.ToArray());
			}
		}
	}

	private bool Handle(byte type, byte status, byte[] data)
	{
		if (_session is null)
		{
			switch (type)
			{
				case 0x12:
					PreLogin();
					return true;
				case 0x10:
					return Login(data);
				default:
					return false;
			}
		}

		try
		{
			if ((status & 0x08) != 0)
			{
				_session.Reset();
			}
		}
		catch (Exception e) when (!IsNetwork(e))
		{
			Fail(e, false);
			_w.EndMessage();
			return true;
		}

		switch (type)
		{
			case 1:
				int start = SkipHeaders(data);
				Execute(Encoding.Unicode.GetString(data, start, data.Length - start), [], false);
				break;
			case 3:
				Rpc(data);
				break;
			case 6:
				_w.Done(0xFD, 0x20);
				break;
			case 7:
				BulkLoad(data);
				break;
			case 14:
				TransactionRequest(data);
				break;
			default:
				_w.Error(50000, 1, 16, $"The stand-in server does not support TDS messages of type {type}.");
				_w.Done(0xFD, 0x02);
				break;
		}

		_w.EndMessage();
		return true;
	}

	private void PreLogin()
	{
		// Options VERSION, ENCRYPTION (2 = not supported), INSTOPT, MARS (off), then the terminator.
		byte[] reply =
		[
			0x00, 0, 21, 0, 6,
			0x01, 0, 27, 0, 1,
			0x02, 0, 28, 0, 1,
			0x04, 0, 29, 0, 1,
			0xFF,
			16, 0, 0x0F, 0xA0, 0, 0,
			0x02,
			0x00,
			0x00,
		];
		_w.Bytes(reply);
		_w.EndMessage();
	}

	/// <summary>
	/// Only the packet size and the database are read from the login, so the user name and password
	/// are never checked and any login succeeds unless opening the session fails, unlike SQL
	/// Server, which rejects bad credentials with error 18456.
	/// </summary>
	private bool Login(byte[] d)
	{
		int requested = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(8));
		int offset = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(68));
		int length = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(70));
		string database = Encoding.Unicode.GetString(d, offset, length * 2);
		try
		{
			_session = _engine.OpenSession(string.IsNullOrEmpty(database) ? "master" : database);
		}
		catch (Exception e)
		{
			WriteError(e);
			_w.Done(0xFD, 0x02);
			_w.EndMessage();
			return false;
		}

		int size = requested is >= 512 and <= 32767 ? requested : 4096;
		_database = _session.Database;
		_w.EnvChange(1, _database, "master");
		_w.EnvChange(7, TdsWriter.Collation, []);
		_w.EnvChange(2, _language, string.Empty);
		_w.LoginAck();
		_w.EnvChange(4, size.ToString(CultureInfo.InvariantCulture), "4096");
		_w.Done(0xFD, 0);
		_w.EndMessage();
		_w.PacketSize = size;
		return true;
	}

	private static int SkipHeaders(byte[] d) => d.Length >= 4 ? (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(d), (uint)d.Length) : 0;

	private void WriteError(Exception e)
	{
		if (e is SqlServerError s)
		{
			_w.Error(s.Number, s.State, s.Severity, s.Message);
		}
		else
		{
			_w.Error(50000, 1, 16, e.Message);
		}
	}

	/// <summary>Tells the client about a transaction begun or ended and a database changed by what just ran.</summary>
	private void SyncState(bool ok)
	{
		if (_session!.InTransaction && _transactionId == 0)
		{
			_transactionId = Interlocked.Increment(ref s_transactionId);
			_w.EnvChange(8, BitConverter.GetBytes(_transactionId), []);
		}
		else if (!_session.InTransaction && _transactionId != 0)
		{
			_w.EnvChange(ok ? (byte)9 : (byte)10, [], BitConverter.GetBytes(_transactionId));
			_transactionId = 0;
		}

		if (_session.Database != _database)
		{
			_w.EnvChange(1, _session.Database, _database);
			_database = _session.Database;
		}
	}

	/// <summary>Runs SQL and writes its results. A batch ends with a final DONE; an RPC's results end with
	/// DONEINPROC and the caller writes DONEPROC. Returns false after writing an error.</summary>
	private bool Execute(string sql, List<KeyValuePair<string, object?>> parameters, bool rpc)
	{
		byte token = rpc ? (byte)0xFF : (byte)0xFD;
		List<StatementOutcome> outcomes;
		try
		{
			outcomes = _session!.Execute(sql, parameters);
		}
		catch (Exception e) when (!IsNetwork(e))
		{
			return Fail(e, rpc);
		}

		for (int i = 0; i < outcomes.Count; i++)
		{
			StatementOutcome o = outcomes[i];
			ResultSet? rs = o.Result is { Columns.Count: > 0 } ? o.Result : null;
			if (rs is not null)
			{
				try
				{
					// A NULL can't be sent in a not-null column (fixed-length types): such a column goes as nullable.
					List<ColumnInfo> columns = [.. rs.Columns.Select((c, k) => c.Nullable || rs.Rows.All(r => k < r.Length && r[k] is not (null or DBNull)) ? c : c with { Nullable = true })];
					_w.ColMetadata(columns);
					foreach (object?[] row in rs.Rows)
					{
						_w.Row(columns, row);
					}
				}
				catch (Exception e) when (!IsNetwork(e))
				{
					return Fail(e, rpc);
				}
			}

			bool final = !rpc && i == outcomes.Count - 1;
			if (final)
			{
				SyncState(true);
			}

			long? count = o.RowsAffected is >= 0 ? o.RowsAffected : null;
			_w.Done(token, (final ? 0 : 0x01) | (count.HasValue ? 0x10 : 0), rs is null ? 0xC3 : 0xC1, count ?? 0);
		}

		if (!rpc && outcomes.Count == 0)
		{
			SyncState(true);
			_w.Done(0xFD, 0);
		}

		return true;
	}

	private bool Fail(Exception e, bool rpc)
	{
		WriteError(e);
		if (!rpc)
		{
			SyncState(false);
			_w.Done(0xFD, 0x02);
		}

		return false;
	}

	private void Rpc(byte[] d)
	{
		TdsReader r = new(d, SkipHeaders(d));
		while (!r.End)
		{
			bool ok;
			try
			{
				int nameLength = r.U16();
				string name = nameLength == 0xFFFF ? ProcName(r.U16()) : r.Unicode(nameLength);
				r.U16();
				List<KeyValuePair<string, object?>> parameters = [];
				while (!r.End && r.Peek() is not (0xFF or 0xFE))
				{
					string parameter = r.BVarChar();
					// The parameter's status byte is skipped, so output parameters never come back
					// as RETURNVALUE tokens, as they do from SQL Server.
					r.U8();
					object? value = r.ReadValue(r.ReadType());
					parameters.Add(new(parameter.StartsWith('@') ? parameter : "@" + parameter, value));
				}

				ok = RunProc(name, parameters);
			}
			catch (Exception e) when (!IsNetwork(e))
			{
				// The rest of the message can't be parsed any more: end it here.
				WriteError(e);
				SyncState(false);
				_w.Done(0xFE, 0x02);
				return;
			}

			bool more = !r.End;
			if (more)
			{
				r.U8();
			}

			if (ok)
			{
				// The return status is always 0 here, not the value the procedure returned as in
				// SQL Server.
				_w.ReturnStatus(0);
			}

			SyncState(ok);
			_w.Done(0xFE, (more ? 0x01 : 0) | (ok ? 0 : 0x02));
		}
	}

	private static string ProcName(int id) => id == 10 ? "sp_executesql" : "#" + id.ToString(CultureInfo.InvariantCulture);

	private bool RunProc(string name, List<KeyValuePair<string, object?>> parameters)
	{
		string bare = name.Split('.')[^1].Trim('[', ']');
		if (bare.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
		{
			string sql = parameters.Count > 0 ? Convert.ToString(parameters[0].Value, CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
			return Execute(sql, parameters.Count > 2 ? parameters[2..] : [], true);
		}

		if (bare.StartsWith('#'))
		{
			// Among procedures called by id, only sp_executesql is served. SQL Server also runs
			// the others, such as sp_prepare and sp_execute, where this stub answers error 2812.
			return Fail(new SqlServerError(2812, $"The stand-in server supports only sp_executesql, not the system procedure with id {bare[1..]}."), true);
		}

		string call = "EXEC " + name + " " + string.Join(", ", parameters.Select(p => p.Key + " = " + p.Key));
		return Execute(call, parameters, true);
	}

	private void TransactionRequest(byte[] d)
	{
		TdsReader r = new(d, SkipHeaders(d));
		int request = r.U16();
		try
		{
			switch (request)
			{
				case 5:
					// The isolation level and name that follow the request type are not read. SQL
					// Server applies that isolation level when the transaction begins; here it is
					// ignored.
					_session!.BeginTransaction();
					break;
				case 7 or 8:
					string name = r.BVarChar();
					bool beginNew = !r.End && r.U8() != 0;
					if (request == 8 && name.Length > 0)
					{
						_session!.Execute($"ROLLBACK TRANSACTION [{name}]", []);
						break;
					}

					if (request == 7)
					{
						_session!.Commit();
					}
					else
					{
						_session!.Rollback();
					}

					SyncState(request == 7);
					if (beginNew)
					{
						_session.BeginTransaction();
					}

					break;
				case 9:
					_session!.Execute($"SAVE TRANSACTION [{r.BVarChar()}]", []);
					break;
				default:
					throw new SqlServerError(50000, $"The stand-in server does not support transaction manager request {request}.");
			}

			SyncState(true);
			_w.Done(0xFD, 0);
		}
		catch (Exception e) when (!IsNetwork(e))
		{
			Fail(e, false);
		}
	}

	private void BulkLoad(byte[] d)
	{
		try
		{
			TdsReader r = new(d);
			if (r.U8() != 0x81)
			{
				throw new SqlServerError(4804, "The bulk load data did not start with column metadata.");
			}

			int count = r.U16();
			TdsType[] types = new TdsType[count];
			string[] names = new string[count];
			for (int i = 0; i < count; i++)
			{
				r.U32();
				r.U16();
				types[i] = r.ReadType();
				if (types[i].Id is 0x22 or 0x23 or 0x63)
				{
					r.UsVarChar();
				}

				names[i] = r.BVarChar();
			}

			List<object?[]> rows = [];
			while (!r.End && r.U8() == 0xD1)
			{
				object?[] row = new object?[count];
				for (int i = 0; i < count; i++)
				{
					row[i] = r.ReadValue(types[i]);
				}

				rows.Add(row);
			}

			long inserted = _session!.BulkInsert(names, rows);
			SyncState(true);
			_w.Done(0xFD, 0x10, 0xC3, inserted);
		}
		catch (Exception e) when (!IsNetwork(e))
		{
			Fail(e, false);
		}
	}
}
