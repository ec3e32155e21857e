using System.Drawing;
using ESRI.ArcGIS.SystemUI;
using IXVOTEC.MSRP.BaseCommandAndTool;

namespace SamplePlugin
{
    /// <summary>
    /// 示例工具条
    /// </summary>
    public class SampleToolBar : IToolBarDef
    {
        public string Name { get { return "SampleToolBar"; } }
        public string Caption { get { return "示例工具条"; } }
    }

    /// <summary>
    /// 放大: a command with its toolbar settings and an icon drawn in code
    /// </summary>
    public class ZoomInCommand : ICommand, ILibManager
    {
        public string Name { get { return "ZoomIn"; } }
        public string Caption { get { return "放大"; } }
        public int CmdIndex { get { return 2; } }
        public bool IsAddToToolBar { get { return true; } }
        public bool IsMutexWithOther { get { return true; } }
        public bool IsFlowSeparator { get { return true; } }
        public Image GetBitmap
        {
            get
            {
                Bitmap bmp = new Bitmap(16, 16);
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    g.Clear(Color.White);
                    g.DrawEllipse(Pens.Blue, 2, 2, 9, 9);
                    g.DrawLine(Pens.Blue, 10, 10, 14, 14);
                }
                return bmp;
            }
        }
    }

    /// <summary>
    /// 刷新: a plain command
    /// </summary>
    public class RefreshCommand : ICommand
    {
        public string Name { get { return "Refresh"; } }
        public string Caption { get { return "刷新"; } }
    }

#if V2
    /// <summary>
    /// 测量: added in the second build
    /// </summary>
    public class MeasureCommand : ICommand
    {
        public string Name { get { return "Measure"; } }
        public string Caption { get { return "测量"; } }
    }
#else
    /// <summary>
    /// A command with an empty name and caption: the library falls back to the class name
    /// </summary>
    public class UnnamedCommand : ICommand
    {
        public string Name { get { return ""; } }
        public string Caption { get { return ""; } }
    }
#endif
}
