/*
 * Panel positions for a tool strip, and a two-value mutex setting for extend tools.
 */
namespace IXVOTEC.MSRP.MSRPExtendLibManage
{
    public enum EnumToolStripLocation
    {
        TopPanel,
        LeftPanel,
        RightPanel,
        BottomPanel
    }

    public enum ExtendToolMutex
    {
        MutexWithOtherCmd,
        NotMutexWithOtherCmd
    }
}
