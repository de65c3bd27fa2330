// Stand-in for SQL Server: reads the client's TDS messages (RPC parameters, BULK LOAD rows).
using System.Buffers.Binary;
using System.Text;

namespace SqlServerStandIn;

/// <summary>TYPE_INFO of a parameter or bulk column. Len: the declared maximum length (-1 for PLP).</summary>
internal readonly record struct TdsType(byte Id, int Len, byte Precision, byte Scale);

internal sealed class TdsReader(byte[] data, int pos = 0)
{
	public int Pos { get; set; } = pos;

	public bool End => Pos >= data.Length;

	public byte U8() => data[Pos++];

	public byte Peek() => data[Pos];

	public ushort U16() { ushort v = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(Pos)); Pos += 2; return v; }

	public uint U32() { uint v = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(Pos)); Pos += 4; return v; }

	public ulong U64() { ulong v = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(Pos)); Pos += 8; return v; }

	public byte[] Bytes(int n)
	{
		byte[] b = data.AsSpan(Pos, n).ToArray();
		Pos += n;
		return b;
	}

	public string Unicode(int chars) => Encoding.Unicode.GetString(Bytes(chars * 2));

	public string BVarChar() => Unicode(U8());

	public string UsVarChar() => Unicode(U16());

	public TdsType ReadType()
	{
		byte id = U8();
		switch (id)
		{
			case 0x1F: return new(id, 0, 0, 0);
			case 0x30 or 0x32: return new(id, 1, 0, 0);
			case 0x34: return new(id, 2, 0, 0);
			case 0x38 or 0x3B or 0x3A or 0x7A: return new(id, 4, 0, 0);
			case 0x7F or 0x3E or 0x3D or 0x3C: return new(id, 8, 0, 0);
			case 0x26 or 0x68 or 0x6D or 0x6F or 0x6E or 0x24: return new(id, U8(), 0, 0);
			case 0x6A or 0x6C: return new(id, U8(), U8(), U8());
			case 0x28: return new(id, 3, 0, 0);
			case 0x29 or 0x2A or 0x2B: return new(id, 0, 0, U8());
			case 0xA5 or 0xAD:
				{
					int len = U16();
					return new(id, len == 0xFFFF ? -1 : len, 0, 0);
				}

			case 0xA7 or 0xAF or 0xE7 or 0xEF:
				{
					int len = U16();
					Pos += 5;
					return new(id, len == 0xFFFF ? -1 : len, 0, 0);
				}

			case 0x23 or 0x63:
				{
					int len = (int)U32();
					Pos += 5;
					return new(id, len, 0, 0);
				}

			case 0x22: return new(id, (int)U32(), 0, 0);
			// Types not listed here, such as xml, sql_variant and table-valued parameters, end the
			// request with error 8009 in this stub, whereas SQL Server accepts them.
			default: throw new SqlServerError(8009, $"The stand-in server does not support the TDS data type 0x{id:X2}.");
		}
	}

	/// <summary>Reads one value of the given type (RPC parameter or ROW column) as a .NET value.</summary>
	public object? ReadValue(TdsType t)
	{
		byte[]? raw;
		switch (t.Id)
		{
			case 0xA5 or 0xAD or 0xA7 or 0xAF or 0xE7 or 0xEF:
				if (t.Len == -1)
				{
					raw = ReadPlp();
				}
				else
				{
					int len = U16();
					raw = len == 0xFFFF ? null : Bytes(len);
				}

				break;
			case 0x23 or 0x63 or 0x22:
				{
					uint len = U32();
					raw = len == 0xFFFFFFFF ? null : Bytes((int)len);
					break;
				}

			case 0x1F: return null;
			case 0x30 or 0x32 or 0x34 or 0x38 or 0x3B or 0x3A or 0x7A or 0x7F or 0x3E or 0x3D or 0x3C:
				raw = Bytes(t.Len);
				break;
			default:
				{
					int len = U8();
					raw = len == 0 ? null : Bytes(len);
					break;
				}
		}

		return raw is null ? null : Decode(t, raw);
	}

	private byte[]? ReadPlp()
	{
		ulong total = U64();
		if (total == ulong.MaxValue)
		{
			return null;
		}

		using MemoryStream ms = new();
		for (uint chunk = U32(); chunk != 0; chunk = U32())
		{
			ms.Write(data, Pos, (int)chunk);
			Pos += (int)chunk;
		}

		return ms.ToArray();
	}

	private static object Decode(TdsType t, byte[] b)
	{
		ReadOnlySpan<byte> s = b;
		switch (t.Id)
		{
			case 0xA5 or 0xAD or 0x22: return b;
			case 0xE7 or 0xEF or 0x63: return Encoding.Unicode.GetString(b);
			// varchar and char go through Latin-1 whatever collation the type carried, since
			// ReadType skips the five collation bytes. SQL Server decodes them with the
			// collation's code page.
			case 0xA7 or 0xAF or 0x23: return Encoding.Latin1.GetString(b);
			case 0x32 or 0x68: return b[0] != 0;
			case 0x24: return new Guid(b);
			case 0x28: return DateTime.MinValue.AddDays(Int24(s));
			case 0x3B: return (double)BinaryPrimitives.ReadSingleLittleEndian(s);
			case 0x3E: return BinaryPrimitives.ReadDoubleLittleEndian(s);
			case 0x6D: return b.Length == 4 ? BinaryPrimitives.ReadSingleLittleEndian(s) : BinaryPrimitives.ReadDoubleLittleEndian(s);
			case 0x3A or 0x6F when b.Length == 4:
				return new DateTime(1900, 1, 1).AddDays(BinaryPrimitives.ReadUInt16LittleEndian(s)).AddMinutes(BinaryPrimitives.ReadUInt16LittleEndian(s[2..]));
			case 0x3D or 0x6F:
				return TdsWriter.FromSqlDateTime(BinaryPrimitives.ReadInt32LittleEndian(s), BinaryPrimitives.ReadUInt32LittleEndian(s[4..]));
			case 0x7A or 0x6E when b.Length == 4: return BinaryPrimitives.ReadInt32LittleEndian(s) / 10000m;
			case 0x3C or 0x6E:
				return (((long)BinaryPrimitives.ReadInt32LittleEndian(s) << 32) | BinaryPrimitives.ReadUInt32LittleEndian(s[4..])) / 10000m;
			case 0x6A or 0x6C:
				{
					// A value needing more than 96 bits gives error 8115 here, though SQL Server
					// takes numeric values of up to 38 digits.
					if (b.Length > 13 && (b[13] | b[14] | b[15] | b[16]) != 0)
					{
						throw new SqlServerError(8115, "Arithmetic overflow error converting numeric to data type decimal.");
					}

					int lo = b.Length > 1 ? BinaryPrimitives.ReadInt32LittleEndian(Pad(b, 1)) : 0;
					int mid = b.Length > 5 ? BinaryPrimitives.ReadInt32LittleEndian(Pad(b, 5)) : 0;
					int hi = b.Length > 9 ? BinaryPrimitives.ReadInt32LittleEndian(Pad(b, 9)) : 0;
					return new decimal(lo, mid, hi, b[0] == 0, t.Scale);
				}

			case 0x29: return new TimeSpan(Time(s, t.Scale, b.Length));
			case 0x2A: return new DateTime(Time(s, t.Scale, b.Length - 3) + Int24(s[(b.Length - 3)..]) * TimeSpan.TicksPerDay);
			case 0x2B:
				{
					long utc = Time(s, t.Scale, b.Length - 5) + Int24(s[(b.Length - 5)..]) * TimeSpan.TicksPerDay;
					TimeSpan offset = TimeSpan.FromMinutes(BinaryPrimitives.ReadInt16LittleEndian(s[(b.Length - 2)..]));
					return new DateTimeOffset(new DateTime(utc).Add(offset).Ticks, offset);
				}

			default:
				return b.Length switch
				{
					1 => (object)b[0],
					2 => BinaryPrimitives.ReadInt16LittleEndian(s),
					4 => BinaryPrimitives.ReadInt32LittleEndian(s),
					_ => BinaryPrimitives.ReadInt64LittleEndian(s),
				};
		}
	}

	private static byte[] Pad(byte[] b, int start)
	{
		byte[] r = new byte[4];
		Array.Copy(b, start, r, 0, Math.Min(4, b.Length - start));
		return r;
	}

	private static int Int24(ReadOnlySpan<byte> s) => s[0] | (s[1] << 8) | (s[2] << 16);

	private static long Time(ReadOnlySpan<byte> s, byte scale, int len)
	{
		long v = 0;
		for (int i = len - 1; i >= 0; i--)
		{
			v = (v << 8) | s[i];
		}

		for (int i = scale; i < 7; i++)
		{
			v *= 10;
		}

		return v;
	}
}
