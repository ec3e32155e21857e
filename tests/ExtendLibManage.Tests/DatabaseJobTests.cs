/*
 * Tests how ExtendLibInfo uploads, replaces, loads and deletes a plugin library against the
 * database that the StandIn collection fixture runs. The constructor calls Reset before each test,
 * so every test starts with empty library, command, log and permission tables and is logged in as
 * user 1001. Each test acts only through ExtendLibInfo and then reads the rows back with
 * StandInFixture.Query. The first sample build's bytes are read once and compared with the stored
 * Content and FileContent blobs. Sharing the "StandIn" collection keeps these tests from running
 * in parallel with the other classes on the same database.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Xunit;

namespace IXVOTEC.MSRP.MSRPExtendLibManage.Tests
{
    [Collection("StandIn")]
    public class DatabaseJobTests
    {
        /// <summary>
        /// Read once when the type initialises, so the first build must exist on disk or every test
        /// in this class fails with a type initialisation error.
        /// </summary>
        private static readonly byte[] m_FirstBuild = File.ReadAllBytes(StandInFixture.PluginPath(false));

        public DatabaseJobTests()
        {
            // xUnit makes a new instance for each test, so this clears the state left by the
            // previous test.
            StandInFixture.Reset();
        }

        /// <summary>
        /// The second constructor argument, 1, is the subsystem ID, which the first test finds
        /// stored in SubSystemID. Asserting success here stops a test from going on to check rows
        /// that were never written.
        /// </summary>
        private static ExtendLibInfo Upload(bool secondBuild)
        {
            ExtendLibInfo lib = new ExtendLibInfo(StandInFixture.PluginPath(secondBuild), 1);
            Assert.True(lib.UpdateLibInfoToDB());
            return lib;
        }

        private static string[] Column(DataTable table, string column)
        {
            // Each value is turned into text, so IDs compare the same way whatever the column type
            // is.
            return table.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();
        }

        [Fact]
        public void UploadStoresLibraryCommandsAndLog()
        {
            ExtendLibInfo lib = Upload(false);

            // On empty tables the first library gets LibID 50, and its commands become 5001, 5002
            // and 5003, which is the library ID followed by a two-digit suffix.
            Assert.Equal("50", lib.LibID);
            DataRow row = StandInFixture.Query("SELECT * FROM ExtendToolsInfo").Rows.Cast<DataRow>().Single();
            Assert.Equal("示例工具条", row["LibCaption"]);
            Assert.Equal("1001", row["Uploader"]);
            // Assert.Equal on boxed values needs a boxed short to match, so this also checks that
            // the column comes back as a 16-bit value.
            Assert.Equal((short)1, row["SubSystemID"]);
            Assert.Equal(m_FirstBuild, (byte[])row["Content"]);
            Assert.Equal(new[] { "5001", "5002", "5003" }, Column(StandInFixture.Query("SELECT ClassID FROM ExtendToolBarInfo ORDER BY ClassID"), "ClassID"));
            DataRow log = StandInFixture.Query("SELECT * FROM ExtendToolsUpdateLog").Rows.Cast<DataRow>().Single();
            // Reason 0 marks an upload. The replace test looks for reason 2 and the delete test
            // looks for reason 1.
            Assert.Equal(0, log["UpdateReason"]);
            Assert.Equal(m_FirstBuild, (byte[])log["FileContent"]);
        }

        [Fact]
        public void ReplaceKeepsCommandIdsAndDropsRemovedOnes()
        {
            Upload(false);
            // Granting two commands lets the replace show that the grant for a kept command
            // survives and the grant for a dropped one is removed.
            StandInFixture.Query("INSERT INTO UserGroupPower (GroupID, CmdID) VALUES (1, '5001'); INSERT INTO UserGroupPower (GroupID, CmdID) VALUES (1, '5003')");

            ExtendLibInfo lib = new ExtendLibInfo(StandInFixture.PluginPath(true), 1);
            // The second build is recognised as the stored library, so the upload below replaces
            // it instead of adding a new one.
            Assert.True(lib.LibIsDBExists);
            Assert.True(lib.UpdateLibInfoToDB());

            DataTable tools = StandInFixture.Query("SELECT ClassID, ClassName FROM ExtendToolBarInfo ORDER BY ClassID");
            // The dropped command's row goes first, so the new one takes the next free suffix.
            Assert.Equal(new[] { "5001", "5002", "5003" }, Column(tools, "ClassID"));
            Assert.Equal(new[] { "ZoomIn", "Refresh", "Measure" }, Column(tools, "ClassName"));
            // Only the 5001 grant is left. The 5003 grant went with the dropped command, even
            // though 5003 is now reused by the new command.
            Assert.Equal(new[] { "5001" }, Column(StandInFixture.Query("SELECT CmdID FROM UserGroupPower"), "CmdID"));
            DataRow row = StandInFixture.Query("SELECT * FROM ExtendToolsInfo").Rows.Cast<DataRow>().Single();
            Assert.Equal((short)2, row["MajorVer"]);
            // A reload by ID must show the original creation time. Comparing the ToString text
            // checks only to the second.
            Assert.Equal(lib.CreateTime.ToString(), new ExtendLibInfo("50", true, 1).CreateTime.ToString());
            Assert.Equal(File.ReadAllBytes(StandInFixture.PluginPath(true)), (byte[])row["Content"]);
            // The replace logs the bytes of the build that it overwrote, not the new build.
            DataRow log = StandInFixture.Query("SELECT * FROM ExtendToolsUpdateLog WHERE UpdateReason=2").Rows.Cast<DataRow>().Single();
            Assert.Equal(m_FirstBuild, (byte[])log["FileContent"]);
        }

        [Fact]
        public void NewCommandsOfAThreeDigitLibraryIdTakeThatId()
        {
            // With LibID 99 already taken, the upload gets 100. The replacement then numbers its
            // commands 10001 to 10003, with the suffix appended to all three digits.
            StandInFixture.Query("INSERT INTO ExtendToolsInfo (LibID, LibName, SubSystemID) VALUES ('99', 'OtherLib', 1)");
            Assert.Equal("100", Upload(false).LibID);
            Assert.True(new ExtendLibInfo(StandInFixture.PluginPath(true), 1).UpdateLibInfoToDB());

            Assert.Equal(new[] { "10001", "10002", "10003" }, Column(StandInFixture.Query("SELECT ClassID FROM ExtendToolBarInfo ORDER BY ClassID"), "ClassID"));
        }

        [Fact]
        public void LoadsStoredLibraryAndSavesItsFile()
        {
            Upload(false);

            // With false, the first argument is looked up as a library name. With true, as on the
            // next line, it is taken as a LibID.
            ExtendLibInfo byName = new ExtendLibInfo("SamplePlugin", false, 1);
            ExtendLibInfo lib = new ExtendLibInfo("50", true, 1);
            Assert.Equal("50", byName.LibID);
            Assert.Equal("示例工具条", lib.LibCaption);
            Assert.Equal("SamplePlugin.dll", lib.FileName);
            Assert.Equal(new short[] { 1, 2 }, new[] { lib.MajorVer, lib.MinorVer });
            // The uploader's name is resolved from user 1001's row in the sample data.
            Assert.Equal("管理员", lib.UpLoaderName);
            Assert.True(lib.IsLoadToolbar && lib.IsDefaultVisible && !lib.IsLoadMenuStrip);
            ExtendToolInfo[] tools = lib.ClassInfos.Cast<ExtendToolInfo>().ToArray();
            Assert.Equal(3, tools.Length);
            Assert.Equal("ZoomIn", tools[2].ClassName);
            Assert.Equal("5001", tools[2].ClassID);
            Assert.True(tools[2].CmdToolMutex && tools[2].IsFlowSeparator);
            Assert.NotNull(tools[2].CmdPicture);
            // Both accessors give back the stored blob unchanged.
            Assert.Equal(m_FirstBuild, lib.GetLibByte);
            Assert.Equal(m_FirstBuild, lib.GetExtendLibFileBlod());

            string saved = Path.GetTempFileName();
            Assert.True(CommonFunUtil.BlodToFile(lib.GetLibByte, saved));
            Assert.Equal(m_FirstBuild, File.ReadAllBytes(saved));
            File.Delete(saved);
        }

        [Fact]
        public void DeleteRemovesRowsAndLogsTheBytes()
        {
            Upload(false);
            StandInFixture.Query("INSERT INTO UserGroupPower (GroupID, CmdID) VALUES (1, '5002')");

            // The delete is done by ID. It must also remove the 5002 grant and log the deleted
            // bytes with reason 1.
            Assert.True(new ExtendLibInfo("50", true, 1).UnloadMeFromDB());

            Assert.Empty(StandInFixture.Query("SELECT LibID FROM ExtendToolsInfo").Rows);
            Assert.Empty(StandInFixture.Query("SELECT ClassID FROM ExtendToolBarInfo").Rows);
            Assert.Empty(StandInFixture.Query("SELECT CmdID FROM UserGroupPower").Rows);
            DataRow log = StandInFixture.Query("SELECT * FROM ExtendToolsUpdateLog WHERE UpdateReason=1").Rows.Cast<DataRow>().Single();
            Assert.Equal(m_FirstBuild, (byte[])log["FileContent"]);
        }

        [Fact]
        public void UploadByLoginWithoutUserRowStoresNothing()
        {
            // A login with no user row makes the upload return false. If the assert fails, the
            // next test's Reset restores 1001.
            AppInit.m_LoginID = "9999";
            Assert.False(new ExtendLibInfo(StandInFixture.PluginPath(false), 1).UpdateLibInfoToDB());
            AppInit.m_LoginID = "1001";

            Assert.Empty(StandInFixture.Query("SELECT LibID FROM ExtendToolsInfo").Rows);
            Assert.Empty(StandInFixture.Query("SELECT LibName FROM ExtendToolsUpdateLog").Rows);
            // Getting LibID 50 again shows that the failed upload consumed no ID.
            Assert.Equal("50", Upload(false).LibID);
        }

        [Fact]
        public void LoadingAnEmptyOrUnknownLibraryShowsAMessage()
        {
            ExtendLibInfo empty = null, unknown = null;
            // CloseModal returns how many windows it closed, so 1 means each call showed exactly
            // one modal message.
            Assert.Equal(1, StandInFixture.CloseModal(() => empty = new ExtendLibInfo("", true, 1)));
            Assert.Equal(1, StandInFixture.CloseModal(() => unknown = new ExtendLibInfo("NoSuchLib", false, 1)));
            Assert.Null(empty.FileName);
            Assert.True(string.IsNullOrEmpty(unknown.FileName));
        }

        [Fact]
        public void ReadingAFileThatIsNoAssemblyShowsAMessage()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "no assembly");
            ExtendLibInfo lib = null;
            // A file that cannot be loaded as an assembly shows one message and leaves LibName
            // unset.
            Assert.Equal(1, StandInFixture.CloseModal(() => lib = new ExtendLibInfo(path, 1)));
            Assert.Null(lib.LibName);
            File.Delete(path);
        }
    }
}
