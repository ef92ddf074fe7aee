// Stand-in for SQL Server: reads the typed parameter values of an RPC request.
using System.Text;

namespace SqlServerStandIn;

/// <summary>
/// Decodes the typed parameter values of an RPC request, each read moving one shared position
/// forward through the payload. Unlike SQL Server, it decodes varchar, char and text in code page
/// 1252 whatever collation the client sends with the parameter. Any parameter type outside its
/// switch, datetime2 or date for instance, fails with error 8016, while SQL Server accepts them.
/// </summary>
public sealed class TdsReader
{
    // The collation the stand-in announces (sort id 52) encodes varchar in code page 1252.
    private static readonly Encoding VarCharEncoding = Encoding.GetEncoding(1252);
    private readonly byte[] data;
    private int position;

    public TdsReader(byte[] data, int position)
    {
        this.data = data;
        this.position = position;
    }

    public bool AtEnd => position >= data.Length || data[position] == 0xFF || data[position] == 0x80;

    public byte Byte() => data[position++];

    public int UShort() => BitConverter.ToUInt16(Take(2), 0);

    public int Int() => BitConverter.ToInt32(Take(4), 0);

    public string Unicode(int chars) => Encoding.Unicode.GetString(Take(chars * 2));

    private byte[] Take(int count)
    {
        var result = new byte[count];
        Array.Copy(data, position, result, 0, count);
        position += count;
        return result;
    }

    public object TypedValue()
    {
        byte type = Byte();
        switch (type)
        {
            case 0x26: // INTN
            case 0x68: // BITN
            case 0x6D: // FLTN
            case 0x6E: // MONEYN
            case 0x6F: // DATETIMN
            case 0x24: // GUID
                Byte();
                return Fixed(type, Byte());
            case 0x6A: // DECIMALN
            case 0x6C: // NUMERICN
            {
                Byte();
                Byte(); // precision
                int scale = Byte();
                int length = Byte();
                return length == 0 ? DBNull.Value : Decimal(Take(length), scale);
            }
            case 0x30: return Fixed(0x26, 1);
            case 0x34: return Fixed(0x26, 2);
            case 0x38: return Fixed(0x26, 4);
            case 0x7F: return Fixed(0x26, 8);
            case 0x32: return Fixed(0x68, 1);
            case 0x3E: return Fixed(0x6D, 8);
            case 0x3D: return Fixed(0x6F, 8);
            case 0xE7: // NVARCHAR
            case 0xEF: // NCHAR
            case 0xA7: // VARCHAR
            case 0xAF: // CHAR
            {
                int maxLength = UShort();
                Take(5); // collation
                var bytes = maxLength == 0xFFFF ? Plp() : ShortLengthBytes();
                return bytes == null ? DBNull.Value : (type == 0xE7 || type == 0xEF ? Encoding.Unicode : VarCharEncoding).GetString(bytes);
            }
            case 0xA5: // VARBINARY
            case 0xAD: // BINARY
            {
                int maxLength = UShort();
                var bytes = maxLength == 0xFFFF ? Plp() : ShortLengthBytes();
                return bytes ?? (object)DBNull.Value;
            }
            case 0x23: // TEXT
            case 0x63: // NTEXT
            {
                Int();
                Take(5); // collation
                int length = Int();
                return length == -1 ? DBNull.Value : (type == 0x63 ? Encoding.Unicode : VarCharEncoding).GetString(Take(length));
            }
            default:
                throw new StandInException(8016, "The stand-in does not read parameters of TDS type 0x" + type.ToString("X2") + ".");
        }
    }

    private byte[] ShortLengthBytes()
    {
        int length = UShort();
        return length == 0xFFFF ? null : Take(length);
    }

    private byte[] Plp()
    {
        ulong total = BitConverter.ToUInt64(Take(8), 0);
        if (total == ulong.MaxValue)
        {
            return null;
        }
        var result = new MemoryStream();
        for (int chunk = Int(); chunk != 0; chunk = Int())
        {
            result.Write(Take(chunk));
        }
        return result.ToArray();
    }

    private object Fixed(byte type, int length)
    {
        if (length == 0)
        {
            return DBNull.Value;
        }
        var b = Take(length);
        switch (type)
        {
            case 0x26:
                return length == 1 ? b[0] : length == 2 ? BitConverter.ToInt16(b, 0) : length == 4 ? BitConverter.ToInt32(b, 0) : (object)BitConverter.ToInt64(b, 0);
            case 0x68:
                return b[0] != 0;
            case 0x6D:
                return length == 4 ? (double)BitConverter.ToSingle(b, 0) : BitConverter.ToDouble(b, 0);
            case 0x6E:
                long money = length == 4 ? BitConverter.ToInt32(b, 0) : ((long)BitConverter.ToInt32(b, 0) << 32) | BitConverter.ToUInt32(b, 4);
                return money / 10000m;
            case 0x6F:
                var date = new DateTime(1900, 1, 1);
                return length == 4
                    ? date.AddDays(BitConverter.ToUInt16(b, 0)).AddMinutes(BitConverter.ToUInt16(b, 2))
                    : date.AddDays(BitConverter.ToInt32(b, 0)).AddMilliseconds(Math.Round(BitConverter.ToUInt32(b, 4) * 10 / 3.0));
            default:
                return new Guid(b);
        }
    }

    private static decimal Decimal(byte[] b, int scale)
    {
        var bits = new int[4];
        for (int i = 0; i < 3 && 1 + i * 4 < b.Length; i++)
        {
            bits[i] = BitConverter.ToInt32(b, 1 + i * 4);
        }
        return new decimal(bits[0], bits[1], bits[2], b[0] == 0, (byte)scale);
    }
}
