namespace IXVOTEC.MSRP.BaseCommandAndTool
{
    /// <summary>
    /// 扩展组件命令的管理信息,由插件中的命令类实现
    /// </summary>
    public interface ILibManager
    {
        /// <summary>
        /// 命令在工具条上的位置序号
        /// </summary>
        int CmdIndex { get; }

        /// <summary>
        /// 是否加载到工具条
        /// </summary>
        bool IsAddToToolBar { get; }

        /// <summary>
        /// 是否与其他工具互斥
        /// </summary>
        bool IsMutexWithOther { get; }

        /// <summary>
        /// 是否浮动到一行
        /// </summary>
        bool IsFlowSeparator { get; }

        /// <summary>
        /// 命令图标
        /// </summary>
        System.Drawing.Image GetBitmap { get; }
    }
}
