/*
 * Reads the first sample build from disk, without touching the database tables. The test checks
 * library-level metadata, then the attributes of individual commands picked out by class name.
 * Reset still runs first, so LibIsDBExists reports false.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace IXVOTEC.MSRP.MSRPExtendLibManage.Tests
{
    [Collection("StandIn")]
    public class ExtendLibInfoTests
    {
        public ExtendLibInfoTests()
        {
            StandInFixture.Reset();
        }

        private static ExtendToolInfo Tool(ExtendLibInfo lib, string className)
        {
            return lib.ClassInfos.Cast<ExtendToolInfo>().Single(t => t.ClassName == className);
        }

        [Fact]
        public void ReadsPluginAndCommandsFromItsFile()
        {
            string path = StandInFixture.PluginPath(false);
            ExtendLibInfo lib = new ExtendLibInfo(path, 1);

            Assert.Equal("SamplePlugin", lib.LibName);
            Assert.Equal("示例工具条", lib.LibCaption);
            Assert.Equal("SamplePlugin.dll", lib.FileName);
            Assert.Equal(new short[] { 1, 2 }, new[] { lib.MajorVer, lib.MinorVer });
            Assert.Equal(3, lib.BuildNumber);
            Assert.Equal(127, lib.LibCID);
            Assert.Equal(File.GetLastWriteTime(path), lib.ModifyTime);
            // The toolbar flag is read through reflection from the private field.
            Assert.True((bool)typeof(ExtendLibInfo).GetField("m_IsToolBar", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lib));
            Assert.False(lib.LibIsDBExists);
            Assert.Equal(3, lib.ClassInfos.Count);

            ExtendToolInfo zoomIn = Tool(lib, "ZoomIn");
            Assert.Equal("放大", zoomIn.CmdCaption);
            Assert.Equal("SamplePlugin.ZoomInCommand", zoomIn.ClassFullName);
            Assert.Equal(2, zoomIn.ToolPos);
            Assert.True(zoomIn.ShowToolBar && zoomIn.CmdToolMutex && zoomIn.IsFlowSeparator);
            // "BM" is the bitmap file signature, which shows the stored bytes are the image file
            // itself.
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(zoomIn.GetPicByte, 0, 2));

            ExtendToolInfo refresh = Tool(lib, "Refresh");
            Assert.Equal("刷新", refresh.CmdCaption);
            Assert.False(refresh.ShowToolBar || refresh.CmdToolMutex || refresh.IsFlowSeparator);
            Assert.Equal(0, refresh.ToolPos);
            // A command with no picture keeps null rather than an empty array.
            Assert.Null(refresh.GetPicByte);

            // A command without a caption uses its class name as its caption.
            Assert.Equal("UnnamedCommand", Tool(lib, "UnnamedCommand").CmdCaption);
        }
    }
}
