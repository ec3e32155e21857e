/*
 * Tests the management dialog, the table-name configuration and the subsystem lookups against the
 * sample data. The dialog test drives the modal form through StandInFixture.CloseModal, which
 * inspects the form's controls by name and then closes it. The configuring constructor changes the
 * tables used by later static SubSystemInfo calls, so that test restores the defaults afterwards.
 */
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace IXVOTEC.MSRP.MSRPExtendLibManage.Tests
{
    [Collection("StandIn")]
    public class ExtendLibManageTests
    {
        public ExtendLibManageTests()
        {
            StandInFixture.Reset();
        }

        [Fact]
        public void DialogListsSubsystemsAndStoredLibraries()
        {
            Assert.True(new ExtendLibInfo(StandInFixture.PluginPath(false), 1).UpdateLibInfoToDB());
            string[] subsystems = null, libraries = null;
            int commands = 0;
            bool shown = false;

            // The timer's callback selects the first library, which fills lvTools with that
            // library's commands before the form is closed.
            StandInFixture.CloseModal(() => shown = new ExtendLibManage().DoExtendLibManage("1001"), form =>
            {
                subsystems = ((ComboBox)form.Controls.Find("cboSubSystem", true)[0]).Items.Cast<string>().ToArray();
                ListBox list = (ListBox)form.Controls.Find("lstExtendLib", true)[0];
                libraries = list.Items.Cast<object>().Select(list.GetItemText).ToArray();
                list.SelectedIndex = 0;
                commands = ((ListView)form.Controls.Find("lvTools", true)[0]).Items.Count;
            });

            Assert.True(shown);
            Assert.Equal(new[] { "主系统", "查询子系统" }, subsystems);
            Assert.Equal(new[] { "示例工具条" }, libraries);
            Assert.Equal(3, commands);
        }

        [Fact]
        public void ExplicitTablesAreUsedByLaterCalls()
        {
            StandInFixture.Query("CREATE TABLE SubSystemInfoB (SubSystemID smallint, SubSystemName varchar(50), SubSystemCaption nvarchar(50)); INSERT INTO SubSystemInfoB VALUES (7, 'B', N'备用系统')");
            try
            {
                // Passing table names redirects the static SubSystemInfo lookups that follow to
                // SubSystemInfoB.
                new ExtendLibManage(AppInit.m_strSQLConnInfo, "UserInfo", "UserGroupInfo", "UserGroupPower", "ExtendToolsInfo", "ExtendToolBarInfo", "ExtendToolsUpdateLog", "UserGroupInfo", "SubSystemInfoB");
                Assert.Equal(7, SubSystemInfo.GetSubSystemIDByCaption("备用系统"));
                // "主系统" exists only in the default table, so here the lookup gives -1.
                Assert.Equal(-1, SubSystemInfo.GetSubSystemIDByCaption("主系统"));
            }
            finally
            {
                // The parameterless constructor restores the default tables, so later tests do not
                // read SubSystemInfoB. The table is then dropped.
                new ExtendLibManage();
                StandInFixture.Query("DROP TABLE SubSystemInfoB");
            }
        }

        [Fact]
        public void SubsystemsAndTheirIdsByCaption()
        {
            SubSystemInfo[] all = SubSystemInfo.GetAllSubSystemInfo().Cast<SubSystemInfo>().ToArray();
            // The sample data holds subsystems 1 and 2, in that order.
            Assert.Equal(new short[] { 1, 2 }, all.Select(s => s.GetSubSystemID));
            Assert.Equal(new[] { "MSRPMain", "MSRPQuery" }, all.Select(s => s.GetSubSystemName));
            Assert.Equal(2, SubSystemInfo.GetSubSystemIDByCaption("查询子系统"));
            // An unknown caption gives -1 rather than throwing.
            Assert.Equal(-1, SubSystemInfo.GetSubSystemIDByCaption("无此系统"));
        }

        [Fact]
        public void ArcGisLicenceIsRefused()
        {
            // In this test environment, initialisation is expected to report failure.
            Assert.False(AppInit.InitializeArcObjects());
        }
    }
}
