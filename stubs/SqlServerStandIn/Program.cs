// Stand-in for SQL Server, which can't be had here. It is no SQL Server: a small TDS 7.4 server
// (no encryption) that answers System.Data.SqlClient on 127.0.0.1 and hands the SQL to SQLite,
// with only the T-SQL that the library's statements need.
//
//   dotnet SqlServerStandIn.dll --port 14330 --db /tmp/msrp.db schema.sql data.sql ...
//
// It starts a fresh database file, runs the SQL files given in order, prints "listening" and
// serves each client connection on its own thread with its own SQLite connection.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int port = 14330;
            string dbPath = Path.Combine(Path.GetTempPath(), "SqlServerStandIn.db");
            List<string> sqlFiles = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--port") port = int.Parse(args[++i]);
                else if (args[i] == "--db") dbPath = args[++i];
                else sqlFiles.Add(args[i]);
            }
            foreach (string suffix in new[] { "", "-wal", "-shm" })
            {
                File.Delete(dbPath + suffix);
            }
            using (TSqlBatch setup = new TSqlBatch(dbPath))
            {
                foreach (string file in sqlFiles)
                {
                    setup.Execute(File.ReadAllText(file), new Dictionary<string, TSqlBatch.Variable>(), null);
                }
            }
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Thread thread = new Thread(() => new TdsSession(client, dbPath).Run());
                thread.IsBackground = true;
                thread.Start();
            }
        }
    }
}
