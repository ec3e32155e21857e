using System;
using System.IO;
using System.Xml;

namespace IXVOTEC.MSRP.SystemConfig
{
    /// <summary>
    /// 系统基础配置,从组件目录下的配置文件MSRPBaseConfig.xml中读取
    /// </summary>
    public class MSRPBaseConfig
    {
        private static readonly MSRPBaseConfig m_Instance = new MSRPBaseConfig();
        private string m_MSRPSdeDBConnString;          //数据库连接串

        private MSRPBaseConfig()
        {
            // The settings file is copied beside this DLL; CodeBase still names that folder when
            // the DLL itself runs from a shadow copy.
            string strConfigFile = Path.Combine(Path.GetDirectoryName(new Uri(typeof(MSRPBaseConfig).Assembly.CodeBase).LocalPath), "MSRPBaseConfig.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(strConfigFile);
            m_MSRPSdeDBConnString = doc.DocumentElement["MSRPSdeDBConnString"].InnerText.Trim();
        }

        /// <summary>
        /// 唯一实例
        /// </summary>
        public static MSRPBaseConfig Instance
        {
            get { return m_Instance; }
        }

        /// <summary>
        /// 数据库连接串
        /// </summary>
        public string MSRPSdeDBConnString
        {
            get { return m_MSRPSdeDBConnString; }
        }
    }
}
