-- The library's tables, as ZipClassName.GetLayerFullName names them. Run on SQL Server by a DBA;
-- the SQL Server stand-in (stubs/SqlServerStandIn) runs the same file at its start.

-- 子系统信息
CREATE TABLE SubSystemInfo (
    SubSystemID smallint NOT NULL PRIMARY KEY,
    SubSystemName varchar(50) NOT NULL,
    SubSystemCaption nvarchar(50) NOT NULL
);

-- 用户组信息
CREATE TABLE UserGroupInfo (
    GroupID int NOT NULL PRIMARY KEY,
    GroupName nvarchar(50) NOT NULL
);

-- 用户信息
CREATE TABLE UserInfo (
    LoginID varchar(20) NOT NULL PRIMARY KEY,
    Password varchar(50) NULL,
    Name nvarchar(50) NULL,
    GroupID int NULL
);

-- 用户组权限: CmdID is a command's ClassID or a library's LibID
CREATE TABLE UserGroupPower (
    GroupID int NOT NULL,
    CmdID varchar(20) NOT NULL
);

-- 扩展组件
CREATE TABLE ExtendToolsInfo (
    LibID varchar(20) NOT NULL PRIMARY KEY,
    LibName varchar(100) NOT NULL,
    LibGuid varchar(50) NULL,
    LCID bigint NULL,
    LibCaption nvarchar(100) NULL,
    FileName nvarchar(255) NULL,
    Content image NULL,
    MajorVer smallint NULL,
    MinorVer smallint NULL,
    BuildNumber int NULL,
    BuildTime datetime NULL,
    ModifyTime datetime NULL,
    UploadTime datetime NULL,
    Uploader varchar(20) NULL,
    SubSystemID smallint NOT NULL,
    LoadToolBar bit NULL,
    LoadMenuStrip bit NULL,
    DefaultVisible bit NULL,
    ToolStripLocation int NULL
);

-- 扩展组件的命令
CREATE TABLE ExtendToolBarInfo (
    LibID varchar(20) NOT NULL,
    ClassID varchar(20) NOT NULL PRIMARY KEY,
    ClassName varchar(100) NULL,
    ClassGuid varchar(50) NULL,
    ClassFullName varchar(255) NULL,
    CmdCaption nvarchar(100) NULL,
    ShowToolBar bit NULL,
    ToolPos int NULL,
    CmdPicture image NULL,
    IsMutexWithOther bit NULL,
    IsFlowSeparator bit NULL
);

-- 扩展组件更新日志: UpdateReason 0 上传, 1 删除, 2 更新
CREATE TABLE ExtendToolsUpdateLog (
    LibName varchar(100) NOT NULL,
    UpdateReason int NOT NULL,
    OldLibFileName nvarchar(255) NULL,
    NewLibFileName nvarchar(255) NULL,
    UpdateTime datetime NULL,
    RcdUserID varchar(20) NULL,
    SubSystemID smallint NULL,
    FileContent image NULL
);
