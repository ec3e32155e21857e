/*
 * Lets a user pick a subsystem, browse the extension libraries stored for it in the database,
 * upload a new DLL, delete one, or export a stored one to a file. ShowMe must run first: it
 * records the login ID in AppInit, fills the subsystem combo, and selecting the first entry
 * triggers RefreshLibList, which queries the library table by subsystem ID. Selecting a library
 * loads an ExtendLibInfo into m_CurLibInfo, the state that ShowLibInfo, Delete and Save read, and
 * each refresh resets it to null. The checkboxes and location combo are only read when uploading.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace IXVOTEC.MSRP.MSRPExtendLibManage
{
    /// <summary>
    /// 扩展工具库维护界面
    /// </summary>
    internal class FrmLoadExtendLib : Form
    {
        /// <summary>
        /// Null when nothing is selected or the chosen ID has no stored file name; Delete and Save
        /// then do nothing.
        /// </summary>
        private ExtendLibInfo m_CurLibInfo;             //当前选中的扩展组件

        private Label lblSubSystem;
        private ComboBox cboSubSystem;
        private ListBox lstExtendLib;
        private TextBox txtLibInfo;
        private CheckBox chkLoadToolbar;
        private CheckBox chkLoadMenuStrip;
        private CheckBox chkDefaultVisible;
        private ComboBox cboToolStripLocation;
        private ListView lvTools;
        private ImageList imgTools;
        private Button btnUpload;
        private Button btnDelete;
        private Button btnSave;
        private Button btnClose;

        public FrmLoadExtendLib()
        {
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.lblSubSystem = new Label();
            this.cboSubSystem = new ComboBox();
            this.lstExtendLib = new ListBox();
            this.txtLibInfo = new TextBox();
            this.chkLoadToolbar = new CheckBox();
            this.chkLoadMenuStrip = new CheckBox();
            this.chkDefaultVisible = new CheckBox();
            this.cboToolStripLocation = new ComboBox();
            this.lvTools = new ListView();
            this.imgTools = new ImageList();
            this.btnUpload = new Button();
            this.btnDelete = new Button();
            this.btnSave = new Button();
            this.btnClose = new Button();
            this.SuspendLayout();
            // lblSubSystem
            this.lblSubSystem.Location = new System.Drawing.Point(12, 15);
            this.lblSubSystem.Size = new System.Drawing.Size(60, 20);
            this.lblSubSystem.Text = "子系统:";
            // cboSubSystem
            this.cboSubSystem.Name = "cboSubSystem";
            this.cboSubSystem.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboSubSystem.Location = new System.Drawing.Point(75, 12);
            this.cboSubSystem.Size = new System.Drawing.Size(185, 20);
            this.cboSubSystem.SelectedIndexChanged += new EventHandler(this.cboSubSystem_SelectedIndexChanged);
            // lstExtendLib
            this.lstExtendLib.Name = "lstExtendLib";
            this.lstExtendLib.Location = new System.Drawing.Point(12, 42);
            this.lstExtendLib.Size = new System.Drawing.Size(248, 370);
            this.lstExtendLib.SelectedIndexChanged += new EventHandler(this.lstExtendLib_SelectedIndexChanged);
            // txtLibInfo
            this.txtLibInfo.Name = "txtLibInfo";
            this.txtLibInfo.Multiline = true;
            this.txtLibInfo.ReadOnly = true;
            this.txtLibInfo.Location = new System.Drawing.Point(272, 12);
            this.txtLibInfo.Size = new System.Drawing.Size(400, 100);
            // chkLoadToolbar
            this.chkLoadToolbar.Location = new System.Drawing.Point(272, 120);
            this.chkLoadToolbar.Size = new System.Drawing.Size(90, 20);
            this.chkLoadToolbar.Text = "加载工具条";
            this.chkLoadToolbar.Checked = true;
            // chkLoadMenuStrip
            this.chkLoadMenuStrip.Location = new System.Drawing.Point(367, 120);
            this.chkLoadMenuStrip.Size = new System.Drawing.Size(80, 20);
            this.chkLoadMenuStrip.Text = "加载菜单";
            // chkDefaultVisible
            this.chkDefaultVisible.Location = new System.Drawing.Point(452, 120);
            this.chkDefaultVisible.Size = new System.Drawing.Size(80, 20);
            this.chkDefaultVisible.Text = "默认可见";
            this.chkDefaultVisible.Checked = true;
            // cboToolStripLocation
            this.cboToolStripLocation.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cboToolStripLocation.Location = new System.Drawing.Point(537, 118);
            this.cboToolStripLocation.Size = new System.Drawing.Size(135, 20);
            this.cboToolStripLocation.Items.AddRange(new object[] { "工具条在上方", "工具条在左侧", "工具条在右侧", "工具条在下方" });
            this.cboToolStripLocation.SelectedIndex = 0;
            // lvTools
            this.lvTools.Name = "lvTools";
            this.lvTools.View = View.Details;
            this.lvTools.FullRowSelect = true;
            this.lvTools.SmallImageList = this.imgTools;
            this.lvTools.Location = new System.Drawing.Point(272, 148);
            this.lvTools.Size = new System.Drawing.Size(400, 264);
            this.lvTools.Columns.Add("命令名称", 110);
            this.lvTools.Columns.Add("类名", 120);
            this.lvTools.Columns.Add("位置", 50);
            this.lvTools.Columns.Add("加载到工具条", 100);
            // btnUpload
            this.btnUpload.Location = new System.Drawing.Point(272, 422);
            this.btnUpload.Size = new System.Drawing.Size(75, 25);
            this.btnUpload.Text = "上传";
            this.btnUpload.Click += new EventHandler(this.btnUpload_Click);
            // btnDelete
            this.btnDelete.Location = new System.Drawing.Point(380, 422);
            this.btnDelete.Size = new System.Drawing.Size(75, 25);
            this.btnDelete.Text = "删除";
            this.btnDelete.Click += new EventHandler(this.btnDelete_Click);
            // btnSave
            this.btnSave.Location = new System.Drawing.Point(488, 422);
            this.btnSave.Size = new System.Drawing.Size(75, 25);
            this.btnSave.Text = "保存";
            this.btnSave.Click += new EventHandler(this.btnSave_Click);
            // btnClose
            this.btnClose.Location = new System.Drawing.Point(597, 422);
            this.btnClose.Size = new System.Drawing.Size(75, 25);
            this.btnClose.Text = "关闭";
            this.btnClose.Click += new EventHandler(this.btnClose_Click);
            // FrmLoadExtendLib
            this.ClientSize = new System.Drawing.Size(684, 459);
            this.Controls.AddRange(new Control[] { this.lblSubSystem, this.cboSubSystem, this.lstExtendLib, this.txtLibInfo, this.chkLoadToolbar, this.chkLoadMenuStrip, this.chkDefaultVisible, this.cboToolStripLocation, this.lvTools, this.btnUpload, this.btnDelete, this.btnSave, this.btnClose });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "扩展工具库维护";
            this.ResumeLayout(false);
        }

        /// <summary>
        /// 以模式对话框显示维护界面
        /// </summary>
        public void ShowMe(string LoginID)
        {
            AppInit.m_LoginID = LoginID;
            cboSubSystem.Items.Clear();
            foreach (SubSystemInfo pSubInfo in AppInit.m_SubSystemInfoCol)
            {
                cboSubSystem.Items.Add(pSubInfo.GetSubSystemCaption);
            }
            if (cboSubSystem.Items.Count > 0)
            {
                // Setting the index raises SelectedIndexChanged, which loads that subsystem's
                // libraries; with no subsystems nothing is queried.
                cboSubSystem.SelectedIndex = 0;
            }
            this.ShowDialog();
        }

        /// <summary>
        /// 当前选中子系统的编号
        /// </summary>
        private short CurSubSystemID
        {
            // The ID is looked up from the caption shown, so a subsystem is identified here by its
            // caption.
            get { return SubSystemInfo.GetSubSystemIDByCaption(cboSubSystem.Text); }
        }

        /// <summary>
        /// 刷新当前子系统的扩展组件列表
        /// </summary>
        private void RefreshLibList()
        {
            DataTable dtLibs = new DataTable();
            string strSql = "SELECT LibID,LibCaption FROM " + AppInit.m_strExtendLibInfoTable + " WHERE SubSystemID=@SubSystemID";
            SqlDataAdapter da = new SqlDataAdapter(strSql, AppInit.m_strSQLConnInfo);
            da.SelectCommand.Parameters.AddWithValue("@SubSystemID", CurSubSystemID);
            da.Fill(dtLibs);
            m_CurLibInfo = null;
            ShowLibInfo();
            // Unbinding first lets DisplayMember and ValueMember be set before the new table is
            // attached, and resetting SelectedIndex afterwards leaves no library loaded until the
            // user picks one.
            lstExtendLib.DataSource = null;
            lstExtendLib.DisplayMember = "LibCaption";
            lstExtendLib.ValueMember = "LibID";
            lstExtendLib.DataSource = dtLibs;
            lstExtendLib.SelectedIndex = -1;
        }

        /// <summary>
        /// 显示当前扩展组件的信息和命令
        /// </summary>
        private void ShowLibInfo()
        {
            txtLibInfo.Clear();
            lvTools.Items.Clear();
            imgTools.Images.Clear();
            // With no library the pane is blank, but the checkboxes and location combo keep their
            // last values, which the next upload uses.
            if (m_CurLibInfo == null) return;
            txtLibInfo.Text = "显示名称: " + m_CurLibInfo.LibCaption + "\r\n组件名称: " + m_CurLibInfo.LibName + "\r\n文件名: " + m_CurLibInfo.FileName
                + "\r\n版本: " + m_CurLibInfo.MajorVer + "." + m_CurLibInfo.MinorVer + "." + m_CurLibInfo.BuildNumber
                + "\r\n上传者: " + m_CurLibInfo.UpLoaderName + "\r\n上传时间: " + m_CurLibInfo.UploadTime;
            chkLoadToolbar.Checked = m_CurLibInfo.IsLoadToolbar;
            chkLoadMenuStrip.Checked = m_CurLibInfo.IsLoadMenuStrip;
            chkDefaultVisible.Checked = m_CurLibInfo.IsDefaultVisible;
            // The enum value is used as the combo index, so EnumToolStripLocation must follow the
            // order of the four location items.
            cboToolStripLocation.SelectedIndex = (int)m_CurLibInfo.ToolStripLocation;
            foreach (ExtendToolInfo toolInfo in m_CurLibInfo.ClassInfos)
            {
                ListViewItem item = new ListViewItem(new string[] { toolInfo.CmdCaption, toolInfo.ClassName, toolInfo.ToolPos.ToString(), toolInfo.ShowToolBar ? "是" : "否" });
                if (toolInfo.CmdPicture != null)
                {
                    imgTools.Images.Add(toolInfo.CmdPicture);
                    // Only commands with a picture add an image, so the index is the image count
                    // minus one, not the row number: if only the second of two commands has a
                    // picture, its index is 0.
                    item.ImageIndex = imgTools.Images.Count - 1;
                }
                lvTools.Items.Add(item);
            }
        }

        private void cboSubSystem_SelectedIndexChanged(object sender, EventArgs e)
        {
            RefreshLibList();
        }

        private void lstExtendLib_SelectedIndexChanged(object sender, EventArgs e)
        {
            m_CurLibInfo = null;
            // The handler also runs when RefreshLibList sets the index to -1, and then leaves
            // m_CurLibInfo null.
            if (lstExtendLib.SelectedIndex >= 0 && lstExtendLib.SelectedValue != null)
            {
                m_CurLibInfo = new ExtendLibInfo(lstExtendLib.SelectedValue.ToString(), true, CurSubSystemID);
                // An empty FileName is taken to mean no stored library for that ID.
                if (string.IsNullOrEmpty(m_CurLibInfo.FileName)) m_CurLibInfo = null;
            }
            ShowLibInfo();
        }

        private void btnUpload_Click(object sender, EventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog();
            dlg.Filter = "扩展组件(*.dll)|*.dll";
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            ExtendLibInfo libInfo = new ExtendLibInfo(dlg.FileName, CurSubSystemID);
            // An empty LibName means the file gave no library information; the upload stops
            // without a message.
            if (string.IsNullOrEmpty(libInfo.LibName)) return;
            libInfo.IsLoadToolbar = chkLoadToolbar.Checked;
            libInfo.IsLoadMenuStrip = chkLoadMenuStrip.Checked;
            libInfo.IsDefaultVisible = chkDefaultVisible.Checked;
            libInfo.ToolStripLocation = (EnumToolStripLocation)cboToolStripLocation.SelectedIndex;
            if (libInfo.UpdateLibInfoToDB())
            {
                MessageBox.Show("扩展组件" + libInfo.LibCaption + "上传成功", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("扩展组件" + libInfo.LibCaption + "上传失败", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The list is reloaded whether or not the upload succeeded, which also clears the
            // selection.
            RefreshLibList();
        }

        private void btnDelete_Click(object sender, EventArgs e)
        {
            if (m_CurLibInfo == null) return;
            if (MessageBox.Show("确定要删除扩展组件" + m_CurLibInfo.LibCaption + "吗?", this.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            if (!m_CurLibInfo.UnloadMeFromDB())
            {
                MessageBox.Show("扩展组件" + m_CurLibInfo.LibCaption + "删除失败", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            RefreshLibList();
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            if (m_CurLibInfo == null) return;
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "扩展组件(*.dll)|*.dll";
            // The button exports the DLL bytes kept for the selected library, offering its stored
            // file name as the default; it saves no settings.
            dlg.FileName = m_CurLibInfo.FileName;
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (CommonFunUtil.BlodToFile(m_CurLibInfo.GetLibByte, dlg.FileName))
            {
                MessageBox.Show("扩展组件已保存到" + dlg.FileName, this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                MessageBox.Show("扩展组件保存失败", this.Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            this.Close();
        }
    }
}
