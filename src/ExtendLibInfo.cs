/*
 * Describes one extension library, a .NET assembly of toolbar commands, and moves it between a
 * local file and SQL Server tables. One constructor reads the assembly file by reflection: version
 * data, a caption from any IToolBarDef class, and one ExtendToolInfo per type with an ICommand
 * interface. It then looks up an existing row by name, caption and subsystem. The other
 * constructor rebuilds the same state from the library row, the uploader's name and the class
 * rows. UpdateLibInfoToDB inserts or updates inside one transaction, depending on whether m_LibID
 * is empty, and UnloadMeFromDB deletes; both also write an update-log row. m_LibID and
 * m_ClassInfos are the state these steps share, so an object must be built by a constructor before
 * either write method is called.
 */
using System;
using System.Collections;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Reflection;
using System.Data.SqlClient;
using System.Data;
using ESRI.ArcGIS.SystemUI;

namespace IXVOTEC.MSRP.MSRPExtendLibManage
{
    /// <summary>
    /// 扩展组件信息(包括图标和类)
    /// </summary>
    public class ExtendLibInfo
    {
        //组件库属性
        private string m_LibName;                       //扩展组件名称
        /// <summary>
        /// Database key of the library as text. An empty string means no stored row was found; new
        /// keys are numeric strings such as "50".
        /// </summary>
        private string m_LibID;                         //扩展组件编码
        private short m_SubSystemID;                    //子系统号
        private string m_FileName;                      //文件名
        private string m_FileFullName;                  //文件全名
        private string m_LibGuid;                       //组件接口Guid
        /// <summary>
        /// LCID kept as text. LibCID parses it, and the write methods bind it as a BigInt
        /// parameter.
        /// </summary>
        private string m_lngLibLCID;                    //组件语言编码
        private string m_LibCaption;                    //组件显示名称
        private short m_MajorVer;                       //组件主版本号
        private short m_MinorVer;                       //组件次版本号
        private int m_BuildNumber;                      //组件修订号
        private DateTime m_CreateTime;                  //创建时间
        private DateTime m_ModifyTime;                  //修改时间
        private DateTime m_UploadTime;                  //上传时间
        private bool m_IsToolBar;                       //是否为工具集
        private string m_UploaderLoginID;                //上传者
        private string m_UpLoaderName;                  //上传者姓名
        /// <summary>
        /// Holds ExtendToolInfo items. The file constructor fills it with the command types it
        /// finds, and the database constructor fills it with the class rows in ToolPos order.
        /// </summary>
        private ArrayList m_ClassInfos = new ArrayList(0);//扩展组件类信息
        /// <summary>
        /// Set only by the file constructor, from the lookup result. A null lookup result also
        /// counts as existing, because null is not equal to "".
        /// </summary>
        private bool m_bExistsDB;                       //交换信息中是否已有该组件数据库库信息
        /// <summary>
        /// Filled only by the database constructor from the Content column. A file-built instance
        /// leaves it null.
        /// </summary>
        private byte[] m_ContentByte;                    //扩展组件二进制数据流
        /// <summary>
        /// These three flags and the location below keep their initial values for a file-built
        /// instance. The database constructor overwrites them from their columns.
        /// </summary>
        private bool m_IsLoadToolbar = true;            //是否加载工具条
        private bool m_IsLoadMenuStrip = false;         //是否加载菜单
        private bool m_IsDefaultVisible = true;       //是否默认加载后可见
        private EnumToolStripLocation m_ToolStripLocation = EnumToolStripLocation.TopPanel;//新加的工具条加在Panel上哪个位置

        #region 公共属性
        /// <summary>
        /// 库名
        /// </summary>
        public string LibName
        {
            get { return m_LibName; }
        }
        /// <summary>
        /// 库ID
        /// </summary>
        public string LibID
        {
            get { return m_LibID; }
        }
        /// <summary>
        /// 子系统号
        /// </summary>
        public short SubSystemID
        {
            get { return m_SubSystemID; }
            set { m_SubSystemID = value; }
        }
        /// <summary>
        /// 库文件名
        /// </summary>
        public string FileName
        {
            get { return m_FileName; }
        }
        /// <summary>
        /// 库的服务接口
        /// </summary>
        public string LibGuid
        {
            get { return m_LibGuid; }
        }
        /// <summary>
        /// 库的语种编码
        /// </summary>
        public int LibCID
        {
            // Parses the stored text, so "2052" gives 2052. A non-numeric text throws
            // FormatException here.
            get { return System.Convert.ToInt32(m_lngLibLCID); }
        }
        /// <summary>
        /// 库显示名称
        /// </summary>
        public string LibCaption
        {
            get { return m_LibCaption; }
        }
        /// <summary>
        /// 库主版本号
        /// </summary>
        public short MajorVer
        {
            get { return m_MajorVer; }
        }
        /// <summary>
        /// 库次版本号
        /// </summary>
        public short MinorVer
        {
            get { return m_MinorVer; }
        }
        /// <summary>
        /// 库修订号
        /// </summary>
        public int BuildNumber
        {
            get { return m_BuildNumber; }
        }
        /// <summary>
        /// 创建时间
        /// </summary>
        public DateTime CreateTime
        {
            get { return m_CreateTime; }
        }
        /// <summary>
        /// 修改时间
        /// </summary>
        public DateTime ModifyTime
        {
            get { return m_ModifyTime; }
        }
        /// <summary>
        /// 上传时间
        /// </summary>
        public DateTime UploadTime
        {
            get { return m_UploadTime; }
        }
        /// <summary>
        /// 上传者
        /// </summary>
        public string UpLoaderLoginID
        {
            get { return m_UploaderLoginID; }
        }
        /// <summary>
        /// 上传者姓名
        /// </summary>
        public string UpLoaderName
        {
            get { return m_UpLoaderName; }
        }
        /// <summary>
        /// 扩展组件类信息
        /// </summary>
        public System.Collections.ArrayList ClassInfos
        {
            get { return m_ClassInfos; }
        }
        //该扩展库在数据库中是否已经存在。
        public bool LibIsDBExists
        {
            get 
            {
                // True once the constructor's lookup found an ID or UpdateLibInfoToDB assigned a
                // new one on insert.
                if (m_LibID.Trim() == "")
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
        }
        /// <summary>
        /// 检测某个库名是否已经存在
        /// </summary>
        /// <returns></returns>
        private string CheckCurLibIsDBExists()
        {
            // Returns the stored LibID when a row matches, "" when none does, and null on any
            // exception.
            try
            {
                string strSql;
                // A library is identified by name, caption and subsystem together. A database
                // error gives null, not "not found", so an upload fails instead of inserting a
                // second copy.
                strSql = "SELECT LibID FROM " + AppInit.m_strExtendLibInfoTable + " WHERE LibName=@LibName AND LibCaption=@LibCaption AND SubSystemID=@SubSystemID";
                using (SqlConnection Conn = new SqlConnection(AppInit.m_strSQLConnInfo))
                {
                    SqlCommand Cmd = new SqlCommand(strSql, Conn);
                    Cmd.Parameters.AddWithValue("@LibName", m_LibName ?? "");
                    Cmd.Parameters.AddWithValue("@LibCaption", m_LibCaption ?? "");
                    Cmd.Parameters.AddWithValue("@SubSystemID", m_SubSystemID);
                    Conn.Open();
                    object obvalue = Cmd.ExecuteScalar();
                    // ExecuteScalar gives null when no row matches, and a NULL column comes back
                    // as DBNull, whose text is "". Both cases therefore yield "".
                    if (obvalue != null && obvalue.ToString() != "")
                    {
                        return obvalue.ToString();
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 获取组件文件二进制流
        /// </summary>
        public byte[] GetLibByte
        {
            get{return m_ContentByte;}
        }
        /// <summary>
        /// 控制扩展组件是否加载工具条,true 存在工具条就加载，false 均不加载
        /// </summary>
        public bool IsLoadToolbar
        {
            get { return m_IsLoadToolbar; }
            set
            {
                m_IsLoadToolbar = value;
            }
        }
        /// <summary>
        /// 控制扩展组件是否加载菜单条,true 存在菜单就加载，false 均不加载
        /// </summary>
        public bool IsLoadMenuStrip
        {
            get { return m_IsLoadMenuStrip; }
            set { m_IsLoadMenuStrip = value; }
        }
        /// <summary>
        /// 扩展组件是否默认自动加载(即不需要在控制器上右击出现或者不需要通过菜单“工具/组件式地图”来进行加载),false 需要控制器右击出现或者需要通过菜单“工具/组件式地图”来进行加载，true 则不需要.
        /// </summary>
        public bool IsDefaultVisible
        {
            get { return m_IsDefaultVisible; }
            set { m_IsDefaultVisible = value; }
        }
        /// <summary>
        /// 工具条动态添加后的位置信息
        /// </summary>
        public EnumToolStripLocation ToolStripLocation
        {
            get { return m_ToolStripLocation; }
            set { m_ToolStripLocation = value; }
        }
        #endregion

        /// <summary>
        /// 从文件中创建组件对象
        /// </summary>
        public ExtendLibInfo(string strLibFileFullName, short SubSystemID)
        {
            try
            {
                FileInfo libfile = new FileInfo(strLibFileFullName);

                // LoadFile loads the assembly into the running process. If GetTypes cannot resolve
                // a dependency it throws, and the catch below reports the error.
                Assembly asm = Assembly.LoadFile(strLibFileFullName);

                AssemblyName asmName = asm.GetName();

                Type[] types = asm.GetTypes();

                m_LibID = "";
                m_FileFullName = strLibFileFullName;
                m_FileName = libfile.Name;
                m_LibName = asmName.Name;
                m_MajorVer = (short)asmName.Version.Major;
                m_MinorVer = (short)asmName.Version.Minor;
                m_BuildNumber = asmName.Version.Build;
                // The module version id is a GUID that differs between compilations, so it tells
                // two builds of the same library apart.
                m_LibGuid = asm.ManifestModule.ModuleVersionId.ToString();
                // LCID of the assembly's culture. A culture-neutral assembly reports the invariant
                // culture, whose LCID is 127.
                m_lngLibLCID = asmName.CultureInfo.LCID.ToString();
                m_CreateTime = libfile.CreationTime;
                m_ModifyTime = libfile.LastWriteTime;
                // Fixed upload time for a library that has not been uploaded yet. The database
                // assigns GETDATE() on insert or update.
                m_UploadTime = Convert.ToDateTime("1999-12-31");
                m_SubSystemID = SubSystemID;
                string strLibName = "";
                // Interface names are compared case-insensitively, and the object is then checked
                // against the referenced IToolBarDef type. The break leaves only the inner loop,
                // so when several classes qualify, the last one found sets the caption.
                foreach (Type tp in types)
                {
                    if (tp.IsClass)
                    {
                        Type[] inType = tp.GetInterfaces();                        

                        foreach (Type trueInType in inType)
                        {
                            if (trueInType.Name.ToUpper() == "IToolBarDef".ToUpper())
                            {
                                // Needs a public parameterless constructor. If the type has none,
                                // the exception aborts the whole constructor through the catch.
                                object obj = System.Activator.CreateInstance(tp);
                                if (obj is IToolBarDef)
                                {
                                    IToolBarDef toolBarDef = (IToolBarDef)obj;
                                    // The toolbar's Name only signals that a toolbar was found.
                                    // m_LibName stays the assembly name.
                                    strLibName = toolBarDef.Name;
                                    m_LibCaption = toolBarDef.Caption;
                                    break;
                                }
                            }
                        }
                    }
                }
                // Covers both cases: no toolbar class was found, or its Name was empty. The
                // caption then falls back to the assembly name, overwriting any caption already
                // read.
                if (strLibName == "")
                {
                    strLibName = asmName.Name;
                    m_LibCaption = strLibName;
                    m_IsToolBar = false;
                }
                else
                {
                    m_IsToolBar = true;
                }
                // Checks every type, not only classes, for any interface named ICommand in any
                // namespace. CreateByCoClass decides whether the type becomes an entry.
                foreach (Type tp in types)
                {
                    Debug.WriteLine(tp.Name);
                    Type[] inType = tp.GetInterfaces();
                    foreach (Type trueInType in inType)
                    {
                        if (trueInType.Name.ToUpper() == "ICommand".ToUpper())
                        {
                            ExtendToolInfo toolInfo = new ExtendToolInfo();
                            if (toolInfo.CreateByCoClass(tp))
                            {
                                m_ClassInfos.Add(toolInfo);
                            }
                        }
                    }
                }
                // An empty ID means no row with this name, caption and subsystem exists.
                // UpdateLibInfoToDB then inserts instead of updating; after a database error the
                // ID is null and UpdateLibInfoToDB returns false.
                m_LibID = CheckCurLibIsDBExists();
                // The lookup runs last, after the class list is built, so a later insert writes
                // the classes found above.
                if (m_LibID != "")
                {
                    m_bExistsDB = true;
                }
                else
                {
                    m_bExistsDB = false;
                }
            }
            catch (Exception err)
            {
                // Fields assigned before the failure keep their values, and the rest stay at their
                // defaults. The caller still receives the object, so a null m_LibID is possible
                // when loading the assembly failed.
                MessageBox.Show("从本地文件" + strLibFileFullName + "生成扩展组件信息对象时发生错误:" + err.ToString() + "请与开发商联系", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
        }

        /// <summary>
        /// 重载函数,通过库名或库ID从远程生成扩展组件
        /// </summary>
        /// <param name="strLibInfo">扩展组件名或编码</param>
        /// <param name="IsLibID">扩展组件名或编码</param>
        public ExtendLibInfo(string strLibInfo, bool IsLibID, short SubSystemID)
        {
            //创建基于某个库名的扩展组件集合
            string strQuerySQL, strQuerySQLAddendum1, strQuerySQLAddendum2, strQuerySQLAddendum3;
            int iLoop;
            try
            {
                // An empty name or ID is rejected before any query. The catch turns this into the
                // same message box as other load errors.
                if (strLibInfo == "") throw new Exception("扩展组件名称或编码不能为空");
                strQuerySQL = "SELECT LibID,LibName,LibGuid,LCID,LibCaption,FileName,Content,MajorVer,MinorVer,BuildTime,ModifyTime,UploadTime,Uploader,SubSystemID,BuildNumber,LoadToolBar,LoadMenuStrip,DefaultVisible,ToolStripLocation FROM " + AppInit.m_strExtendLibInfoTable;
                // A lookup by ID needs only the ID. A lookup by name is scoped to the subsystem,
                // because the same name may be stored once per subsystem.
                if (IsLibID)
                {
                    strQuerySQLAddendum1 = " WHERE LibID=@LibInfo";
                }
                else
                {
                    strQuerySQLAddendum1 = " WHERE LibName=@LibInfo AND SubSystemID=@SubSystemID";
                }
                strQuerySQL += strQuerySQLAddendum1;
                // Reuses the same WHERE clause in a subquery, so the uploader name and the class
                // list come from the library row chosen above.
                strQuerySQLAddendum2 = "SELECT Name FROM " + AppInit.m_strUserInfoTable + " WHERE LoginID=(SELECT Uploader FROM " + AppInit.m_strExtendLibInfoTable + strQuerySQLAddendum1 + ")";

                // Ordering by ToolPos puts m_ClassInfos in toolbar order.
                strQuerySQLAddendum3 = "SELECT ClassID From " + AppInit.m_strExtendLibToolBarInfoTable + " WHERE LibID IN (SELECT LibID FROM " + AppInit.m_strExtendLibInfoTable + strQuerySQLAddendum1 + ")  ORDER BY ToolPos";

                using (SqlConnection Conn = new SqlConnection(AppInit.m_strSQLConnInfo))
                {
                    System.Data.DataSet dsLibContent = new System.Data.DataSet();

                    ExtendToolInfo classInfo = new ExtendToolInfo();

                    Conn.Open();

                    // Each adapter is built from the connection string and has its own command, so
                    // both parameters are added again for every query. Fill opens and closes its
                    // own connection.
                    SqlDataAdapter da = new SqlDataAdapter(strQuerySQL, AppInit.m_strSQLConnInfo);
                    da.SelectCommand.Parameters.AddWithValue("@LibInfo", strLibInfo ?? "");
                    da.SelectCommand.Parameters.AddWithValue("@SubSystemID", SubSystemID);
                    da.Fill(dsLibContent, "Table1");

                    da = new SqlDataAdapter(strQuerySQLAddendum2, AppInit.m_strSQLConnInfo);
                    da.SelectCommand.Parameters.AddWithValue("@LibInfo", strLibInfo ?? "");
                    da.SelectCommand.Parameters.AddWithValue("@SubSystemID", SubSystemID);
                    da.Fill(dsLibContent, "Table2");

                    da = new SqlDataAdapter(strQuerySQLAddendum3, AppInit.m_strSQLConnInfo);
                    da.SelectCommand.Parameters.AddWithValue("@LibInfo", strLibInfo ?? "");
                    da.SelectCommand.Parameters.AddWithValue("@SubSystemID", SubSystemID);
                    da.Fill(dsLibContent, "Table3");

                    Conn.Close();

                    System.Data.DataTable dtLibInfo = dsLibContent.Tables["Table1"];
                    System.Data.DataTable dtLoginInfo = dsLibContent.Tables["Table2"];
                    System.Data.DataTable dtClasses = dsLibContent.Tables["Table3"];


                    // Exactly one row must match. Zero rows, or several rows for a name, throw,
                    // and the catch reports the error with the fields left unset.
                    if (dtLibInfo.Rows.Count != 1)
                    {
                        throw new Exception("服务器内部错误,未找到给定的扩展组件");
                    }

                    System.Data.DataRow drLib = dtLibInfo.Rows[0]; //获取

                    m_LibName = drLib["LibName"].ToString().Trim();
                    m_FileName = drLib["FileName"].ToString().Trim();
                    m_FileFullName = "";
                    m_LibID = drLib["LibID"].ToString().Trim();
                    m_LibGuid = drLib["LibGuid"].ToString().Trim();
                    m_lngLibLCID = drLib["LCID"].ToString().Trim();
                    m_LibCaption = drLib["LibCaption"].ToString().Trim();
                    m_MajorVer = Convert.ToInt16(drLib["MajorVer"] == null ? 0 : drLib["MajorVer"]);
                    m_MinorVer = Convert.ToInt16(drLib["MinorVer"] == null ? 0 : drLib["MinorVer"]);
                    m_CreateTime =Convert.ToDateTime(drLib["BuildTime"] == null ?Convert.ToDateTime("1999-12-31"):drLib["BuildTime"]);
                    m_ModifyTime = Convert.ToDateTime(drLib["ModifyTime"] == null ? Convert.ToDateTime("1999-12-31") : drLib["ModifyTime"]);
                    m_UploadTime = Convert.ToDateTime(drLib["UploadTime"] == null ? Convert.ToDateTime("1999-12-31") : drLib["UploadTime"]);
                    m_UploaderLoginID = drLib["Uploader"].ToString().Trim();
                    // Content, BuildNumber and SubSystemID are cast directly. A NULL in any of
                    // them throws an invalid cast, and the whole load is reported as failed.
                    m_ContentByte = ((byte[])drLib["Content"]);
                    m_BuildNumber = ((int)drLib["BuildNumber"]);
                    m_SubSystemID = (Int16)drLib["SubSystemID"];
                    //加载菜单
                    m_IsLoadMenuStrip = drLib.IsNull("LoadMenuStrip") ? false : Convert.ToBoolean(drLib["LoadMenuStrip"]);
                    //添加加载工具条的属性
                    m_IsLoadToolbar = drLib.IsNull("LoadToolBar") ? false : Convert.ToBoolean(drLib["LoadToolBar"]);
                    //扩展组件自动加载属性
                    m_IsDefaultVisible = drLib.IsNull("DefaultVisible") ? true : Convert.ToBoolean(drLib["DefaultVisible"]);
                    //动态添加工具条的位置信息 默认为TopPanel
                    m_ToolStripLocation = drLib.IsNull("ToolStripLocation") ? EnumToolStripLocation.TopPanel : (EnumToolStripLocation)Convert.ToInt32(drLib["ToolStripLocation"]);
                    



                    // The uploader's name is filled only when the login matches exactly one user
                    // row; otherwise it is empty.
                    if (dtLoginInfo.Rows.Count == 1)
                    {
                        drLib = dtLoginInfo.Rows[0];
                        m_UpLoaderName = drLib["Name"].ToString();
                    }
                    else
                    {
                        m_UpLoaderName = "";
                    }

                    // Here m_IsToolBar means the library has at least one stored class. In the
                    // file constructor it means an IToolBarDef class was found.
                    if (dtClasses.Rows.Count >= 1)
                    {
                        m_IsToolBar = true;
                      
                        for (iLoop = 0; iLoop < dtClasses.Rows.Count; iLoop++)
                        {
                            drLib = dtClasses.Rows[iLoop];
                            // strLibInfo is reused for the class ID, so an error raised after this
                            // point shows the last class ID in the message.
                            strLibInfo = drLib["ClassID"].ToString();
                            classInfo = new ExtendToolInfo();
                            // CreateByDB loads one class row. A class that returns false is left
                            // out of m_ClassInfos without a message.
                            if (classInfo.CreateByDB(m_LibID, strLibInfo))
                            {
                                m_ClassInfos.Add(classInfo);
                            }
                        }
                    }
                    else
                    {
                        m_IsToolBar = false;
                    }
                }
            }
            catch (Exception err)
            {
                MessageBox.Show("在从服务器生成扩展组件" + strLibInfo + "时发生错误:" + err.Message + "请与开发商联系", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
        /// <summary>
        /// 从扩展组件中读取扩展组件的文件内容(二进制流)
        /// </summary>
        public byte[] GetExtendLibFileBlod()
        {
            // A library loaded from the database has no local file and gives its stored content.
            if (m_LibName == null || m_FileName == null) 
                return null;
            else if (string.IsNullOrEmpty(m_FileFullName)) return m_ContentByte;
            else return CommonFunUtil.FileToBlod(m_FileFullName); 
        }
        /// <summary>
        /// 为扩展组件类的数据库语句添加参数
        /// </summary>
        private static void AddClassParameters(SqlCommand Cmd, string strLibID, ExtendToolInfo classInfo)
        {
            // Binds the six class parameters shared by the class INSERT and UPDATE statements,
            // with null texts sent as "". Every caller clears Parameters first, so the names are
            // never bound twice.
            Cmd.Parameters.AddWithValue("@LibID", strLibID ?? "");
            Cmd.Parameters.AddWithValue("@ClassID", classInfo.ClassID ?? "");
            Cmd.Parameters.AddWithValue("@ClassName", classInfo.ClassName ?? "");
            Cmd.Parameters.AddWithValue("@ClassGuid", classInfo.ClassGuid ?? "");
            Cmd.Parameters.AddWithValue("@CmdCaption", classInfo.CmdCaption ?? "");
            Cmd.Parameters.AddWithValue("@ClassFullName", classInfo.ClassFullName ?? "");
        }
        /// <summary>
        /// 上传该扩展组件库至服务器
        /// </summary>
        /// <returns></returns>
        public bool UpdateLibInfoToDB()
        {
            //生成该扩展组件,如果数据库中已存在同名组件,则须修改其信息
            string strNewLibID, strNewClassID;
            short iLoop;
            ExtendToolInfo newClassInfo = new ExtendToolInfo();
            ExtendToolInfo oldClassInfo = new ExtendToolInfo();
            // On the update path this holds the library as it is stored now. It is the source of
            // the old class IDs and of the old file content for the log.
            ExtendLibInfo curLibInfo = null;
            try
            {
                using (SqlConnection Conn = new SqlConnection(AppInit.m_strSQLConnInfo))
                {
                    SqlCommand Cmd;
                    SqlDataReader drClass;
                    SqlTransaction Ts;
                    int iClassIndex;

                    string strExecSQL = "";
                    Cmd = Conn.CreateCommand();

                    Conn.Open();
                    // All writes share one transaction. On an exception or an early return, Commit
                    // is skipped, and disposing the connection rolls the transaction back.
                    Ts = Conn.BeginTransaction();
                    Cmd.Transaction = Ts;

                    // An empty ID selects the insert path; otherwise the stored row is updated.
                    if (m_LibID.Trim() == "")//数据库中不存在相关扩展组件.
                    {
                        // Computes the next free key as the largest numeric LibID plus one: stored
                        // "50" and "51" give 52. An empty table gives NULL, whose text is "", so
                        // numbering starts at "50".
                        strExecSQL = "SELECT MAX(CAST(LibID AS int)+1) AS MaxLibID FROM " + AppInit.m_strExtendLibInfoTable;
                        Cmd.CommandText = strExecSQL;
                        object objVal = Cmd.ExecuteScalar();
                        if (objVal == null || objVal.ToString() == "")
                            strNewLibID = "50";
                        else
                            strNewLibID = objVal.ToString();
                        // m_LibID and the class IDs below are set on this object before the
                        // commit. A later failure does not reset them.
                        m_LibID = strNewLibID;
                        // The insert stores the bytes read from the local file path. The log row
                        // below stores the same bytes.
                        byte[] myLibByte = CommonFunUtil.FileToBlod(m_FileFullName);
                        strExecSQL = "INSERT INTO " + AppInit.m_strExtendLibInfoTable + "(LibID,LibName,LibGuid,LCID,LibCaption,FileName,MajorVer,MinorVer,BuildTime,ModifyTime,UploadTime,Uploader,Content,BuildNumber,SubSystemID,LoadToolBar,LoadMenuStrip,DefaultVisible,ToolStripLocation) VALUES(@LibID,@LibName,@LibGuid,@LCID,@LibCaption,@FileName,@MajorVer,@MinorVer,@BuildTime,@ModifyTime,GETDATE(),@Uploader,@Content,@BuildNum,@SubSystemID,@LoadToolbar,@LoadMenuStrip,@DefaultVisible,@ToolStripLocation)";
                        Cmd.CommandText = strExecSQL;


                        Cmd.Parameters.Add("@LibID", SqlDbType.VarChar).Value = strNewLibID;
                        Cmd.Parameters.Add("@LibName", SqlDbType.VarChar).Value = m_LibName;
                        Cmd.Parameters.Add("@LibGuid", SqlDbType.VarChar).Value = m_LibGuid;
                        Cmd.Parameters.Add("@LCID", SqlDbType.BigInt).Value = m_lngLibLCID;
                        Cmd.Parameters.Add("@LibCaption", SqlDbType.VarChar).Value = m_LibCaption;
                        Cmd.Parameters.Add("@FileName", SqlDbType.VarChar).Value = m_FileName;
                        Cmd.Parameters.Add("@MajorVer", SqlDbType.Int).Value = m_MajorVer;
                        Cmd.Parameters.Add("@MinorVer", SqlDbType.Int).Value = m_MinorVer;
                        Cmd.Parameters.Add("@BuildTime", SqlDbType.DateTime).Value = m_CreateTime;
                        Cmd.Parameters.Add("@ModifyTime", SqlDbType.DateTime).Value = m_ModifyTime;
                        // The login ID must parse as an integer. Otherwise Convert throws, and the
                        // upload returns false and rolls back.
                        Cmd.Parameters.Add("@Uploader", SqlDbType.VarChar).Value = System.Convert.ToInt32(AppInit.m_LoginID);
                        Cmd.Parameters.Add("@Content", SqlDbType.Image).Value = myLibByte;
                        Cmd.Parameters.Add("@BuildNum", SqlDbType.Int).Value = m_BuildNumber;
                        Cmd.Parameters.Add("@SubSystemID", SqlDbType.SmallInt).Value = m_SubSystemID;
                        Cmd.Parameters.Add("@LoadToolbar", SqlDbType.Bit).Value = m_IsLoadToolbar;
                        Cmd.Parameters.Add("@LoadMenuStrip", SqlDbType.Bit).Value = m_IsLoadMenuStrip;
                        Cmd.Parameters.Add("@DefaultVisible", SqlDbType.Bit).Value = m_IsDefaultVisible;
                        Cmd.Parameters.Add("@ToolStripLocation", SqlDbType.Int).Value = (int)m_ToolStripLocation;
                        Cmd.ExecuteNonQuery();

                        if (m_ClassInfos.Count > 0)
                        {
                            for (iLoop = 0; iLoop < m_ClassInfos.Count; iLoop++)
                            {
                                newClassInfo = (ExtendToolInfo)m_ClassInfos[iLoop];
                                // A class ID is the library ID plus a running number of at least
                                // two digits. For LibID "52" the third class gets "5203", and the
                                // hundredth gets "52100".
                                strNewClassID = strNewLibID + (iLoop + 1).ToString("0#");
                                Cmd.Parameters.Clear();
                                newClassInfo.ClassID = strNewClassID;
                                AddClassParameters(Cmd, strNewLibID, newClassInfo);
                                // The picture column is written only when the class has picture
                                // bytes. ShowToolBar, the mutex flag and the separator flag are
                                // written inline as 1 or 0, and ToolPos as its text.
                                if (newClassInfo.GetPicByte != null)
                                {
                                    Cmd.Parameters.Add("@CmdPicture", SqlDbType.Image);
                                    Cmd.Parameters["@CmdPicture"].Value = newClassInfo.GetPicByte;
                                    strExecSQL = @"INSERT INTO " + AppInit.m_strExtendLibToolBarInfoTable + "(LibID,ClassID,ClassName,ClassGuid,CmdCaption,ShowToolbar,ToolPos,ClassFullName,IsMutexWithOther,CmdPicture,IsFlowSeparator) VALUES(@LibID,@ClassID,@ClassName,@ClassGuid,@CmdCaption," + (newClassInfo.ShowToolBar ? "1" : "0") + "," + newClassInfo.ToolPos.ToString() + ",@ClassFullName," + (newClassInfo.CmdToolMutex ? "1" : "0") + ",@CmdPicture,"+(newClassInfo.IsFlowSeparator?"1" : "0")+")";
                                }
                                else
                                {
                                    strExecSQL = @"INSERT INTO " + AppInit.m_strExtendLibToolBarInfoTable + "(LibID,ClassID,ClassName,ClassGuid,CmdCaption,ShowToolbar,ToolPos,ClassFullName,IsMutexWithOther,IsFlowSeparator) VALUES(@LibID,@ClassID,@ClassName,@ClassGuid,@CmdCaption," + (newClassInfo.ShowToolBar ? "1" : "0") + "," + newClassInfo.ToolPos.ToString() + ",@ClassFullName," + (newClassInfo.CmdToolMutex ? "1" : "0") + "," + (newClassInfo.IsFlowSeparator ? "1" : "0") + ")";
                                }
                                Cmd.CommandText = strExecSQL;
                                Cmd.ExecuteNonQuery();
                            }
                        }
                        //此代码段,记录更新的扩展组件
                        Cmd.Parameters.Clear();
                        // UpdateReason 0 marks a first upload. The update path writes 2 and
                        // UnloadMeFromDB writes 1. The new file's bytes go to FileContent, and
                        // there is no old file name.
                        strExecSQL = "INSERT INTO " + AppInit.m_strExtendLibUpdateLogTable + "(LibName,UpdateReason,OldLibFileName,NewLibFileName,UpdateTime,RcdUserID,SubSystemID,FileContent) VALUES(@LibName,0,NULL,@NewLibFileName,GETDATE(),@RcdUserID,'" + m_SubSystemID + "',@Content)";
                        Cmd.CommandText = strExecSQL;
                        Cmd.Parameters.AddWithValue("@LibName", m_LibName ?? "");
                        Cmd.Parameters.AddWithValue("@NewLibFileName", m_FileName ?? "");
                        Cmd.Parameters.AddWithValue("@RcdUserID", AppInit.m_LoginID ?? "");
                        Cmd.Parameters.Add("@Content", SqlDbType.Image).Value = myLibByte;
                        Cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        // Reloads the stored state through the database constructor, which uses
                        // its own connections outside this transaction. If that load fails, its
                        // fields stay empty and the check below returns false.
                        curLibInfo = new ExtendLibInfo(m_LibName, false,m_SubSystemID);
                        if (string.IsNullOrEmpty(curLibInfo.FileName) || string.IsNullOrEmpty(curLibInfo.LibName)) return false;

                        string strOldFileName = curLibInfo.FileName;

                        // The statement does not set LibName, SubSystemID or BuildNumber, so the
                        // row keeps its stored values for these. MajorVer and MinorVer are written
                        // inline.
                        strExecSQL = "UPDATE " + AppInit.m_strExtendLibInfoTable + " SET LibGuid=@LibGuid,LCID=@LCID,LibCaption=@LibCaption,FileName=@FileName,MajorVer=" + m_MajorVer + ",MinorVer=" + m_MinorVer + ",BuildTime=@BuildTime,ModifyTime=@ModifyTime,UploadTime=GETDATE(),Uploader=@Uploader,Content=@Content,LoadToolBar=@LoadToolBar,LoadMenuStrip=@LoadMenuStrip,DefaultVisible=@DefaultVisible,ToolStripLocation=@ToolStripLocation " + " WHERE LibID=@LibID";
                        Cmd.Parameters.Clear();
                        Cmd.Parameters.AddWithValue("@LibGuid", m_LibGuid ?? "");
                        Cmd.Parameters.Add("@LCID", SqlDbType.BigInt).Value = m_lngLibLCID;
                        Cmd.Parameters.AddWithValue("@LibCaption", m_LibCaption ?? "");
                        Cmd.Parameters.AddWithValue("@FileName", m_FileName ?? "");
                        Cmd.Parameters.Add("@BuildTime", SqlDbType.DateTime).Value = m_CreateTime;
                        Cmd.Parameters.Add("@ModifyTime", SqlDbType.DateTime).Value = m_ModifyTime;
                        Cmd.Parameters.AddWithValue("@Uploader", AppInit.m_LoginID ?? "");
                        Cmd.Parameters.AddWithValue("@LibID", m_LibID);
                        // Content is the new file; only a library loaded from the database, which
                        // has no local file, keeps its stored bytes.
                        Cmd.Parameters.Add("@Content", SqlDbType.Image).Value = GetExtendLibFileBlod();
                        Cmd.Parameters.Add("@LoadToolBar", SqlDbType.Bit).Value = m_IsLoadToolbar;
                        Cmd.Parameters.Add("@LoadMenuStrip", SqlDbType.Bit).Value = m_IsLoadMenuStrip;
                        Cmd.Parameters.Add("@DefaultVisible", SqlDbType.Bit).Value = m_IsDefaultVisible;
                        Cmd.Parameters.Add("@ToolStripLocation", SqlDbType.Int).Value = (int)m_ToolStripLocation;
                        

                        Cmd.CommandText = strExecSQL;
                        Cmd.ExecuteNonQuery();
                        Cmd.Parameters.Clear();
                        // Removes each stored class whose ClassName is no longer among the new
                        // classes, together with the group-power rows keyed by that class ID. This
                        // uses the -1 that IsCollectionExistsKey returns for a missing name.
                        for (iLoop = 0; iLoop < curLibInfo.ClassInfos.Count; iLoop++)
                        {
                            oldClassInfo = (ExtendToolInfo)curLibInfo.ClassInfos[iLoop];

                            if (CommonFunUtil.IsCollectionExistsKey(m_ClassInfos, oldClassInfo.ClassName, false) == -1)
                            {
                                Cmd.Parameters.Clear();
                                Cmd.Parameters.AddWithValue("@LibID", m_LibID);
                                Cmd.Parameters.AddWithValue("@ClassID", oldClassInfo.ClassID ?? "");
                                strExecSQL = "DELETE FROM " + AppInit.m_strExtendLibToolBarInfoTable + " WHERE LibID=@LibID AND ClassID=@ClassID";
                                Cmd.CommandText = strExecSQL;
                                Cmd.ExecuteNonQuery();
                                strExecSQL = "DELETE FROM " + AppInit.m_strUserGroupPower + " WHERE CmdID=@ClassID";
                                Cmd.CommandText = strExecSQL;
                                Cmd.ExecuteNonQuery();
                            }
                        }
                        for (iLoop = 0; iLoop < m_ClassInfos.Count; iLoop++)
                        {
                            newClassInfo = (ExtendToolInfo)m_ClassInfos[iLoop];
                            // New and stored classes are matched by ClassName. A match keeps its
                            // stored ClassID; a new name gets a fresh ID.
                            iClassIndex = CommonFunUtil.IsCollectionExistsKey(curLibInfo.m_ClassInfos, newClassInfo.ClassName, false);
                            if (iClassIndex == -1)
                            {
                                // Computes the next class ID from the last two digits of the
                                // stored IDs. With "5201" and "5203" stored, the maximum plus one
                                // is 4, giving "5204"; with no classes it gives LibID + "01". It
                                // runs in the transaction, so it sees deletions and inserts made
                                // earlier here.
                                strExecSQL = "DECLARE @TempID VARCHAR(2) DECLARE @LibID VARCHAR(20) SET @LibID=@CurLibID IF(SELECT COUNT(ClassID) FROM " + AppInit.m_strExtendLibToolBarInfoTable + " WHERE LibID=@LibID)=0    SELECT NewClassID=@LibID+'01' ELSE BEGIN    SELECT  @TempID=CAST(MAX(CAST(RIGHT(ClassID,2) AS INT)+1) AS VARCHAR(2))        FROM " + AppInit.m_strExtendLibToolBarInfoTable + "       WHERE LibID=@LibID    IF(LEN(@TempID)=1)        SELECT NewClassID=@LibID + '0' + @TempID    ELSE        SELECT NewClassID=@LibID + @TempID END";

                                Cmd.Parameters.Clear();
                                Cmd.Parameters.AddWithValue("@CurLibID", m_LibID);
                                Cmd.CommandText = strExecSQL;
                                drClass = Cmd.ExecuteReader();
                                if (!drClass.Read())
                                {
                                    // A missing result aborts the upload, and the open reader and
                                    // transaction are discarded when the connection is disposed.
                                    return false;
                                }
                                strNewClassID = drClass["NewClassID"].ToString();
                                drClass.Close();
                                newClassInfo.ClassID = strNewClassID;
                                Cmd.Parameters.Clear();
                                // A class without picture bytes stores NULL. ShowToolbar is always
                                // written as 1 on this path.
                                Cmd.Parameters.Add("@CmdPicture", SqlDbType.Image).Value = (object)newClassInfo.GetPicByte ?? DBNull.Value;
                                AddClassParameters(Cmd, m_LibID, newClassInfo);
                                strExecSQL = "INSERT INTO " + AppInit.m_strExtendLibToolBarInfoTable + "(LibID,ClassID,ClassName,ClassGuid,CmdCaption,ShowToolbar,ToolPos,CmdPicture,ClassFullName,IsMutexWithOther,IsFlowSeparator) VALUES(@LibID,@ClassID,@ClassName,@ClassGuid,@CmdCaption,1,'" + newClassInfo.ToolPos.ToString() + "',@CmdPicture,@ClassFullName," + (newClassInfo.CmdToolMutex ? "1" : "0") + ","+(newClassInfo.IsFlowSeparator?"1" : "0") +")";
                                Cmd.CommandText = strExecSQL;
                                Cmd.ExecuteNonQuery();
                            }
                            else
                            {
                                // The matched class takes over the stored ClassID, so the UPDATE
                                // and any group-power rows keyed by that ID stay attached to it.
                                oldClassInfo = (ExtendToolInfo)curLibInfo.ClassInfos[iClassIndex];
                                newClassInfo.ClassID = oldClassInfo.ClassID;
                                Cmd.Parameters.Clear();
                                AddClassParameters(Cmd, m_LibID, newClassInfo);
                                strExecSQL = "UPDATE " + AppInit.m_strExtendLibToolBarInfoTable + " SET ClassGuid=@ClassGuid,CmdCaption=@CmdCaption,ShowToolbar=" + (newClassInfo.ShowToolBar ? "1" : "0") + ",ClassFullName=@ClassFullName,IsMutexWithOther=" + (newClassInfo.CmdToolMutex ? "1" : "0") + ",IsFlowSeparator=" + (newClassInfo.IsFlowSeparator ? "1" : "0") + ",ToolPos='" + newClassInfo.ToolPos + "' WHERE LibID=@LibID AND ClassID=@ClassID";
                                Cmd.CommandText = strExecSQL;
                                Cmd.ExecuteNonQuery();
                                // The stored picture is replaced only when a new one is present;
                                // otherwise the old picture stays.
                                if (newClassInfo.CmdPicture != null)
                                {
                                    Cmd.Parameters.Clear();
                                    AddClassParameters(Cmd, m_LibID, newClassInfo);
                                    strExecSQL = "UPDATE " + AppInit.m_strExtendLibToolBarInfoTable + " SET CmdPicture=@CmdPicture WHERE LibID=@LibID AND ClassID=@ClassID";
                                    Cmd.CommandText = strExecSQL;
                                    Cmd.Parameters.Add("@CmdPicture", SqlDbType.Image);
                                    Cmd.Parameters["@CmdPicture"].Value = newClassInfo.GetPicByte;
                                    Cmd.ExecuteNonQuery();
                                }
                            }
                        }
                        // The log keeps the replaced file: FileContent comes from the stored copy,
                        // while the insert path logs the new file.
                        strExecSQL = "INSERT INTO " + AppInit.m_strExtendLibUpdateLogTable + "(LibName,UpdateReason,OldLibFileName,NewLibFileName,UpdateTime,RcdUserID,SubSystemID,FileContent) VALUES(@LibName,2,@OldLibFileName,@NewLibFileName,GETDATE(),@RcdUserID,'" + m_SubSystemID + "',@FileContent)";
                        Cmd.Parameters.Clear();
                        Cmd.Parameters.AddWithValue("@LibName", m_LibName ?? "");
                        Cmd.Parameters.AddWithValue("@OldLibFileName", strOldFileName);
                        Cmd.Parameters.AddWithValue("@NewLibFileName", m_FileName ?? "");
                        Cmd.Parameters.AddWithValue("@RcdUserID", AppInit.m_LoginID ?? "");
                        Cmd.Parameters.Add("@FileContent", SqlDbType.Image).Value = curLibInfo.GetLibByte;
                        Cmd.CommandText = strExecSQL;
                        Cmd.ExecuteNonQuery();
                    }

                    // The current login must exist in the user table; if it does not, the method
                    // returns false and the whole upload rolls back. The uploader fields change
                    // only when the name is found.
                    strExecSQL = "SELECT Name FROM " + AppInit.m_strUserInfoTable + " WHERE LoginID=@LoginID";
                    Cmd.Parameters.AddWithValue("@LoginID", AppInit.m_LoginID ?? "");
                    Cmd.CommandText = strExecSQL;
                    SqlDataReader drLogin = Cmd.ExecuteReader();
                    if (!drLogin.Read()) return false;
                    m_UploaderLoginID = AppInit.m_LoginID;
                    m_UpLoaderName = drLogin["Name"].ToString();
                    drLogin.Close();
                    // Commit is the last step, so the library row, class rows, deletions and log
                    // row are stored together or not at all.
                    Ts.Commit();
                    Conn.Close();
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// 从服务器删除扩展组件
        /// </summary>
        /// <returns></returns>
        public bool UnloadMeFromDB()
        {
            // The connection is disposed only on the path that runs the deletes.
            SqlConnection Conn = new SqlConnection(AppInit.m_strSQLConnInfo);
            SqlCommand Cmd = Conn.CreateCommand();

            string strExecSQLDelPower1;
            string strExecSQLDelPower2;
            string strExecSQLDelClasses;
            string strExecSQLDelLib;
            string strExecSQLGenLog;
            SqlTransaction Ts;

            // The power rows for the classes are deleted first, because their subquery reads the
            // class rows that the third statement removes.
            strExecSQLDelPower1 = "DELETE FROM " + AppInit.m_strUserGroupPower + " WHERE CmdID IN (SELECT ClassID FROM " + AppInit.m_strExtendLibToolBarInfoTable + " WHERE LibID=@LibID)";
            strExecSQLDelPower2 = "DELETE FROM " + AppInit.m_strUserGroupPower + " WHERE CmdID=@LibID";
            strExecSQLDelClasses = "DELETE FROM " + AppInit.m_strExtendLibToolBarInfoTable + " WHERE LibID=@LibID";
            strExecSQLDelLib = "DELETE FROM " + AppInit.m_strExtendLibInfoTable + " WHERE LibID=@LibID";
            strExecSQLGenLog = "INSERT INTO " + AppInit.m_strExtendLibUpdateLogTable + " (LibName,UpdateReason,OldLibFileName,NewLibFileName,UpdateTime,RcdUserID,SubSystemID,FileContent)VALUES(@LibName,1,@OldLibFileName,NULL,GETDATE(),@RcdUserID,'" + m_SubSystemID + "',@FileContent)";

            // An empty ID means nothing is stored, which counts as success. A null ID does not
            // equal "", so the deletes still run with an empty parameter.
            if (m_LibID == "")
            {
                return true;
            }
            else
            {
                try
                {
                    using (Conn)
                    {
                        Conn.Open();

                        Ts = Conn.BeginTransaction();
                        Cmd.Transaction = Ts;
                        Cmd.Parameters.AddWithValue("@LibID", m_LibID ?? "");
                        Cmd.Parameters.AddWithValue("@LibName", m_LibName ?? "");
                        Cmd.Parameters.AddWithValue("@OldLibFileName", m_FileName ?? "");
                        Cmd.Parameters.AddWithValue("@RcdUserID", AppInit.m_LoginID ?? "");
                        Cmd.CommandText = strExecSQLDelPower1;
                        Cmd.ExecuteNonQuery();
                        Cmd.CommandText = strExecSQLDelPower2;
                        Cmd.ExecuteNonQuery();
                        Cmd.CommandText = strExecSQLDelClasses;
                        Cmd.ExecuteNonQuery();
                        Cmd.CommandText = strExecSQLDelLib;
                        Cmd.ExecuteNonQuery();
                        // The log row keeps the deleted file from m_ContentByte, which only the
                        // database constructor fills.
                        Cmd.Parameters.Add("@FileContent", SqlDbType.Image).Value = m_ContentByte;
                        Cmd.CommandText = strExecSQLGenLog;
                        Cmd.ExecuteNonQuery();
                        Ts.Commit();
                        Conn.Close();
                    }
                    // Any exception returns false, and the uncommitted transaction is rolled back
                    // when the connection is disposed.
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
