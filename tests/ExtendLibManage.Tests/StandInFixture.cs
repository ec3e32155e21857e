using System;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using IXVOTEC.MSRP.SystemConfig;
using Xunit;

namespace IXVOTEC.MSRP.MSRPExtendLibManage.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on the port of the library's settings file, with the schema
    /// and the sample data, before any test touches AppInit; stops it after the last test.
    /// </summary>
    public sealed class StandInFixture : IDisposable
    {
        public static readonly string RepoRoot = Metadata("RepoRoot");
        private readonly Process m_Server;

        public StandInFixture()
        {
            string dataSource = new SqlConnectionStringBuilder(MSRPBaseConfig.Instance.MSRPSdeDBConnString).DataSource;
            string server = Path.Combine(RepoRoot, "stubs", "SqlServerStandIn", "bin", Metadata("Configuration"), "net10.0", "SqlServerStandIn.dll");
            string db = Path.Combine(Path.GetTempPath(), "ExtendLibManage.Tests.db");
            ProcessStartInfo start = new ProcessStartInfo("dotnet", string.Join(" ", new[] {
                "\"" + server + "\"", "--port", dataSource.Split(',')[1], "--db", "\"" + db + "\"",
                "\"" + Path.Combine(RepoRoot, "sql", "MSRPExtendLib.sql") + "\"", "\"" + Path.Combine(RepoRoot, "examples", "SampleData.sql") + "\"" }));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            m_Server = Process.Start(start);
            string line = m_Server.StandardOutput.ReadLine();
            if (line == null || !line.StartsWith("listening")) throw new InvalidOperationException("the SQL Server stand-in did not start");
        }

        public void Dispose()
        {
            m_Server.Kill();
            m_Server.WaitForExit();
        }

        private static string Metadata(string key)
        {
            return typeof(StandInFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == key).Value;
        }

        public static string PluginPath(bool secondBuild)
        {
            return Path.Combine(RepoRoot, "examples", secondBuild ? "SamplePluginV2" : "SamplePlugin", "bin", Metadata("Configuration"), "net48", "SamplePlugin.dll");
        }

        /// <summary>Runs SQL against the stand-in, as a DBA would, and gives the rows.</summary>
        public static DataTable Query(string sql, params object[] values)
        {
            DataTable table = new DataTable();
            using (SqlDataAdapter da = new SqlDataAdapter(sql, MSRPBaseConfig.Instance.MSRPSdeDBConnString))
            {
                for (int i = 0; i < values.Length; i++) da.SelectCommand.Parameters.AddWithValue("@p" + i, values[i]);
                da.Fill(table);
            }
            return table;
        }

        /// <summary>Empties the tables the jobs write, and logs in as the sample user.</summary>
        public static void Reset()
        {
            Query("DELETE FROM ExtendToolsInfo; DELETE FROM ExtendToolBarInfo; DELETE FROM ExtendToolsUpdateLog; DELETE FROM UserGroupPower");
            AppInit.m_LoginID = "1001";
        }

        /// <summary>
        /// Runs a call that opens a modal window and returns when it closes: a timer on this thread
        /// hands the window to inspect, then closes it. Gives the number of windows closed.
        /// </summary>
        public static int CloseModal(Action call, Action<Form> inspect = null)
        {
            int closed = 0;
            using (Timer timer = new Timer())
            {
                timer.Interval = 300;
                timer.Tick += (sender, e) =>
                {
                    Form form = Form.ActiveForm ?? Application.OpenForms.Cast<Form>().LastOrDefault();
                    if (form == null) return;
                    if (inspect != null) inspect(form);
                    closed++;
                    form.Close();
                };
                timer.Start();
                call();
            }
            return closed;
        }
    }

    [CollectionDefinition("StandIn")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
