/*
 * Describes the toolbar commands of an extension tool library and sets up the shared settings used
 * to manage them. ExtendToolInfo is filled in one of two ways: by creating a command type through
 * reflection and reading its ArcGIS ICommand and ILibManager members, or by reading one row of the
 * toolbar table. In both cases the bitmap is carried as BMP bytes. The ExtendLibManage
 * constructors write the connection string and table names into static AppInit fields and then
 * load every subsystem, so one of them must run before any query here or in SubSystemInfo.
 * CheckIsLegalUser admits only members of the two administrator groups, and DoExtendLibManage
 * opens the maintenance form for a login.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace IXVOTEC.MSRP.MSRPExtendLibManage
{
	/// <summary>
	/// 工具条对象信息
	/// </summary>
	public class ExtendToolInfo
	{
		//命令类名称
		private string m_strClassName;
		//命令类全称（带命名空间）
		private string m_strClassFullName;
		//命令类图片（Byte格式）
		private byte[] m_ImageByte;
		//类ID
		private string m_strClassID;
		//类GUID
		private string m_strClassGuid;
		//是否与其他工具互斥
		private bool m_IsMutexWithOther;
		//工具显示名称
		private string m_strCmdCaption;
		//工具图片
		private System.Drawing.Image m_CmdImage;
		//工具在工具条上的位置序号
		private int m_lngToolPos;
		//是否加载到工具条
		private bool m_IsShowToolbar;
		//是否浮动到一行
		private bool m_IsFlowSeparator;

		/// <summary>
		/// 类名称
		/// </summary>
		public string ClassName
		{
			get{return m_strClassName;}
		}

		/// <summary>
		/// 命令类全称（带命名空间）
		/// </summary>
		public string ClassFullName
		{
			get{return m_strClassFullName;}
		}

		/// <summary>
		/// 命令的唯一标示
		/// </summary>
		public string ClassID
		{
			get{return m_strClassID;}
			set{m_strClassID=value;}
		}

		/// <summary>
		/// 类的GUID
		/// </summary>
		public string ClassGuid
		{
			get{return m_strClassGuid;}
		}

		/// <summary>
		/// 工具名称
		/// </summary>
		public string CmdCaption
		{
			get{return m_strCmdCaption;}
		}

		/// <summary>
		/// 工具位图
		/// </summary>
		public System.Drawing.Image CmdPicture
		{
			get{return m_CmdImage;}
		}

		/// <summary>
		/// 工具位图的字节流
		/// </summary>
		public byte[] GetPicByte
		{
			get{return m_ImageByte;}
		}

		/// <summary>
		/// 工具互斥标志
		/// </summary>
		public bool CmdToolMutex
		{
			get{return m_IsMutexWithOther;}
		}

		/// <summary>
		/// 工具在工具条上的位置序号
		/// </summary>
		public int ToolPos
		{
			get{ return m_lngToolPos;}
			set{ m_lngToolPos=value;}
		}

		/// <summary>
		/// 工具是否加载到工具条
		/// </summary>
		public bool ShowToolBar
		{
			get{return m_IsShowToolbar;}
		}

		/// <summary>
		/// 工具是否浮动到一行
		/// </summary>
		public bool IsFlowSeparator
		{
			get{return m_IsFlowSeparator;}
		}

		/// <summary>
		/// 从命令类创建
		/// </summary>
		/// <param name="pType"></param>
		/// <returns></returns>
		public bool CreateByCoClass(System.Type pType)
		{
			try
			{
				// The full name is stored before anything that can throw, so it stays set even
				// when the method later returns false.
				m_strClassFullName=pType.FullName;
				// The type needs a public parameterless constructor; any exception from creating
				// it, including from the type's own constructor, is caught below and becomes
				// false.
				object obj=System.Activator.CreateInstance(pType);
				if( obj is ESRI.ArcGIS.SystemUI.ICommand)
				{
					ESRI.ArcGIS.SystemUI.ICommand pCmd=obj as ESRI.ArcGIS.SystemUI.ICommand;

					// Name and caption fall back in a chain: an empty Name uses the type name, and
					// an empty Caption uses whichever name was chosen. For example, Name "" on a
					// type ZoomTool gives both name and caption ZoomTool.
					if(pCmd.Name!="")
						m_strClassName=pCmd.Name;
					else
						m_strClassName=pType.Name;

					if(pCmd.Caption!="")
						m_strCmdCaption=pCmd.Caption;
					else
						m_strCmdCaption=m_strClassName;

					m_strClassGuid=pType.GUID.ToString();
					// Only commands that also implement ILibManager supply position, toolbar flags
					// and bitmap; other commands leave those fields unchanged.
					if(obj is IXVOTEC.MSRP.BaseCommandAndTool.ILibManager)
					{
						IXVOTEC.MSRP.BaseCommandAndTool.ILibManager pLibManager=obj as IXVOTEC.MSRP.BaseCommandAndTool.ILibManager;
                        m_lngToolPos = pLibManager.CmdIndex;
                        m_IsShowToolbar = pLibManager.IsAddToToolBar;
                        m_IsMutexWithOther = pLibManager.IsMutexWithOther;
                        m_IsFlowSeparator = pLibManager.IsFlowSeparator;
                        m_CmdImage = pLibManager.GetBitmap;
                        // The bitmap is kept both as an Image and as BMP bytes, the byte form
                        // being what CreateByDB reads back from the CmdPicture column.
                        m_ImageByte = SaveImageToByte(m_CmdImage);
					}//end if
				}
				else
				{
					// Types that are not ICommand still get a name, GUID and caption, all taken
					// from the type itself, and the method still reports success.
					m_strClassName=pType.Name;
					m_strClassGuid=pType.GUID.ToString();
					m_strCmdCaption=pType.Name;
				}//end if

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 从数据库中创建
		/// </summary>
		/// <param name="strLibID"></param>
		/// <param name="strClassID"></param>
		/// <returns></returns>
		public bool CreateByDB(string strLibID,string strClassID)
		{
			try
			{
				// The table name comes from AppInit and is concatenated, while the two keys are
				// passed as parameters; if several rows match, only the one with the lowest
				// ToolPos is read.
				string SqlStr="SELECT ClassName,ClassGuid,CmdCaption,ShowToolBar,ToolPos,ClassFullName,IsMutexWithOther,IsFlowSeparator,CmdPicture FROM "+AppInit.m_strExtendLibToolBarInfoTable+" WHERE LibID=@LibID AND ClassID=@ClassID ORDER BY ToolPos";
				using(SqlConnection conn=new SqlConnection(AppInit.m_strSQLConnInfo))
				{
					SqlCommand cmd=new SqlCommand(SqlStr,conn);
					// A null key is sent as DBNull, and because = never matches NULL in SQL, a
					// null key finds no row and the method returns false.
					cmd.Parameters.AddWithValue("@LibID",(object)strLibID ?? DBNull.Value);
					cmd.Parameters.AddWithValue("@ClassID",(object)strClassID ?? DBNull.Value);
					conn.Open();
					SqlDataReader rd=cmd.ExecuteReader();
					
					// When no row matches, every field keeps its previous value and the method
					// returns false; the using block still disposes the connection.
					if(!rd.Read())
						return false;

					m_strClassID=strClassID;
					m_strClassName=rd["ClassName"].ToString().Trim();
					m_strClassGuid=rd["ClassGuid"].ToString().Trim();
					m_strCmdCaption=rd["CmdCaption"].ToString().Trim();
					// ToolPos is converted without a null check, so a NULL here throws and the
					// catch returns false after the earlier fields have already been overwritten.
					m_lngToolPos=Convert.ToInt32(rd["ToolPos"]);
					m_strClassFullName=rd["ClassFullName"].ToString();

					// The three bool columns treat NULL as false; a non-null value is unboxed
					// directly to bool, so these columns must hold SQL bit values.
					if(rd.IsDBNull(rd.GetOrdinal("IsMutexWithOther")))
						m_IsMutexWithOther=false;
					else
						m_IsMutexWithOther=(bool)rd["IsMutexWithOther"];

					// A missing picture clears both the bytes and the image so they stay
					// consistent. Stored bytes that cannot be decoded keep the bytes but get a
					// null image from GetImageFromByte.
					if(!rd.IsDBNull(rd.GetOrdinal("CmdPicture")))
					{
						m_ImageByte=(byte[])rd["CmdPicture"];
						m_CmdImage=GetImageFromByte(m_ImageByte);
					}
					else
					{
						m_ImageByte=null;
						m_CmdImage=null;
					}//end if
					if(!rd.IsDBNull(rd.GetOrdinal("ShowToolbar")))
						m_IsShowToolbar=(bool)rd["ShowToolbar"];
					else
						m_IsShowToolbar=false;

					if(!rd.IsDBNull(rd.GetOrdinal("IsFlowSeparator")))
						m_IsFlowSeparator=(bool)rd["IsFlowSeparator"];
					else
						m_IsFlowSeparator=false;

					rd.Close();
					conn.Close();
				}//end using

				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 将图片对象转化为字节流
		/// </summary>
		/// <param name="pImage"></param>
		/// <returns></returns>
		private byte[] SaveImageToByte(System.Drawing.Image pImage)
		{
			try
			{
				// Any failure, including a null image from a command that supplies no bitmap,
				// yields null rather than an exception.
				System.IO.MemoryStream ms=new System.IO.MemoryStream();
				pImage.Save(ms,System.Drawing.Imaging.ImageFormat.Bmp);
				return ms.ToArray();
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// 将图片字节流转化为图片对象
		/// </summary>
		/// <param name="ImageByte"></param>
		/// <returns></returns>
		private System.Drawing.Image GetImageFromByte(byte[] ImageByte)
		{
			try
			{
				// A null or non-image byte array, or a decoded image that is not a Bitmap, makes
				// this method return null.
				System.IO.MemoryStream ms=new System.IO.MemoryStream(ImageByte);
				System.Drawing.Bitmap bmpImage=(System.Drawing.Bitmap)System.Drawing.Image.FromStream(ms);
				bmpImage.MakeTransparent();//使背景透明
				return bmpImage;
			}
			catch
			{
				return null;
			}
		}//end GetImageFromByte
	}//end Class ExtendToolInfo

	/// <summary>
	/// 扩展工具库管理类
	/// </summary>
	public class ExtendLibManage
	{
		/// <summary>
		/// 系统管理员组名
		/// </summary>
		public const string m_SAGroupName="系统管理员";

		/// <summary>
		/// 数据库管理员组名
		/// </summary>
		public const string m_DBAGroupName="数据库管理员";

		/// <summary>
		/// 构造函数，初始化扩展工具库参数
		/// </summary>
		/// <param name="StrSQLConnInfo">数据库连接串</param>
		/// <param name="strUserInfoTable">用户信息表</param>
		/// <param name="strUserGroupInfo">用户组信息表</param>
		/// <param name="strGroupPowerTable">用户组权限表</param>
		/// <param name="strExtentLibTable">扩展工具库表</param>
		/// <param name="strExtendToolTable">扩展命令工具信息表</param>
		/// <param name="strExtendLogTable">扩展工具操作日志表</param>
		/// <param name="GroupInfo">用户组信息</param>
		/// <param name="SubSystemTable">子系统表</param>
		public ExtendLibManage(string StrSQLConnInfo,string strUserInfoTable,string strUserGroupInfo,string strGroupPowerTable,string strExtentLibTable,
								string strExtendToolTable,string strExtendLogTable,string GroupInfo,string SubSystemTable)
		{
			//扩展库信息表
			AppInit.m_strExtendLibInfoTable=strExtentLibTable;
			//扩展库工具表
			AppInit.m_strExtendLibToolBarInfoTable=strExtendToolTable;
			//扩展库日志表
			AppInit.m_strExtendLibUpdateLogTable=strExtendLogTable;
			//数据库连接串
			AppInit.m_strSQLConnInfo=StrSQLConnInfo;
			//用户组权限表
			AppInit.m_strUserGroupPower=strGroupPowerTable;
			//用户信息表
			AppInit.m_strUserInfoTable=strUserInfoTable;
			//用户组信息表
			AppInit.m_strUserGroupInfoTable=strUserGroupInfo;
			//子系统信息表
			AppInit.m_SubSystemInfo=SubSystemTable;
			//获取所有子系统信息
			AppInit.m_SubSystemInfoCol=SubSystemInfo.GetAllSubSystemInfo();
		}

		/// <summary>
		/// 构造函数，从数据库连接参数配置文件中读取连接字符串和用户、扩展库等表的表名
		/// </summary>
		public ExtendLibManage()
		{
			// Reads the connection string from the shared configuration and resolves each table
			// name through ZipClassName, filling the same AppInit fields the other constructor
			// takes as arguments. The subsystem list is loaded last because its query needs both
			// the connection string and the subsystem table name.
			AppInit.m_strSQLConnInfo =IXVOTEC.MSRP.SystemConfig.MSRPBaseConfig.Instance.MSRPSdeDBConnString;
            AppInit.m_strExtendLibInfoTable = IXVOTEC.MSRP.ZipName.ZipClassName.GetLayerFullName(IXVOTEC.MSRP.ZipName.EnumLayerName.ExtendToolsInfo);
            AppInit.m_strExtendLibToolBarInfoTable = IXVOTEC.MSRP.ZipName.ZipClassName.GetLayerFullName(IXVOTEC.MSRP.ZipName.EnumLayerName.ExtendToolBarInfo);
            AppInit.m_strExtendLibUpdateLogTable = IXVOTEC.MSRP.ZipName.ZipClassName.GetLayerFullName(IXVOTEC.MSRP.ZipName.EnumLayerName.ExtendToolsUpdateLog);
            AppInit.m_strUserGroupPower = IXVOTEC.MSRP.ZipName.ZipClassName.GetLayerFullName(IXVOTEC.MSRP.ZipName.EnumLayerName.UserGroupPower);
            AppInit.m_strUserInfoTable = IXVOTEC.MSRP.ZipName.ZipClassName.GetLayerFullName(IXVOTEC.MSRP.ZipName.EnumLayerName.UserInfo);
            AppInit.m_strUserGroupInfoTable = IXVOTEC.MSRP.ZipName.ZipClassName.GetLayerFullName(IXVOTEC.MSRP.ZipName.EnumLayerName.UserGroupInfo);
            AppInit.m_SubSystemInfo = IXVOTEC.MSRP.ZipName.ZipClassName.GetLayerFullName(IXVOTEC.MSRP.ZipName.EnumLayerName.SubSystemInfo);
			AppInit.m_SubSystemInfoCol=SubSystemInfo.GetAllSubSystemInfo();
		}

		/// <summary>
		/// 检查登陆信息是否合法
		/// </summary>
		/// <param name="LoginID"></param>
		/// <param name="Password"></param>
		/// <returns></returns>
		private bool CheckIsLegalUser(string LoginID,string Password)
		{
			// Succeeds only when a user row matches both LoginID and Password and its GroupID
			// belongs to a group named by one of the two administrator constants; ExecuteScalar
			// returns null when no row matches.
			try
			{
				using(SqlConnection conn=new SqlConnection(AppInit.m_strSQLConnInfo))
				{
					string SqlStr="SELECT LoginID FROM "+AppInit.m_strUserInfoTable+" WHERE LoginID=@LoginID AND Password=@Password AND GroupID IN (SELECT GroupID FROM "+AppInit.m_strUserGroupInfoTable+" WHERE GroupName='"+m_SAGroupName+"' OR GroupName='"+m_DBAGroupName+"')";
					SqlCommand cmd=conn.CreateCommand();
					cmd.CommandText=SqlStr;
					cmd.Parameters.AddWithValue("@LoginID",(object)LoginID ?? DBNull.Value);
					cmd.Parameters.AddWithValue("@Password",(object)Password ?? DBNull.Value);
					conn.Open();
					object oResult=cmd.ExecuteScalar();
					
					// An empty LoginID value also counts as failure, and any database error
					// returns false, so a caller cannot tell a refused login from a failed query.
					if(oResult==null || oResult.ToString()=="")
						return false;

					return true;
				}//end using
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// 进入扩展工具库维护界面
		/// </summary>
		/// <param name="LoginID"></param>
		/// <returns></returns>
		public bool DoExtendLibManage(string LoginID)
		{
			//传送登陆信息
			AppInit.m_LoginID=LoginID;
			// A fresh form is created and closed, then replaced by another new one before ShowMe
			// receives the login ID; when the method completes it returns true.
			m_FrmLoadExtendLib=new FrmLoadExtendLib();
			if(m_FrmLoadExtendLib!=null)
			{
				m_FrmLoadExtendLib.Close();
			}//end if
			m_FrmLoadExtendLib=new FrmLoadExtendLib();
			m_FrmLoadExtendLib.ShowMe(AppInit.m_LoginID);
			return true;
		}
		/// <summary>
		/// Holds the form most recently opened by DoExtendLibManage.
		/// </summary>
		private FrmLoadExtendLib m_FrmLoadExtendLib;
	}//end Class ExtendLibManage



}
