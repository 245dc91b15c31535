/*
 * Manages applications held by a central server. Without switches it shows a window that lists
 * application ids from the server and runs maintenance actions on the chosen one; -reload and
 * -genauto instead run one action from the command line using -appid and -server. Choosing an item
 * builds or re-initialises FCurrentApplication, shows its settings and enables the action links
 * that work on it.
 */
using System;
using System.Reflection;
using System.Drawing;
using System.IO;
using System.Xml;
using System.Text;
using System.Windows.Forms;
using ObnoDexAppManager;
using DataApplication = Sydaza.ObnoDex.Runtime.DataApplication;
using XmlUtils = Sydaza.Utils.XmlUtils;

namespace AutoGenerator
{
    using CentralServerClient = Sydaza.ObnoDex.Runtime.CentralServer.CentralServerClient;

	/// <summary>
	/// Сводное описание для MainForm.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Thrown by NeedArgServer and NeedArgAppId when a command-line mode lacks a value it
		/// needs.
		/// </summary>
		private class MissingArgException : Exception
		{
			public MissingArgException(string argName):
				base(string.Format("Не задан аргумент {0}", argName))
			{
			}
		}
	
		private TextBox CentralServerAddressEdit;
		private Label label4;
		private Button RefreshAppListButton;
		private ComboBox AppListCombo;
		private Label label1;
		private Button CloseButton;
		private GroupBox ActionsGroup;
		private RichTextBox AppInfoEdit;
		private LinkLabel GenAutoAssemblyButton;
		private LinkLabel ReloadButton;
		private LinkLabel CheckDbButton;
		private Label label2;
		private LinkLabel CreateHistoryMetadataButton;
		/// <summary>
		/// Set once in Main from the command line; only the -reload and -genauto modes read them.
		/// </summary>
		private static string ArgServer;
		private static string ArgAppId;
		private LinkLabel FillHistoryTablesButton;
		private LinkLabel EncryptPasswordButton;
        /// <summary>
        /// Null until an application is chosen; reused for later choices through Init rather than
        /// replaced.
        /// </summary>
        private DataApplication FCurrentApplication;
		/// <summary>
		/// Обязательная переменная конструктора.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public MainForm()
		{
			//
			// Обязательный вызов для поддержки конструктора форм Windows
			//
			InitializeComponent();
		}

		/// <summary>
		/// Освободить все используемые ресурсы.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Требуемый метод для поддержки конструктора - не изменяйте 
		/// содержимое этого метода с помощью редактора кода.
		/// </summary>
		private void InitializeComponent()
		{
			this.CentralServerAddressEdit = new System.Windows.Forms.TextBox();
			this.label4 = new System.Windows.Forms.Label();
			this.RefreshAppListButton = new System.Windows.Forms.Button();
			this.AppListCombo = new System.Windows.Forms.ComboBox();
			this.label1 = new System.Windows.Forms.Label();
			this.CloseButton = new System.Windows.Forms.Button();
			this.ActionsGroup = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.FillHistoryTablesButton = new System.Windows.Forms.LinkLabel();
			this.CheckDbButton = new System.Windows.Forms.LinkLabel();
			this.ReloadButton = new System.Windows.Forms.LinkLabel();
			this.GenAutoAssemblyButton = new System.Windows.Forms.LinkLabel();
			this.CreateHistoryMetadataButton = new System.Windows.Forms.LinkLabel();
			this.AppInfoEdit = new System.Windows.Forms.RichTextBox();
            this.EncryptPasswordButton = new System.Windows.Forms.LinkLabel();
			this.ActionsGroup.SuspendLayout();
			this.SuspendLayout();
			// 
			// CentralServerAddressEdit
			// 
			this.CentralServerAddressEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.CentralServerAddressEdit.Location = new System.Drawing.Point(326, 18);
			this.CentralServerAddressEdit.Name = "CentralServerAddressEdit";
			this.CentralServerAddressEdit.Size = new System.Drawing.Size(135, 22);
			this.CentralServerAddressEdit.TabIndex = 1;
			this.CentralServerAddressEdit.TabStop = false;
			this.CentralServerAddressEdit.Text = "localhost:3063";
			// 
			// label4
			// 
			this.label4.AutoSize = true;
			this.label4.Location = new System.Drawing.Point(19, 18);
			this.label4.Name = "label4";
			this.label4.Size = new System.Drawing.Size(320, 17);
			this.label4.TabIndex = 13;
			this.label4.Text = "Укажите адрес центрального сервера ИнМета:";
			// 
			// RefreshAppListButton
			// 
			this.RefreshAppListButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.RefreshAppListButton.Location = new System.Drawing.Point(326, 65);
			this.RefreshAppListButton.Name = "RefreshAppListButton";
			this.RefreshAppListButton.Size = new System.Drawing.Size(135, 27);
			this.RefreshAppListButton.TabIndex = 3;
			this.RefreshAppListButton.Text = "Обновить список";
			this.RefreshAppListButton.Click += new System.EventHandler(this.RefreshAppListButton_Click);
			// 
			// AppListCombo
			// 
			this.AppListCombo.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.AppListCombo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.AppListCombo.Location = new System.Drawing.Point(19, 65);
			this.AppListCombo.Name = "AppListCombo";
			this.AppListCombo.Size = new System.Drawing.Size(298, 24);
			this.AppListCombo.TabIndex = 2;
			this.AppListCombo.SelectedIndexChanged += new System.EventHandler(this.AppListCombo_SelectedIndexChanged);
			// 
			// label1
			// 
			this.label1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(20, 45);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(231, 17);
			this.label1.TabIndex = 10;
			this.label1.Text = "Выберите из списка приложение:";
			// 
			// CloseButton
			// 
			this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.CloseButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.CloseButton.Location = new System.Drawing.Point(374, 501);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.Size = new System.Drawing.Size(90, 26);
			this.CloseButton.TabIndex = 10;
			this.CloseButton.Text = "Закрыть";
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// ActionsGroup
			// 
			this.ActionsGroup.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.ActionsGroup.Controls.Add(this.label2);
			this.ActionsGroup.Controls.Add(this.FillHistoryTablesButton);
			this.ActionsGroup.Controls.Add(this.CheckDbButton);
			this.ActionsGroup.Controls.Add(this.ReloadButton);
			this.ActionsGroup.Controls.Add(this.GenAutoAssemblyButton);
			this.ActionsGroup.Controls.Add(this.CreateHistoryMetadataButton);
			this.ActionsGroup.Location = new System.Drawing.Point(10, 268);
			this.ActionsGroup.Name = "ActionsGroup";
			this.ActionsGroup.Size = new System.Drawing.Size(460, 221);
			this.ActionsGroup.TabIndex = 4;
			this.ActionsGroup.TabStop = false;
			this.ActionsGroup.Text = " Действия: ";
			// 
			// label2
			// 
			this.label2.AutoSize = true;
			this.label2.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(204)));
			this.label2.Location = new System.Drawing.Point(10, 152);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(80, 17);
			this.label2.TabIndex = 8;
			this.label2.Text = "Историзм";
			// 
			// FillHistoryTablesButton
			// 
			this.FillHistoryTablesButton.AutoSize = true;
			this.FillHistoryTablesButton.Location = new System.Drawing.Point(19, 192);
			this.FillHistoryTablesButton.Name = "FillHistoryTablesButton";
			this.FillHistoryTablesButton.Size = new System.Drawing.Size(326, 17);
			this.FillHistoryTablesButton.TabIndex = 9;
			this.FillHistoryTablesButton.TabStop = true;
			this.FillHistoryTablesButton.Text = "5. Первичное заполнение исторических данных";
			this.FillHistoryTablesButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.FillHistoryTablesButton_LinkClicked);
			// 
			// CheckDbButton
			// 
			this.CheckDbButton.AutoSize = true;
			this.CheckDbButton.Location = new System.Drawing.Point(10, 55);
			this.CheckDbButton.Name = "CheckDbButton";
			this.CheckDbButton.Size = new System.Drawing.Size(206, 17);
			this.CheckDbButton.TabIndex = 7;
			this.CheckDbButton.TabStop = true;
			this.CheckDbButton.Text = "3. Проверить целостность БД";
			this.CheckDbButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.CheckDbButton_LinkClicked);
			// 
			// ReloadButton
			// 
			this.ReloadButton.AutoSize = true;
			this.ReloadButton.Location = new System.Drawing.Point(10, 18);
			this.ReloadButton.Name = "ReloadButton";
			this.ReloadButton.Size = new System.Drawing.Size(207, 17);
			this.ReloadButton.TabIndex = 5;
			this.ReloadButton.TabStop = true;
			this.ReloadButton.Text = "&1. Перезагрузить приложение";
			this.ReloadButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ReloadButton_LinkClicked);
			// 
			// GenAutoAssemblyButton
			// 
			this.GenAutoAssemblyButton.AutoSize = true;
			this.GenAutoAssemblyButton.Location = new System.Drawing.Point(10, 37);
			this.GenAutoAssemblyButton.Name = "GenAutoAssemblyButton";
			this.GenAutoAssemblyButton.Size = new System.Drawing.Size(256, 17);
			this.GenAutoAssemblyButton.TabIndex = 6;
			this.GenAutoAssemblyButton.TabStop = true;
			this.GenAutoAssemblyButton.Text = "&2. Сгенерировать прикладную сборку";
			this.GenAutoAssemblyButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.GenAutoAssemblyButton_LinkClicked);
			// 
			// CreateHistoryMetadataButton
			// 
			this.CreateHistoryMetadataButton.AutoSize = true;
			this.CreateHistoryMetadataButton.Location = new System.Drawing.Point(19, 174);
			this.CreateHistoryMetadataButton.Name = "CreateHistoryMetadataButton";
			this.CreateHistoryMetadataButton.Size = new System.Drawing.Size(260, 17);
			this.CreateHistoryMetadataButton.TabIndex = 8;
			this.CreateHistoryMetadataButton.TabStop = true;
			this.CreateHistoryMetadataButton.Text = "4. Создать исторические метаданные";
			this.CreateHistoryMetadataButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.CreateHistoryMetadataButton_LinkClicked);
			// 
			// AppInfoEdit
			// 
			this.AppInfoEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.AppInfoEdit.BackColor = System.Drawing.SystemColors.Control;
			this.AppInfoEdit.BorderStyle = System.Windows.Forms.BorderStyle.None;
			this.AppInfoEdit.Location = new System.Drawing.Point(19, 102);
			this.AppInfoEdit.Name = "AppInfoEdit";
			this.AppInfoEdit.ReadOnly = true;
			this.AppInfoEdit.Size = new System.Drawing.Size(442, 138);
			this.AppInfoEdit.TabIndex = 18;
			this.AppInfoEdit.TabStop = false;
			this.AppInfoEdit.Text = "";
			// 
			// EncryptPasswordButton
			// 
			this.EncryptPasswordButton.AutoSize = true;
			this.EncryptPasswordButton.Location = new System.Drawing.Point(16, 240);
			this.EncryptPasswordButton.Name = "EncryptPasswordButton";
			this.EncryptPasswordButton.Size = new System.Drawing.Size(151, 17);
			this.EncryptPasswordButton.TabIndex = 4;
			this.EncryptPasswordButton.TabStop = true;
			this.EncryptPasswordButton.Text = "Зашифровать пароль";
			this.EncryptPasswordButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.EncryptPasswordButton_LinkClicked);
			// 
			// MainForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(6, 15);
			this.CancelButton = this.CloseButton;
			this.ClientSize = new System.Drawing.Size(480, 541);
			this.Controls.Add(this.EncryptPasswordButton);
			this.Controls.Add(this.AppInfoEdit);
			this.Controls.Add(this.ActionsGroup);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.CentralServerAddressEdit);
			this.Controls.Add(this.label4);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.RefreshAppListButton);
			this.Controls.Add(this.AppListCombo);
			this.MinimumSize = new System.Drawing.Size(408, 304);
			this.Name = "MainForm";
			this.Text = "Управление приложениями ИнМета";
			this.Load += new System.EventHandler(this.MainForm_Load);
			this.ActionsGroup.ResumeLayout(false);
			this.ActionsGroup.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion

		/// <summary>
		/// Matches by prefix, case-insensitively, with either '-' or '/', and returns everything
		/// after the first colon. For -server:host:3063 the result is host:3063, a bare -reload
		/// gives an empty string, and an absent switch gives null.
		/// </summary>
		private static string FindCmdLineSwitch(string[] args, string name)
		{
			foreach(string s in args)
			{
				string c = s.ToLower();
				if(c.StartsWith("-" + name) ||
					c.StartsWith("/" + name))
				{
					int start = s.IndexOf(':');
					return (start >= 0) ? s.Substring(start + 1) : string.Empty;
				}
			}
			return null;
		}

		private static string FindCmdLineSwitch(string[] args, string name, string def)
		{
			string res = FindCmdLineSwitch(args, name);
			return (res != null) ? res : def;
		}

		/// <summary>
		/// Empty only when -server was given without a value, since Main otherwise supplies a
		/// default address.
		/// </summary>
		private static string NeedArgServer
		{
			get
			{
				if(ArgServer.Length == 0)
					throw new MissingArgException("server");
				return ArgServer;
			}
		}

		private static string NeedArgAppId
		{
			get
			{
				if(ArgAppId.Length == 0)
					throw new MissingArgException("appid");
				return ArgAppId;
			}
		}

		private static string GetExecutableFileName()
		{
			string res = Assembly.GetExecutingAssembly().CodeBase;
			if(res.StartsWith("file:///"))
			{
				res = res.Substring(8);
			}
			return res.Replace('/', '\\');
		}

		private static string GetProblemConfigFileName()
		{
			return Path.ChangeExtension(GetExecutableFileName(), ".Config");
		}

		/// <summary>
		/// Renames the executable's .Config file to .cfg, or deletes it when a .cfg already exists.
		/// For C:\Tools\app.exe the checked file is C:\Tools\app.Config.
		/// </summary>
		private static void FixupProblemWithConfigFile()
		{
			string problemFileName = GetProblemConfigFileName();
			if(File.Exists(problemFileName))
			{
				string newFileName = Path.ChangeExtension(problemFileName, ".cfg");
				if(File.Exists(newFileName))
				{
					File.Delete(problemFileName);
				}
				else
				{
					File.Move(problemFileName, newFileName);
				}
			}
		}

		/// <summary>
		/// Главная точка входа для приложения.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			// Runs before any other work in every mode.
			FixupProblemWithConfigFile();
			ArgServer = FindCmdLineSwitch(args, "server", "localhost:3063");
			ArgAppId = FindCmdLineSwitch(args, "appid", string.Empty);
			// The switches are checked in this order, so with both -reload and -genauto only the
			// reload runs.
			if(FindCmdLineSwitch(args, "reload") != null)
			{
				DataApplication app =
                       new	DataApplication(NeedArgAppId, NeedArgServer);
				app.Reload();
			}
			else if(FindCmdLineSwitch(args, "genauto") != null)
			{
				GenAutoAssemblyForm form = new GenAutoAssemblyForm();
                form.Init();
                form.SetCurrentApplication(
                    new DataApplication(NeedArgAppId, NeedArgServer));
				// The form is shown only when compilation fails, so its log of errors can be read;
				// a successful run exits without a window.
				if(!form.Make())
				{
					Application.Run(form);
				}
			}
			else
			{
				Application.Run(new MainForm());
			}
			// The exit code is 0 in every mode.
			return 0;
		}

		/// <summary>
		/// An empty id clears the selection and disables the actions. Otherwise the application is
		/// loaded from the address currently in the server box, under a wait cursor that is
		/// restored even when loading throws.
		/// </summary>
		private void SetCurrentApplication(string id)
		{
			if(id.Length == 0)
			{
				FCurrentApplication = null;
			}
			else
			{
				Cursor saveCursor = Cursor.Current;
				try
				{
					Cursor.Current = Cursors.WaitCursor;
					if(FCurrentApplication == null)
					{
						FCurrentApplication = new DataApplication(id, CentralServerAddressEdit.Text);
					}
					else
					{
						FCurrentApplication.Init(id, CentralServerAddressEdit.Text);
					}
				}
				finally
				{
					Cursor.Current = saveCursor;
				}
			}

			AppInfoEdit.Clear();
			// Set only when a login-password parameter is stored unencrypted; it alone decides
			// whether the encrypt link is shown.
			bool foundLoginPassword = false;
            if(FCurrentApplication != null)
            {
                Sydaza.ObnoDex.Runtime.ApplicationDbConfig dbConfig;
                dbConfig = FCurrentApplication.Settings.DbConfig;
                GenAutoAssemblyButton.Enabled = ReloadButton.Enabled =
                    CheckDbButton.Enabled = CreateHistoryMetadataButton.Enabled =
                    FillHistoryTablesButton.Enabled = true;
                AddInfoFmt("<b>Корневой каталог:</b> {2}\n" +
                    "<b>Подключение к БД:</b> {3}\n",
                    FCurrentApplication.Id,
                    FCurrentApplication.Settings.Name,
                    FCurrentApplication.Settings.RootFolder, dbConfig.DriverName);
                foreach(string param in dbConfig.Parameters.Keys)
                {
                    object value = dbConfig.Parameters[param];
                    // An encrypted password is masked as ******; a plain one is shown as is.
                    if(param == "login-password")
                    {
                        if(FCurrentApplication.IsDbLoginPasswordEncrypted)
                        {
                            value = "******";                        
                        }
                        else
                        {
                            foundLoginPassword = true;
                        }
                    }
                    AddInfoFmt("\t<b>{0}:</b> {1}\n", param, value);
                }
            }
            else
            {
                GenAutoAssemblyButton.Enabled = ReloadButton.Enabled =
                   CheckDbButton.Enabled = CreateHistoryMetadataButton.Enabled =
                   FillHistoryTablesButton.Enabled = false;
                AppInfoEdit.Text = "Не выбрано приложение";
            }
            EncryptPasswordButton.Visible = foundLoginPassword;
		}

		/// <summary>
		/// Clears the mask bits of the current selection font, then adds style: Bold|Italic with
		/// mask Bold and style Regular gives Italic. The new font applies to text appended after
		/// it.
		/// </summary>
		private void SetInfoFont(FontStyle mask, FontStyle style)
		{
			Font f = AppInfoEdit.SelectionFont;
			AppInfoEdit.SelectionFont =
				new Font(f.FontFamily, f.Size,
				(f.Style & ~mask) | style,
				f.Unit, f.GdiCharSet, f.GdiVerticalFont);
		}

		/// <summary>
		/// Writes fmt into the info box, splitting it at tags. Each run of plain text goes through
		/// string.Format with the whole parameters array and is appended. Each &lt;b&gt;,
		/// &lt;i&gt;, &lt;u&gt; or closing tag changes the font for later text, and other tags are
		/// dropped. For "&lt;b&gt;Root:&lt;/b&gt; {2}\n" the box gets a bold "Root:", then a
		/// regular space, the third parameter and a newline.
		/// </summary>
		private void AddInfoFmt(string fmt, params object[] parameters)
		{
			StringBuilder sb = new StringBuilder();

			for(int index = 0; index < fmt.Length; index++)
			{
				char c = fmt[index];
				if(c == '<')
				{
					// Pending text is flushed before the font changes, so it keeps the previous
					// style.
					if(sb.Length > 0)
					{
						AppInfoEdit.AppendText(string.Format(sb.ToString(), parameters));
						sb.Length = 0;
					}
					int tagEnd = index + 1;
					while(tagEnd < fmt.Length && fmt[tagEnd] != '>')
					{
						tagEnd++;
					}
					string tag = fmt.Substring(index, tagEnd - index + 1).ToLower();
					switch(tag)
					{
						case "<b>":
							SetInfoFont(FontStyle.Bold, FontStyle.Bold);
							break;
						case "</b>":
							SetInfoFont(FontStyle.Bold, FontStyle.Regular);
							break;
						case "<i>":
							SetInfoFont(FontStyle.Italic, FontStyle.Italic);
							break;
						case "</i>":
							SetInfoFont(FontStyle.Italic, FontStyle.Regular);
							break;
						case "<u>":
							SetInfoFont(FontStyle.Underline, FontStyle.Underline);
							break;
						case "</u>":
							SetInfoFont(FontStyle.Underline, FontStyle.Regular);
							break;
					}
					index = tagEnd;
				}
				else
					sb.Append(c);
			}
			if(sb.Length > 0)
				AppInfoEdit.AppendText(string.Format(sb.ToString(), parameters));
		}

		private void AppListCombo_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			// A negative index, as after the list is cleared, clears the current application.
			if(AppListCombo.SelectedIndex >= 0)
				SetCurrentApplication(
                    AppListCombo.Items[AppListCombo.SelectedIndex].ToString());
			else
				SetCurrentApplication(string.Empty);
		}

		private void RefreshAppListButton_Click(object sender, System.EventArgs e)
		{
			try
			{
				// On failure the list stays empty and the error is shown in full, with its stack
				// trace.
				AppListCombo.Items.Clear();
				AppListCombo.Items.AddRange(
                    DataApplication.GetAppIds(CentralServerAddressEdit.Text));
			}
			catch(Exception E)
			{
				MessageBox.Show(E.ToString(), "Ошибка получения списка приложений.",
						MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			// Clearing leaves nothing selected, so the info panel and links are reset after every
			// refresh.
			AppListCombo_SelectedIndexChanged(null, null);
		}

		private void MainForm_Load(object sender, System.EventArgs e)
		{
			RefreshAppListButton_Click(null, null);
			SetCurrentApplication(string.Empty);
		}

		private void CloseButton_Click(object sender, System.EventArgs e)
		{
			Close();
		}

		private void ReloadButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			FCurrentApplication.Reload();
			// Redisplays the info panel from the reloaded settings.
			SetCurrentApplication(FCurrentApplication.Id);
		}

		private void GenAutoAssemblyButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			GenAutoAssemblyForm form = new GenAutoAssemblyForm();
			form.SetCurrentApplication(FCurrentApplication);
			form.ShowDialog(this);
		}

		private void CheckDbButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			CheckDbForm form = new CheckDbForm();
			form.SetApplication(FCurrentApplication);
			form.ShowDialog(this);
		}

		private void CreateHistoryMetadataButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// Used both as the generated file's name in the Meta folder and as the src of its
			// meta-data element.
			string metaFileName = "auto-history-metadata.xml";
			string centralServerAddress = FCurrentApplication.CentralServerAddress;
			string appId = FCurrentApplication.Id;

			XmlDocument appDescr = XmlUtils.CreateDocument();
			CentralServerClient proxy = new CentralServerClient();
			System.Diagnostics.FileVersionInfo versionInfo =
				System.Diagnostics.FileVersionInfo.GetVersionInfo(typeof(DataApplication).Assembly.Location);

			// Only the AppRootFolder attribute of this reduced answer is read.
			appDescr.LoadXml(
				proxy.Query(
				"<QueryApplicationMetadata AppID='" + appId + "' Reduced='true' Version='" + versionInfo.FileVersion + "'/>",
				centralServerAddress));
			string appRootFolder = XmlUtils.GetAttr(appDescr.DocumentElement, "AppRootFolder");
			string metaDir = Path.Combine(appRootFolder, "Meta");
			string metaAppFileName = Path.Combine(metaDir, "meta-app.xml");
			appDescr.Load(metaAppFileName);
			// Any earlier reference to the generated file is removed and saved before the reload
			// and the incomplete query that follow, so both run on meta-app.xml without it. When
			// there is no reference the file is left untouched, but the reload still happens.
			XmlNode oldMetadata = appDescr.DocumentElement.SelectSingleNode(
				"meta-data[@src='" + metaFileName + "']");
			if(oldMetadata != null)
			{
				appDescr.DocumentElement.RemoveChild(oldMetadata);
				appDescr.Save(metaAppFileName);
			}
			proxy.Query("<ReloadApp AppID='" + appId + "'/>", centralServerAddress);
			appDescr.LoadXml(
				proxy.Query(
				"<QueryApplicationMetadata AppID='" + appId + "' Incomplete='true' Version='" + versionInfo.FileVersion + "'/>",
				centralServerAddress));

			// Writes the generated text in the Windows-1251 code page, replacing any earlier file.
			StreamWriter output = new StreamWriter(Path.Combine(metaDir, metaFileName), false, System.Text.Encoding.GetEncoding(1251));
			using(output)
			{
				output.Write(
					ObnoDexHistory.HistoryUtils.GenerateHistoryMetadata(
					appId, centralServerAddress, appDescr));
			}
			// meta-app.xml is read again from disk because appDescr now holds the server's
			// metadata answer.
			appDescr.Load(metaAppFileName);
			XmlNode metadata =
				XmlUtils.AppendElement(appDescr.DocumentElement, "meta-data");
			XmlUtils.SetAttr(metadata, "src", metaFileName);
			appDescr.Save(metaAppFileName);
			proxy.Query("<ReloadApp AppID='" + appId + "'/>", centralServerAddress);
		}

		private void FillHistoryTablesButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			InitHistoryTables form = new InitHistoryTables();
			form.SetApplication(FCurrentApplication);
			form.ShowDialog(this);
		}

		private void EncryptPasswordButton_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			// After encrypting, reloads and redisplays so the password is masked and the link's
			// visibility is recalculated.
			FCurrentApplication.EncryptDbLoginPassword();
			FCurrentApplication.Reload();
			SetCurrentApplication(FCurrentApplication.Id);
		}
	}
}
