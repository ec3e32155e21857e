using System;
using System.Windows.Forms;
using IXVOTEC.MSRP.MSRPExtendLibManage;

namespace ExtendLibManageExample
{
    internal static class Program
    {
        /// <summary>
        /// 进入扩展工具库维护界面; the login ID comes from the command line (the sample user 1001 by default).
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            new ExtendLibManage().DoExtendLibManage(args.Length > 0 ? args[0] : "1001");
        }
    }
}
