// Stand-in for SQL Server (see README): listens on 127.0.0.1 and serves each TDS connection on its
// own thread, handing the SQL to a private MariaDB.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SqlServerStandIn;

public static class Program
{
    public static void Main(string[] args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int port = args.Length > 0 ? int.Parse(args[0]) : 1433;
        string mariaDb = args.Length > 1 ? args[1] : "Server=/tmp/dataloader-sqlserver/mysqld.sock;Protocol=Unix;User ID=root;Database=dbo";
        var listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Console.WriteLine("Listening on 127.0.0.1:{0}", port);
        while (true)
        {
            var client = listener.AcceptTcpClient();
            new Thread(() => new TdsSession(client, mariaDb).Run()) { IsBackground = true }.Start();
        }
    }
}
