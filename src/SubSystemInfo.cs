/*
 * Loads subsystem records (ID, name, caption) from the subsystem table named in AppInit and looks
 * up IDs by caption. GetAllSubSystemInfo reads every ID and builds one SubSystemInfo per ID, each
 * running its own query. The ExtendLibManage constructors store that list in
 * AppInit.m_SubSystemInfoCol, which GetSubSystemIDByCaption searches.
 */
using System.Data.SqlClient;

namespace IXVOTEC.MSRP.MSRPExtendLibManage
{
	/// <summary>
	/// 子系统信息类
	/// </summary>
	internal class SubSystemInfo
	{
		short m_SubSystemID;
		string m_SubSystemName;
		string m_SubSystemCaption;
		public short GetSubSystemID
		{
			get{return m_SubSystemID;}
		}
		public string GetSubSystemName
		{
			get{return m_SubSystemName;}
		}
		public string GetSubSystemCaption
		{
			get{return m_SubSystemCaption;}
		}
		public SubSystemInfo(short SystemID)
		{
			SqlConnection conn=new SqlConnection(AppInit.m_strSQLConnInfo);
			SqlCommand cmd=conn.CreateCommand();
			m_SubSystemID=SystemID;
			SqlDataReader rd;
			string SqlStr="SELECT * FROM "+AppInit.m_SubSystemInfo+" WHERE SubSystemID='"+SystemID+"'";
			using(conn)
			{
				cmd.CommandText=SqlStr;
				conn.Open();
				rd=cmd.ExecuteReader();
				// If several rows share the ID, the loop keeps the last one; if none match, name
				// and caption stay null.
				while(rd.Read())
				{
					m_SubSystemCaption=rd["SubSystemCaption"].ToString();
					m_SubSystemName=rd["SubSystemName"].ToString();
				}
				conn.Close();
			}//end using
		}//end SubSystemInfo
		static public System.Collections.ArrayList GetAllSubSystemInfo()
		{
			SqlConnection conn=new SqlConnection(AppInit.m_strSQLConnInfo);
			SqlCommand cmd=conn.CreateCommand();
			SqlDataReader rd;
			string SqlStr="SELECT SubSystemID FROM "+AppInit.m_SubSystemInfo;
			System.Collections.ArrayList SubSystemInfoCol=new System.Collections.ArrayList();
			SubSystemInfo pSubInfo;
			short SubSystemID;
			using(conn)
			{
				cmd.CommandText=SqlStr;
				conn.Open();
				rd=cmd.ExecuteReader();
				while(rd.Read())
				{
					// The cast requires SubSystemID to be a SQL smallint. Each ID opens a new
					// connection while this reader is still open.
					SubSystemID=(short)rd["SubSystemID"];
					pSubInfo=new SubSystemInfo(SubSystemID);
					SubSystemInfoCol.Add(pSubInfo);
				}//end while
				conn.Close();
			}//end using
			return SubSystemInfoCol;
		}//end GetAllSubSystemInfo
		static public short GetSubSystemIDByCaption(string SystemCaption)
		{
			// A linear search that returns the first caption match, with -1 meaning no subsystem
			// has that caption. The list must first be loaded by an ExtendLibManage constructor.
			for(int i=0;i<AppInit.m_SubSystemInfoCol.Count;i++)
			{
				SubSystemInfo pSubInfo=(SubSystemInfo)AppInit.m_SubSystemInfoCol[i];
				if(pSubInfo.GetSubSystemCaption==SystemCaption)
				{
					return pSubInfo.GetSubSystemID;
				}//end if
			}
			return -1;
		}//end GetSubSystemIDByCaption
	}
}
