/*
 * Holds shared settings for the extend-library management code and starts the ArcObjects license.
 * The static constructor reads the SDE connection string from MSRPBaseConfig and resolves the full
 * name of each table through ZipClassName.GetLayerFullName. It then loads the subsystem list. It
 * runs once, before any static member is first used, so reading any field triggers these lookups.
 * InitializeArcObjects is separate and must be called before ArcObjects work.
 */
namespace IXVOTEC.MSRP.MSRPExtendLibManage
{
    using IXVOTEC.MSRP.SystemConfig;
    using IXVOTEC.MSRP.ZipName;
    using ESRI.ArcGIS.esriSystem;
    using System.Collections;

    internal class AppInit
    {
        /// <summary>
        /// Set on the first InitializeArcObjects call, before any license check, and shared by
        /// later calls.
        /// </summary>
        private static IAoInitialize m_AoInit;
        public static string m_LoginID;
        public static string m_strExtendLibInfoTable;
        public static string m_strExtendLibToolBarInfoTable;
        public static string m_strExtendLibUpdateLogTable;
        public static string m_strSQLConnInfo;
        public static string m_strUserGroupInfoTable;
        public static string m_strUserGroupPower;
        public static string m_strUserInfoTable;
        public static string m_SubSystemInfo;
        /// <summary>
        /// Starts as an empty list; the static constructor replaces it with the result of
        /// SubSystemInfo.GetAllSubSystemInfo.
        /// </summary>
        public static ArrayList m_SubSystemInfoCol = new ArrayList(0);

        /// <summary>
        /// Tries the Engine, ArcInfo, ArcView and ArcEditor products in that order and stops at the
        /// first one reported available. It returns false when none is available or a call throws.
        /// </summary>
        public static bool InitializeArcObjects()
        {
            // Once m_AoInit is assigned, later calls return true without checking licenses again,
            // even if the first attempt returned false.
            if (m_AoInit == null)
            {
                try
                {
                    m_AoInit = new AoInitializeClass();
                    if (m_AoInit.IsProductCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeEngine) == esriLicenseStatus.esriLicenseAvailable)
                    {
                        m_AoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeEngine);
                        return true;
                    }
                    if (m_AoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcInfo) == esriLicenseStatus.esriLicenseAvailable)
                    {
                        m_AoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcInfo);
                        return true;
                    }
                    if (m_AoInit.IsProductCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcView) == esriLicenseStatus.esriLicenseAvailable)
                    {
                        m_AoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcView);
                        return true;
                    }
                    if (m_AoInit.IsProductCodeAvailable(esriLicenseProductCode.esriLicenseProductCodeArcEditor) != esriLicenseStatus.esriLicenseAvailable)
                    {
                        return false;
                    }
                    m_AoInit.Initialize(esriLicenseProductCode.esriLicenseProductCodeArcEditor);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// If any lookup here throws, the runtime raises TypeInitializationException on every later
        /// use of AppInit.
        /// </summary>
        static AppInit()
        {
            m_strSQLConnInfo = MSRPBaseConfig.Instance.MSRPSdeDBConnString;
            m_strExtendLibInfoTable = ZipClassName.GetLayerFullName(EnumLayerName.EXTENDLIBINFO);
            m_strExtendLibToolBarInfoTable = ZipClassName.GetLayerFullName(EnumLayerName.EXTENDLIBTOOLBARINFO);
            m_strExtendLibUpdateLogTable = ZipClassName.GetLayerFullName(EnumLayerName.EXTENDLIBUPDATELOG);
            m_strUserGroupPower = ZipClassName.GetLayerFullName(EnumLayerName.USERGROUPPOWER);
            m_strUserInfoTable = ZipClassName.GetLayerFullName(EnumLayerName.USERINFO);
            m_strUserGroupInfoTable = ZipClassName.GetLayerFullName(EnumLayerName.USERGROUPINFO);
            m_SubSystemInfo = ZipClassName.GetLayerFullName(EnumLayerName.SUBSYSTEMINFO);
            m_SubSystemInfoCol = SubSystemInfo.GetAllSubSystemInfo();
        }
    }
}
