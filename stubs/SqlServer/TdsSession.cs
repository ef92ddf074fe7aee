// Stand-in for SQL Server: one client connection. It answers PRELOGIN (no encryption), LOGIN7, SQL
// batches and RPC calls (stored procedures and sp_executesql) in TDS 7.4.
using System.Net.Sockets;
using System.Text;
using MySqlConnector;

namespace SqlServerStandIn;

/// <summary>
/// Serves one connection: it reads whole TDS messages, builds each reply in a TokenWriter, runs
/// batches and RPC calls on a MariaDB backend owned by the session, and sends the reply back in
/// packets. Unlike SQL Server, it refuses encryption at prelogin and answers any LOGIN7 without
/// checking the credentials. It keeps the packet size at 4096 whatever the client asks, and passes
/// on MariaDB's own error numbers except the three that MapErrorNumber translates.
/// </summary>
public sealed class TdsSession
{
    private const byte PreLogin = 0x12, Login7 = 0x10, SqlBatch = 0x01, Rpc = 0x03, Attention = 0x06;
    private const int PacketSize = 4096;
    private const ushort SpExecuteSqlId = 10;
    private readonly TcpClient client;
    private readonly NetworkStream stream;
    private readonly MariaDbBackend backend;

    public TdsSession(TcpClient client, string mariaDb)
    {
        this.client = client;
        stream = client.GetStream();
        backend = new MariaDbBackend(mariaDb);
    }

    public void Run()
    {
        try
        {
            while (ReadMessage(out byte type, out byte[] payload))
            {
                var response = new TokenWriter();
                switch (type)
                {
                    case PreLogin: WritePreLogin(response); break;
                    case Login7: WriteLoginAck(response); break;
                    case SqlBatch: Execute(response, () => backend.ExecuteBatch(SkipHeaders(payload), response)); break;
                    case Rpc: Execute(response, () => ExecuteRpc(payload, response)); break;
                    case Attention: response.Done(TokenWriter.DoneAttention, 0, 0); break;
                    default: throw new InvalidDataException("Unsupported TDS message type " + type);
                }
                Send(response.ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException || ex is SocketException)
        {
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("TDS session failed: {0}", ex);
        }
        finally
        {
            backend.Dispose();
            client.Dispose();
        }
    }

    private static void Execute(TokenWriter response, Action action)
    {
        try
        {
            action();
        }
        catch (MySqlException ex)
        {
            response.Error(MapErrorNumber(ex.Number), ex.Message);
            response.Done(TokenWriter.DoneError, 0, 0);
        }
        catch (StandInException ex)
        {
            response.Error(ex.Number, ex.Message);
            response.Done(TokenWriter.DoneError, 0, 0);
        }
    }

    // MariaDB numbers the errors the code tells apart differently from SQL Server.
    private static int MapErrorNumber(int mariaDbNumber)
    {
        switch (mariaDbNumber)
        {
            case 1213: return 1205; // deadlock
            case 1305: return 2812; // stored procedure not found
            case 1146: return 208;  // invalid object name
            default: return mariaDbNumber;
        }
    }

    private bool ReadMessage(out byte type, out byte[] payload)
    {
        var message = new MemoryStream();
        type = 0;
        payload = null;
        var header = new byte[8];
        while (true)
        {
            if (!ReadExactly(header))
            {
                return false;
            }
            type = header[0];
            int length = (header[2] << 8) | header[3];
            var body = new byte[length - 8];
            if (!ReadExactly(body))
            {
                return false;
            }
            message.Write(body);
            if ((header[1] & 0x01) != 0)
            {
                payload = message.ToArray();
                return true;
            }
        }
    }

    private bool ReadExactly(byte[] buffer)
    {
        int read = 0;
        while (read < buffer.Length)
        {
            int n = stream.Read(buffer, read, buffer.Length - read);
            if (n == 0)
            {
                return false;
            }
            read += n;
        }
        return true;
    }

    private void Send(byte[] payload)
    {
        byte packetId = 1;
        int offset = 0;
        do
        {
            int chunk = Math.Min(PacketSize - 8, payload.Length - offset);
            bool last = offset + chunk == payload.Length;
            int length = chunk + 8;
            stream.Write(new byte[] { 0x04, (byte)(last ? 1 : 0), (byte)(length >> 8), (byte)length, 0, 0, packetId++, 0 });
            stream.Write(payload, offset, chunk);
            offset += chunk;
        }
        while (offset < payload.Length);
        stream.Flush();
    }

    private static void WritePreLogin(TokenWriter response)
    {
        // Options: VERSION, ENCRYPTION (2 = not supported), INSTOPT, THREADID, MARS; then their data.
        var data = new byte[][] { new byte[] { 15, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
        int offset = data.Length * 5 + 1;
        for (int i = 0; i < data.Length; i++)
        {
            response.Bytes((byte)i, (byte)(offset >> 8), (byte)offset, 0, (byte)data[i].Length);
            offset += data[i].Length;
        }
        response.Bytes(0xFF);
        foreach (var option in data)
        {
            response.Bytes(option);
        }
    }

    private static void WriteLoginAck(TokenWriter response)
    {
        response.EnvChange(1, Encoding.Unicode.GetBytes("dbo"), Array.Empty<byte>(), true);
        response.EnvChange(7, TokenWriter.Collation, Array.Empty<byte>(), false);
        response.EnvChange(4, Encoding.Unicode.GetBytes(PacketSize.ToString()), Encoding.Unicode.GetBytes(PacketSize.ToString()), true);
        var name = Encoding.Unicode.GetBytes("SQL Server stand-in");
        response.Bytes(0xAD);
        response.UShort(1 + 4 + 1 + name.Length + 4);
        response.Bytes(1, 0x74, 0x00, 0x00, 0x04, (byte)(name.Length / 2));
        response.Bytes(name);
        response.Bytes(15, 0, 0, 0);
        response.Done(0, 0, 0);
    }

    private static string SkipHeaders(byte[] payload)
    {
        int headers = BitConverter.ToInt32(payload, 0);
        return Encoding.Unicode.GetString(payload, headers, payload.Length - headers);
    }

    private void ExecuteRpc(byte[] payload, TokenWriter response)
    {
        var reader = new TdsReader(payload, BitConverter.ToInt32(payload, 0));
        int nameLength = reader.UShort();
        string procedure = nameLength == 0xFFFF ? (reader.UShort() == SpExecuteSqlId ? "sp_executesql" : "?") : reader.Unicode(nameLength);
        reader.UShort(); // option flags
        var parameters = new List<KeyValuePair<string, object>>();
        while (!reader.AtEnd)
        {
            string name = reader.Unicode(reader.Byte());
            reader.Byte(); // status flags
            parameters.Add(new KeyValuePair<string, object>(name.TrimStart('@'), reader.TypedValue()));
        }
        if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
        {
            backend.ExecuteText((string)parameters[0].Value, parameters.Skip(2).ToList(), response, true);
        }
        else
        {
            backend.ExecuteProcedure(procedure, parameters, response);
        }
        // The return status is always 0 here, while SQL Server sends the value the procedure
        // returns.
        response.ReturnStatus(0);
        response.Done(0, TokenWriter.CurCmdOther, 0, 0xFE);
    }
}

public sealed class StandInException : Exception
{
    public StandInException(int number, string message) : base(message)
    {
        Number = number;
    }

    public int Number { get; }
}
