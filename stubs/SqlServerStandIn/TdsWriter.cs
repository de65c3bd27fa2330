// Stand-in for SQL Server: writes TDS 7.4 reply tokens, split into packets of the negotiated size.
using System.Buffers.Binary;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace SqlServerStandIn;

internal sealed class TdsWriter(Stream stream, ushort spid)
{
	public static readonly byte[] Collation = [0x09, 0x04, 0xD0, 0x00, 0x34];
	private static readonly DateTime SqlEpoch = new(1900, 1, 1);

	private byte[] _buf = new byte[4096];
	private int _pos = 8;
	private byte _packetId = 1;

	public int PacketSize
	{
		get => _buf.Length;
		set => _buf = new byte[Math.Clamp(value, 512, 32767)];
	}

	public void U8(byte b)
	{
		if (_pos == _buf.Length)
		{
			Flush(false);
		}

		_buf[_pos++] = b;
	}

	public void Bytes(ReadOnlySpan<byte> data)
	{
		while (data.Length > 0)
		{
			if (_pos == _buf.Length)
			{
				Flush(false);
			}

			int n = Math.Min(data.Length, _buf.Length - _pos);
			data[..n].CopyTo(_buf.AsSpan(_pos));
			_pos += n;
			data = data[n..];
		}
	}

	public void U16(int v) { Span<byte> s = stackalloc byte[2]; BinaryPrimitives.WriteUInt16LittleEndian(s, (ushort)v); Bytes(s); }
	public void I32(int v) { Span<byte> s = stackalloc byte[4]; BinaryPrimitives.WriteInt32LittleEndian(s, v); Bytes(s); }
	public void I64(long v) { Span<byte> s = stackalloc byte[8]; BinaryPrimitives.WriteInt64LittleEndian(s, v); Bytes(s); }
	public void Unicode(string s) => Bytes(Encoding.Unicode.GetBytes(s));
	public void BVarChar(string s) { s = Cut(s, 255); U8((byte)s.Length); Unicode(s); }
	public void UsVarChar(string s) { s = Cut(s, 4000); U16(s.Length); Unicode(s); }

	private static string Cut(string s, int max) => s.Length > max ? s[..max] : s;

	/// <summary>Sends what is buffered as the last packet of the reply.</summary>
	public void EndMessage() => Flush(true);

	private void Flush(bool eom)
	{
		_buf[0] = 4;
		_buf[1] = (byte)(eom ? 1 : 0);
		BinaryPrimitives.WriteUInt16BigEndian(_buf.AsSpan(2), (ushort)_pos);
		BinaryPrimitives.WriteUInt16BigEndian(_buf.AsSpan(4), spid);
		_buf[6] = _packetId++;
		_buf[7] = 0;
		stream.Write(_buf, 0, _pos);
		if (eom)
		{
			stream.Flush();
		}

		_pos = 8;
	}

	// ---- tokens ----

	public void Done(byte token, int status, int curCmd = 0, long count = 0)
	{
		U8(token);
		U16(status);
		U16(curCmd);
		I64(count);
	}

	public void Error(int number, byte state, byte severity, string message, string server = "STANDIN")
	{
		message = Cut(message, 4000);
		server = Cut(server, 255);
		U8(0xAA);
		U16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
		I32(number);
		U8(state);
		U8(severity);
		UsVarChar(message);
		BVarChar(server);
		BVarChar(string.Empty);
		I32(1);
	}

	public void EnvChange(byte type, string newValue, string oldValue)
	{
		U8(0xE3);
		U16(3 + (newValue.Length + oldValue.Length) * 2);
		U8(type);
		BVarChar(newValue);
		BVarChar(oldValue);
	}

	public void EnvChange(byte type, byte[] newValue, byte[] oldValue)
	{
		U8(0xE3);
		U16(3 + newValue.Length + oldValue.Length);
		U8(type);
		U8((byte)newValue.Length);
		Bytes(newValue);
		U8((byte)oldValue.Length);
		Bytes(oldValue);
	}

	public void LoginAck()
	{
		const string name = "Microsoft SQL Server";
		U8(0xAD);
		U16(1 + 4 + 1 + name.Length * 2 + 4);
		U8(1);
		Bytes([0x74, 0x00, 0x00, 0x04]);
		BVarChar(name);
		Bytes([16, 0, 0x0F, 0xA0]);
	}

	public void ReturnStatus(int value)
	{
		U8(0x79);
		I32(value);
	}

	// ---- results ----

	private static bool IsPlp(ColumnInfo c) => c.Type switch
	{
		SqlColumnType.NVarChar => c.MaxLength <= 0 || c.MaxLength > 4000,
		SqlColumnType.VarBinary => c.MaxLength <= 0 || c.MaxLength > 8000,
		_ => false,
	};

	private static byte Precision(ColumnInfo c) => c.Precision is 0 or > 38 ? (byte)38 : c.Precision;

	private static byte Scale(ColumnInfo c) => c.Type == SqlColumnType.DateTime2
		? (c.Scale is 0 or > 7 ? (byte)7 : c.Scale)
		: Math.Min(c.Scale, Precision(c));

	private static int DecimalLength(byte precision) => precision <= 9 ? 5 : precision <= 19 ? 9 : precision <= 28 ? 13 : 17;

	private static int TimeLength(byte scale) => scale <= 2 ? 3 : scale <= 4 ? 4 : 5;

	public void ColMetadata(IReadOnlyList<ColumnInfo> columns)
	{
		U8(0x81);
		U16(columns.Count);
		foreach (ColumnInfo c in columns)
		{
			I32(0);
			U16((c.Nullable ? 0x01 : 0x00) | 0x08);
			switch (c.Type)
			{
				case SqlColumnType.TinyInt: Fixed(c, 0x30, 0x26, 1); break;
				case SqlColumnType.SmallInt: Fixed(c, 0x34, 0x26, 2); break;
				case SqlColumnType.Int: Fixed(c, 0x38, 0x26, 4); break;
				case SqlColumnType.BigInt: Fixed(c, 0x7F, 0x26, 8); break;
				case SqlColumnType.Bit: Fixed(c, 0x32, 0x68, 1); break;
				case SqlColumnType.DateTime: Fixed(c, 0x3D, 0x6F, 8); break;
				case SqlColumnType.DateTime2: U8(0x2A); U8(Scale(c)); break;
				// TYPE_INFO says 17 (the client's bulk copy writes 17-byte values with that length); rows use less.
				case SqlColumnType.Decimal: U8(0x6A); U8(17); U8(Precision(c)); U8(Scale(c)); break;
				case SqlColumnType.Float: Fixed(c, 0x3E, 0x6D, 8); break;
				case SqlColumnType.UniqueIdentifier: U8(0x24); U8(16); break;
				case SqlColumnType.NVarChar:
					U8(0xE7);
					U16(IsPlp(c) ? 0xFFFF : c.MaxLength * 2);
					// Every nvarchar column carries this one fixed collation, whereas SQL Server
					// sends each column's own collation.
					Bytes(Collation);
					break;
				case SqlColumnType.VarBinary:
					U8(0xA5);
					U16(IsPlp(c) ? 0xFFFF : c.MaxLength);
					break;
				// Any column type not listed above throws here, and Execute reports that as error
				// 50000. SQL Server sends varchar, date, time, money and its other types.
				default: throw new NotSupportedException($"Column type {c.Type} is not supported.");
			}

			BVarChar(c.Name);
		}
	}

	/// <summary>Not-null ints, bit, datetime and float go as fixed-length types, as the client expects.</summary>
	private static bool IsFixed(ColumnInfo c) => !c.Nullable && c.Type is SqlColumnType.TinyInt or SqlColumnType.SmallInt
		or SqlColumnType.Int or SqlColumnType.BigInt or SqlColumnType.Bit or SqlColumnType.DateTime or SqlColumnType.Float;

	private void Fixed(ColumnInfo c, byte fixedType, byte nullableType, byte length)
	{
		if (IsFixed(c))
		{
			U8(fixedType);
		}
		else
		{
			U8(nullableType);
			U8(length);
		}
	}

	/// <summary>Converts a row's values to the column types first (may throw), then writes the ROW token.</summary>
	public void Row(IReadOnlyList<ColumnInfo> columns, object?[] row)
	{
		object?[] values = new object?[columns.Count];
		for (int i = 0; i < values.Length; i++)
		{
			object? v = i < row.Length ? row[i] : null;
			values[i] = v is null or DBNull ? null : Normalize(columns[i], v);
		}

		U8(0xD1);
		for (int i = 0; i < values.Length; i++)
		{
			WriteValue(columns[i], values[i]);
		}
	}

	private static object Normalize(ColumnInfo c, object v)
	{
		CultureInfo inv = CultureInfo.InvariantCulture;
		return c.Type switch
		{
			SqlColumnType.TinyInt => Convert.ToByte(v, inv),
			SqlColumnType.SmallInt => Convert.ToInt16(v, inv),
			SqlColumnType.Int => Convert.ToInt32(v, inv),
			SqlColumnType.BigInt => Convert.ToInt64(v, inv),
			SqlColumnType.Bit => v switch
			{
				bool b => b,
				string s => s.Trim().ToLowerInvariant() is "1" or "true",
				_ => Convert.ToDecimal(v, inv) != 0,
			},
			SqlColumnType.NVarChar => v switch
			{
				string s => s,
				bool b => b ? "1" : "0",
				DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", inv).TrimEnd('.'),
				Guid g => g.ToString("D").ToUpperInvariant(),
				byte[] bytes => "0x" + Convert.ToHexString(bytes),
				double d => d.ToString("R", inv),
				_ => Convert.ToString(v, inv) ?? string.Empty,
			},
			SqlColumnType.DateTime or SqlColumnType.DateTime2 => v switch
			{
				DateTime d => d,
				DateTimeOffset o => o.DateTime,
				string s => DateTime.Parse(s, inv, DateTimeStyles.AllowWhiteSpaces),
				_ => Convert.ToDateTime(v, inv),
			},
			SqlColumnType.Decimal => Convert.ToDecimal(v, inv),
			SqlColumnType.Float => Convert.ToDouble(v, inv),
			SqlColumnType.UniqueIdentifier => v switch
			{
				Guid g => g,
				byte[] b => new Guid(b),
				_ => Guid.Parse(Convert.ToString(v, inv)!),
			},
			SqlColumnType.VarBinary => v switch
			{
				byte[] b => b,
				Guid g => g.ToByteArray(),
				string s when s.StartsWith("0x", StringComparison.OrdinalIgnoreCase) => Convert.FromHexString(s[2..]),
				string s => Encoding.UTF8.GetBytes(s),
				_ => throw new InvalidCastException($"Cannot convert {v.GetType().Name} to varbinary."),
			},
			_ => throw new NotSupportedException($"Column type {c.Type} is not supported."),
		};
	}

	private void WriteValue(ColumnInfo c, object? v)
	{
		if (IsPlp(c))
		{
			WritePlp(v is null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v));
			return;
		}

		if (c.Type is SqlColumnType.NVarChar or SqlColumnType.VarBinary)
		{
			byte[]? bytes = v is null ? null : v as byte[] ?? Encoding.Unicode.GetBytes((string)v);
			U16(bytes?.Length ?? 0xFFFF);
			Bytes(bytes);
			return;
		}

		if (v is null)
		{
			U8(0);
			return;
		}

		bool fixedLength = IsFixed(c);
		switch (c.Type)
		{
			case SqlColumnType.TinyInt: Length(fixedLength, 1); U8((byte)v); break;
			case SqlColumnType.SmallInt: Length(fixedLength, 2); U16((short)v); break;
			case SqlColumnType.Int: Length(fixedLength, 4); I32((int)v); break;
			case SqlColumnType.BigInt: Length(fixedLength, 8); I64((long)v); break;
			case SqlColumnType.Bit: Length(fixedLength, 1); U8((bool)v ? (byte)1 : (byte)0); break;
			case SqlColumnType.Float: Length(fixedLength, 8); I64(BitConverter.DoubleToInt64Bits((double)v)); break;
			case SqlColumnType.UniqueIdentifier: U8(16); Bytes(((Guid)v).ToByteArray()); break;
			case SqlColumnType.DateTime:
				{
					(int days, int ticks) = ToSqlDateTime((DateTime)v);
					Length(fixedLength, 8);
					I32(days);
					I32(ticks);
					break;
				}

			case SqlColumnType.DateTime2:
				{
					byte scale = Scale(c);
					DateTime d = (DateTime)v;
					long units = d.TimeOfDay.Ticks / (long)Math.Pow(10, 7 - scale);
					int tlen = TimeLength(scale);
					U8((byte)(tlen + 3));
					Span<byte> b = stackalloc byte[8];
					BinaryPrimitives.WriteInt64LittleEndian(b, units);
					Bytes(b[..tlen]);
					BinaryPrimitives.WriteInt32LittleEndian(b, (int)(d.Ticks / TimeSpan.TicksPerDay));
					Bytes(b[..3]);
					break;
				}

			case SqlColumnType.Decimal:
				{
					byte scale = Scale(c);
					int len = DecimalLength(Precision(c));
					decimal d = (decimal)v;
					if (scale < 28)
					{
						d = Math.Round(d, scale, MidpointRounding.AwayFromZero);
					}

					int[] bits = decimal.GetBits(d);
					BigInteger mag = ((BigInteger)(uint)bits[2] << 64) | ((BigInteger)(uint)bits[1] << 32) | (uint)bits[0];
					mag *= BigInteger.Pow(10, scale - ((bits[3] >> 16) & 0xFF));
					byte[] raw = mag.ToByteArray(isUnsigned: true);
					if (raw.Length > len - 1)
					{
						throw new OverflowException($"Value {d} does not fit decimal({Precision(c)},{scale}).");
					}

					U8((byte)len);
					U8(d < 0 ? (byte)0 : (byte)1);
					Bytes(raw);
					Bytes(new byte[len - 1 - raw.Length]);
					break;
				}

			default: throw new NotSupportedException($"Column type {c.Type} is not supported.");
		}
	}

	private void Length(bool fixedLength, byte length)
	{
		if (!fixedLength)
		{
			U8(length);
		}
	}

	private void WritePlp(byte[]? data)
	{
		if (data is null)
		{
			I64(-1);
			return;
		}

		I64(data.Length);
		if (data.Length > 0)
		{
			I32(data.Length);
			Bytes(data);
		}

		I32(0);
	}

	/// <summary>DATETIME: days since 1900-01-01 and 1/300 s ticks, rounded as SqlDateTime does.</summary>
	public static (int Days, int Ticks) ToSqlDateTime(DateTime d)
	{
		int days = (int)((d.Date - SqlEpoch).Ticks / TimeSpan.TicksPerDay);
		int ticks = (int)(d.TimeOfDay.Ticks / (double)TimeSpan.TicksPerMillisecond * 0.3 + 0.5);
		if (ticks >= 25920000)
		{
			ticks = 0;
			days++;
		}

		return (days, ticks);
	}

	public static DateTime FromSqlDateTime(int days, uint ticks) =>
		SqlEpoch.AddDays(days).AddTicks((long)(ticks / 0.3 + 0.5) * TimeSpan.TicksPerMillisecond);
}
