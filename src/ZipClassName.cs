/*
 * Maps each system table, named by either of two enum aliases, to its database table name by using
 * the enum value as an index into a fixed array.
 */
namespace IXVOTEC.MSRP.ZipName
{
    /// <summary>
    /// 系统数据表,每个表有两个名称(大写名与类名)
    /// </summary>
    public enum EnumLayerName
    {
        EXTENDLIBINFO,
        EXTENDLIBTOOLBARINFO,
        EXTENDLIBUPDATELOG,
        USERGROUPPOWER,
        USERINFO,
        USERGROUPINFO,
        SUBSYSTEMINFO,
        ExtendToolsInfo = EXTENDLIBINFO,
        ExtendToolBarInfo = EXTENDLIBTOOLBARINFO,
        ExtendToolsUpdateLog = EXTENDLIBUPDATELOG,
        UserGroupPower = USERGROUPPOWER,
        UserInfo = USERINFO,
        UserGroupInfo = USERGROUPINFO,
        SubSystemInfo = SUBSYSTEMINFO
    }

    public class ZipClassName
    {
        // Table names in the database, in the order of EnumLayerName (sql/MSRPExtendLib.sql).
        private static readonly string[] m_TableNames = { "ExtendToolsInfo", "ExtendToolBarInfo", "ExtendToolsUpdateLog", "UserGroupPower", "UserInfo", "UserGroupInfo", "SubSystemInfo" };

        /// <summary>
        /// 获取数据表在数据库中的名称
        /// </summary>
        public static string GetLayerFullName(EnumLayerName LayerName)
        {
            // Both names of a table share one value, so USERINFO and UserInfo both give index 4
            // and return "UserInfo"; a value outside 0 to 6 throws IndexOutOfRangeException.
            return m_TableNames[(int)LayerName];
        }
    }
}
