// Stand-in for SQL Server: writes the TDS response tokens (COLMETADATA, ROW, DONE, RETURNSTATUS,
// ENVCHANGE, ERROR) for a result.
using System.Text;

namespace SqlServerStandIn;

public enum SqlType { TinyInt, SmallInt, Int, BigInt, Bit, Float, DateTime, Decimal, Money, UniqueIdentifier, NVarChar, NVarCharMax }

public sealed class TokenWriter
{
    public const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
    public const byte CurCmdSelect = 0xC1, CurCmdOther = 0x00;
    // SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, case-insensitive flags, sort id 52 (code page 1252).
    public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
    private readonly MemoryStream buffer = new MemoryStream();

    public byte[] ToArray() => buffer.ToArray();

    public void Bytes(params byte[] bytes) => buffer.Write(bytes);

    public void UShort(int value) => Bytes((byte)value, (byte)(value >> 8));

    private void Int(int value) => Bytes(BitConverter.GetBytes(value));

    private void BVarChar(string value)
    {
        Bytes((byte)value.Length);
        Bytes(Encoding.Unicode.GetBytes(value));
    }

    public void EnvChange(byte type, byte[] newValue, byte[] oldValue, bool unicode)
    {
        int divisor = unicode ? 2 : 1;
        Bytes(0xE3);
        UShort(1 + 1 + newValue.Length + 1 + oldValue.Length);
        Bytes(type, (byte)(newValue.Length / divisor));
        Bytes(newValue);
        Bytes((byte)(oldValue.Length / divisor));
        Bytes(oldValue);
    }

    public void Done(ushort status, byte curCmd, long rowCount, byte token = 0xFD)
    {
        Bytes(token);
        UShort(status);
        UShort(curCmd);
        Bytes(BitConverter.GetBytes(rowCount));
    }

    public void ReturnStatus(int status)
    {
        Bytes(0x79);
        Int(status);
    }

    public void Error(int number, string message)
    {
        var server = "stand-in";
        Bytes(0xAA);
        UShort(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
        Int(number);
        Bytes(1, 16);
        UShort(message.Length);
        Bytes(Encoding.Unicode.GetBytes(message));
        BVarChar(server);
        BVarChar("");
        Int(1);
    }

    public void ColumnMetadata(IReadOnlyList<(string Name, SqlType Type, int Scale)> columns)
    {
        Bytes(0x81);
        UShort(columns.Count);
        foreach (var column in columns)
        {
            Int(0);
            // Every column is announced nullable, and decimals always at precision 38; SQL Server
            // sends each column's own.
            UShort(0x0001); // nullable
            switch (column.Type)
            {
                case SqlType.TinyInt: Bytes(0x26, 1); break;
                case SqlType.SmallInt: Bytes(0x26, 2); break;
                case SqlType.Int: Bytes(0x26, 4); break;
                case SqlType.BigInt: Bytes(0x26, 8); break;
                case SqlType.Bit: Bytes(0x68, 1); break;
                case SqlType.Float: Bytes(0x6D, 8); break;
                case SqlType.DateTime: Bytes(0x6F, 8); break;
                case SqlType.Decimal: Bytes(0x6A, 17, 38, (byte)column.Scale); break;
                case SqlType.Money: Bytes(0x6E, 8); break;
                case SqlType.UniqueIdentifier: Bytes(0x24, 16); break;
                case SqlType.NVarChar: Bytes(0xE7); UShort(8000); Bytes(Collation); break;
                case SqlType.NVarCharMax: Bytes(0xE7); UShort(0xFFFF); Bytes(Collation); break;
            }
            BVarChar(column.Name);
        }
    }

    public void Row(IReadOnlyList<(string Name, SqlType Type, int Scale)> columns, object[] values)
    {
        Bytes(0xD1);
        for (int i = 0; i < columns.Count; i++)
        {
            Value(columns[i].Type, columns[i].Scale, values[i]);
        }
    }

    private void Value(SqlType type, int scale, object value)
    {
        if (value == null || value is DBNull)
        {
            if (type == SqlType.NVarChar) UShort(0xFFFF);
            else if (type == SqlType.NVarCharMax) Bytes(BitConverter.GetBytes(ulong.MaxValue));
            else Bytes(0);
            return;
        }
        switch (type)
        {
            case SqlType.TinyInt: Bytes(1, Convert.ToByte(value)); break;
            case SqlType.SmallInt: Bytes(2); Bytes(BitConverter.GetBytes(Convert.ToInt16(value))); break;
            case SqlType.Int: Bytes(4); Int(Convert.ToInt32(value)); break;
            case SqlType.BigInt: Bytes(8); Bytes(BitConverter.GetBytes(Convert.ToInt64(value))); break;
            case SqlType.Bit: Bytes(1, (byte)(Convert.ToBoolean(value) ? 1 : 0)); break;
            case SqlType.Float: Bytes(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(value))); break;
            case SqlType.DateTime:
                var date = (DateTime)value;
                var days = (date.Date - new DateTime(1900, 1, 1)).Days;
                Bytes(8);
                Int(days);
                Bytes(BitConverter.GetBytes((uint)Math.Round(date.TimeOfDay.TotalMilliseconds * 3 / 10)));
                break;
            case SqlType.Decimal:
                var d = decimal.Round(Convert.ToDecimal(value), scale);
                var unscaled = decimal.GetBits(decimal.Truncate(Math.Abs(d) * Pow10(scale)));
                Bytes(17, (byte)(d < 0 ? 0 : 1));
                Int(unscaled[0]); Int(unscaled[1]); Int(unscaled[2]); Int(0);
                break;
            case SqlType.Money:
                long money = (long)(Convert.ToDecimal(value) * 10000m);
                Bytes(8);
                Int((int)(money >> 32));
                Int((int)money);
                break;
            case SqlType.UniqueIdentifier:
                Bytes(16);
                Bytes(((Guid)value).ToByteArray());
                break;
            case SqlType.NVarChar:
            {
                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value));
                UShort(bytes.Length);
                Bytes(bytes);
                break;
            }
            case SqlType.NVarCharMax:
            {
                var bytes = Encoding.Unicode.GetBytes(Convert.ToString(value));
                Bytes(BitConverter.GetBytes((ulong)bytes.Length));
                if (bytes.Length > 0)
                {
                    Int(bytes.Length);
                    Bytes(bytes);
                }
                Int(0);
                break;
            }
        }
    }

    private static decimal Pow10(int scale)
    {
        decimal result = 1;
        for (int i = 0; i < scale; i++)
        {
            result *= 10;
        }
        return result;
    }
}
