/*
 * A Windows Forms dialog that checks a data application's database, class by class, for broken
 * object references and can set the user's chosen ones to null. SetApplication builds one
 * ClassErrors record per metadata class, and every filter change or action rebuilds the tree from
 * those records, so the class and link check marks live in the records and not in the nodes. The
 * check and clear loops run on the UI thread and call DoEvents, so the close button can request a
 * cancel. BeginProcess and EndProcess bracket each loop and disable the action links while it
 * runs. Link marks are acted on only for classes that are themselves marked.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using Sydaza.ObnoDex.Runtime;
using Sydaza.ObnoDex.Management;

namespace ObnoDexAppManager
{
	public class CheckDbForm : System.Windows.Forms.Form
	{
		/// <summary>
		/// Per-class result record that keeps the class's broken links, the class mark, the
		/// selector count from the last check and one mark per broken link across tree rebuilds.
		/// </summary>
		private class ClassErrors
		{
			public MetadataClass Class;
			public BrokenLinkList BrokenLinks;
			public Boolean Checked;
			public int FixedRefSelectors;
		
			public ClassErrors(MetadataClass cls)
			{
				Class = cls;
				BrokenLinks = new BrokenLinkList();
				FBrokenLinkChecks = null;
				FixedRefSelectors = 0;
				Checked = false;
			}

			private bool[] FBrokenLinkChecks;

			/// <summary>
			/// Allocated on first use and reallocated whenever the link count changes, which resets
			/// every mark to false. For example, if 3 links are marked and a re-check finds 5, the
			/// result is a new array of 5 false values. If the count is unchanged, the marks
			/// survive.
			/// </summary>
			public bool[] BrokenLinkChecks
			{
				get 
				{ 
					if (FBrokenLinkChecks == null)
						FBrokenLinkChecks = new bool[BrokenLinks.Count];
					else if (FBrokenLinkChecks.Length != BrokenLinks.Count)
					{
						FBrokenLinkChecks = new bool[BrokenLinks.Count];
					}
					return FBrokenLinkChecks; 
				}
			}
		}
		
		/// <summary>
		/// Holds ClassErrors entries in metadata class order. It is the source of truth that
		/// RefreshTreeView redraws from.
		/// </summary>
		ArrayList FErrors = new ArrayList();
		private System.Windows.Forms.TreeView ErrorsByClassesTreeView;
		private System.Windows.Forms.LinkLabel CheckDbButton;
		private System.Windows.Forms.LinkLabel CheckAllClassesButton;
		private System.Windows.Forms.LinkLabel UncheckAllClassesButton;
		private System.Windows.Forms.Label InfoLabel;

		//status
		private enum ProcessState 
		{ 
			NotStarted, 
			Checking, 
			Repairing, 
			Canceling 
		};
		/// <summary>
		/// Read by the running loops on each iteration. The close button sets it to Canceling to
		/// stop them.
		/// </summary>
		private ProcessState FProcessState = ProcessState.NotStarted;
		private System.Windows.Forms.ProgressBar CheckProgressBar;
		private System.Windows.Forms.Button CloseButton;
		private System.Windows.Forms.TextBox ClassNameFilterEdit;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.CheckBox ErrorsOnlyClassesCheckbox;
		private System.Windows.Forms.LinkLabel MarkAllLinks;
		private System.Windows.Forms.LinkLabel UnmarkAllLinks;
		private System.Windows.Forms.LinkLabel ClearBrokenLinks;
		private DataApplication FApplication;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		public CheckDbForm()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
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
		
		#region Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.ErrorsByClassesTreeView = new System.Windows.Forms.TreeView();
			this.CheckDbButton = new System.Windows.Forms.LinkLabel();
			this.CheckAllClassesButton = new System.Windows.Forms.LinkLabel();
			this.UncheckAllClassesButton = new System.Windows.Forms.LinkLabel();
			this.CheckProgressBar = new System.Windows.Forms.ProgressBar();
			this.InfoLabel = new System.Windows.Forms.Label();
			this.CloseButton = new System.Windows.Forms.Button();
			this.ClassNameFilterEdit = new System.Windows.Forms.TextBox();
			this.label1 = new System.Windows.Forms.Label();
			this.ErrorsOnlyClassesCheckbox = new System.Windows.Forms.CheckBox();
			this.UnmarkAllLinks = new System.Windows.Forms.LinkLabel();
			this.ClearBrokenLinks = new System.Windows.Forms.LinkLabel();
			this.MarkAllLinks = new System.Windows.Forms.LinkLabel();
			this.SuspendLayout();
			// 
			// ErrorsByClassesTreeView
			// 
			this.ErrorsByClassesTreeView.Anchor = (((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right);
			this.ErrorsByClassesTreeView.CheckBoxes = true;
			this.ErrorsByClassesTreeView.HideSelection = false;
			this.ErrorsByClassesTreeView.ImageIndex = -1;
			this.ErrorsByClassesTreeView.Location = new System.Drawing.Point(8, 8);
			this.ErrorsByClassesTreeView.Name = "ErrorsByClassesTreeView";
			this.ErrorsByClassesTreeView.SelectedImageIndex = -1;
			this.ErrorsByClassesTreeView.Size = new System.Drawing.Size(520, 352);
			this.ErrorsByClassesTreeView.TabIndex = 0;
			this.ErrorsByClassesTreeView.AfterCheck += new System.Windows.Forms.TreeViewEventHandler(this.ErrorsByClassesTreeView_AfterCheck);
			this.ErrorsByClassesTreeView.DoubleClick += new System.EventHandler(this.ErrorsByClassesTreeView_DoubleClick);
			// 
			// CheckDbButton
			// 
			this.CheckDbButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.CheckDbButton.AutoSize = true;
			this.CheckDbButton.Location = new System.Drawing.Point(176, 400);
			this.CheckDbButton.Name = "CheckDbButton";
			this.CheckDbButton.Size = new System.Drawing.Size(61, 16);
			this.CheckDbButton.TabIndex = 3;
			this.CheckDbButton.TabStop = true;
			this.CheckDbButton.Text = "Проверить";
			this.CheckDbButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.CheckDbButton_LinkClicked);
			// 
			// CheckAllClassesButton
			// 
			this.CheckAllClassesButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.CheckAllClassesButton.AutoSize = true;
			this.CheckAllClassesButton.Location = new System.Drawing.Point(176, 368);
			this.CheckAllClassesButton.Name = "CheckAllClassesButton";
			this.CheckAllClassesButton.Size = new System.Drawing.Size(118, 16);
			this.CheckAllClassesButton.TabIndex = 3;
			this.CheckAllClassesButton.TabStop = true;
			this.CheckAllClassesButton.Text = "Пометить все классы";
			this.CheckAllClassesButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.CheckAllButton_LinkClicked);
			// 
			// UncheckAllClassesButton
			// 
			this.UncheckAllClassesButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.UncheckAllClassesButton.AutoSize = true;
			this.UncheckAllClassesButton.Location = new System.Drawing.Point(176, 384);
			this.UncheckAllClassesButton.Name = "UncheckAllClassesButton";
			this.UncheckAllClassesButton.Size = new System.Drawing.Size(169, 16);
			this.UncheckAllClassesButton.TabIndex = 3;
			this.UncheckAllClassesButton.TabStop = true;
			this.UncheckAllClassesButton.Text = "Снять пометку со всех классов";
			this.UncheckAllClassesButton.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.UncheckAllButton_LinkClicked);
			// 
			// CheckProgressBar
			// 
			this.CheckProgressBar.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right);
			this.CheckProgressBar.Location = new System.Drawing.Point(8, 464);
			this.CheckProgressBar.Name = "CheckProgressBar";
			this.CheckProgressBar.Size = new System.Drawing.Size(520, 16);
			this.CheckProgressBar.Step = 1;
			this.CheckProgressBar.TabIndex = 4;
			this.CheckProgressBar.Visible = false;
			// 
			// InfoLabel
			// 
			this.InfoLabel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.InfoLabel.AutoSize = true;
			this.InfoLabel.Location = new System.Drawing.Point(8, 448);
			this.InfoLabel.Name = "InfoLabel";
			this.InfoLabel.Size = new System.Drawing.Size(50, 16);
			this.InfoLabel.TabIndex = 5;
			this.InfoLabel.Text = "infoLabel";
			this.InfoLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			this.InfoLabel.Visible = false;
			// 
			// CloseButton
			// 
			this.CloseButton.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.CloseButton.Location = new System.Drawing.Point(456, 440);
			this.CloseButton.Name = "CloseButton";
			this.CloseButton.TabIndex = 6;
			this.CloseButton.Text = "Закрыть";
			this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
			// 
			// ClassNameFilterEdit
			// 
			this.ClassNameFilterEdit.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.ClassNameFilterEdit.Location = new System.Drawing.Point(56, 368);
			this.ClassNameFilterEdit.Name = "ClassNameFilterEdit";
			this.ClassNameFilterEdit.Size = new System.Drawing.Size(112, 20);
			this.ClassNameFilterEdit.TabIndex = 7;
			this.ClassNameFilterEdit.Text = "";
			this.ClassNameFilterEdit.TextChanged += new System.EventHandler(this.ClassNameFilterEdit_TextChanged);
			// 
			// label1
			// 
			this.label1.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(8, 368);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(39, 16);
			this.label1.TabIndex = 8;
			this.label1.Text = "Поиск:";
			// 
			// ErrorsOnlyClassesCheckbox
			// 
			this.ErrorsOnlyClassesCheckbox.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.ErrorsOnlyClassesCheckbox.Location = new System.Drawing.Point(8, 400);
			this.ErrorsOnlyClassesCheckbox.Name = "ErrorsOnlyClassesCheckbox";
			this.ErrorsOnlyClassesCheckbox.Size = new System.Drawing.Size(168, 16);
			this.ErrorsOnlyClassesCheckbox.TabIndex = 9;
			this.ErrorsOnlyClassesCheckbox.Text = "Только классы с ошибками";
			this.ErrorsOnlyClassesCheckbox.CheckedChanged += new System.EventHandler(this.ErrorsOnlyClassesCheckbox_CheckedChanged);
			// 
			// UnmarkAllLinks
			// 
			this.UnmarkAllLinks.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.UnmarkAllLinks.AutoSize = true;
			this.UnmarkAllLinks.Location = new System.Drawing.Point(352, 384);
			this.UnmarkAllLinks.Name = "UnmarkAllLinks";
			this.UnmarkAllLinks.Size = new System.Drawing.Size(165, 16);
			this.UnmarkAllLinks.TabIndex = 3;
			this.UnmarkAllLinks.TabStop = true;
			this.UnmarkAllLinks.Text = "Снять пометку со всех ссылок";
			this.UnmarkAllLinks.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.UnmarkAllLinks_LinkClicked);
			// 
			// ClearBrokenLinks
			// 
			this.ClearBrokenLinks.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.ClearBrokenLinks.AutoSize = true;
			this.ClearBrokenLinks.Location = new System.Drawing.Point(352, 400);
			this.ClearBrokenLinks.Name = "ClearBrokenLinks";
			this.ClearBrokenLinks.Size = new System.Drawing.Size(96, 16);
			this.ClearBrokenLinks.TabIndex = 3;
			this.ClearBrokenLinks.TabStop = true;
			this.ClearBrokenLinks.Text = "Обнулить ссылки";
			this.ClearBrokenLinks.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.ClearBrokenLinks_LinkClicked);
			// 
			// MarkAllLinks
			// 
			this.MarkAllLinks.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.MarkAllLinks.AutoSize = true;
			this.MarkAllLinks.Location = new System.Drawing.Point(352, 368);
			this.MarkAllLinks.Name = "MarkAllLinks";
			this.MarkAllLinks.Size = new System.Drawing.Size(118, 16);
			this.MarkAllLinks.TabIndex = 3;
			this.MarkAllLinks.TabStop = true;
			this.MarkAllLinks.Text = "Пометить все ссылки";
			this.MarkAllLinks.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.MarkAllLinks_LinkClicked);
			// 
			// CheckDbForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(536, 485);
			this.Controls.Add(this.ErrorsOnlyClassesCheckbox);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.ClassNameFilterEdit);
			this.Controls.Add(this.InfoLabel);
			this.Controls.Add(this.CheckDbButton);
			this.Controls.Add(this.CheckAllClassesButton);
			this.Controls.Add(this.UncheckAllClassesButton);
			this.Controls.Add(this.CloseButton);
			this.Controls.Add(this.CheckProgressBar);
			this.Controls.Add(this.ErrorsByClassesTreeView);
			this.Controls.Add(this.UnmarkAllLinks);
			this.Controls.Add(this.ClearBrokenLinks);
			this.Controls.Add(this.MarkAllLinks);
			this.Name = "CheckDbForm";
			this.Text = "Проверка целостности БД";
			this.ResumeLayout(false);

		}
		#endregion

		/// <summary>
		/// Rebuilds the whole tree from FErrors, so node check states are restored from the records
		/// instead of being kept in the nodes.
		/// </summary>
		private void RefreshTreeView()
		{
			ErrorsByClassesTreeView.BeginUpdate();
			try
			{
				ErrorsByClassesTreeView.Nodes.Clear();
				string sf = ClassNameFilterEdit.Text.Trim().ToLower();
				foreach (ClassErrors ce in FErrors)
				{
					MetadataClass c = ce.Class;
					BrokenLinkList l = ce.BrokenLinks;
					if ((l.Count == 0) && (this.ErrorsOnlyClassesCheckbox.Checked))
						continue;
					// The match is a case-insensitive substring test on the trimmed filter, so
					// "ord" matches a class named "Orders". An empty filter keeps every class.
					if ((sf.Length > 0) && (c.Name.ToLower().IndexOf(sf) < 0))
						continue;
					TreeNode n = ErrorsByClassesTreeView.Nodes.Add(c.Name);
					// Shows the name, the broken link count and the fixed selector count, for
					// example "Order (3, 0)".
					n.Text = String.Format("{0} ({1}, {2})", c.Name, l.Count, ce.FixedRefSelectors);
					n.Checked = ce.Checked;
					n.Tag = ce;
					// Above 1000 links, a single summary node stands for all of them. Its mark
					// mirrors entry 0, and AfterCheck copies a change on it to every entry.
					if (l.Count > 1000)	// too many items to show
						n.Nodes.Add(String.Format("Некорретных ссылок {0}", l.Count)).Checked = ce.BrokenLinkChecks[0];
					else
					{
						for (int i = 0; i < l.Count; ++i)
						{
							BrokenLink bl = l[i];
							// A link whose referenced class is null is shown with an empty class
							// name.
							string refClassName = (bl.RefClass == null ? String.Empty : bl.RefClass.Name);
							string sBlItem = String.Format("{0}.{1} -> {2}.{3}", bl.Id, bl.Association.Property.Name, refClassName, bl.RefId);
							TreeNode blNode = n.Nodes.Add(sBlItem);
							blNode.Tag = bl;
							blNode.Checked = ce.BrokenLinkChecks[i];
						}
					}
				}
			}
			finally
			{
				ErrorsByClassesTreeView.EndUpdate();
			}
		}


		/// <summary>
		/// When app is null, FErrors is emptied but the tree is not redrawn.
		/// </summary>
		public void SetApplication(DataApplication app)
		{
			FApplication = app;
			FErrors.Clear();
			if (FApplication != null)
			{
				foreach (MetadataClass c in FApplication.Metadata.Classes)
					FErrors.Add(new ClassErrors(c));
				RefreshTreeView();
			}
		}

		private ArrayList GetCheckedClassErrors()
		{
			ArrayList checkedErrors = new ArrayList();
			foreach (ClassErrors ce in FErrors)
				if (ce.Checked)
					checkedErrors.Add(ce);
			return checkedErrors;
		}

		private void BeginProcess(ProcessState state, int progressMax)
		{
			FProcessState = state;
			CheckProgressBar.Value = 0;
			CheckProgressBar.Maximum = progressMax;
			CheckProgressBar.Show();
			InfoLabel.Text = String.Empty;
			InfoLabel.Show();
			CloseButton.Text = "Остановить";
			CheckAllClassesButton.Enabled = false;
			UncheckAllClassesButton.Enabled = false;
			CheckDbButton.Enabled = false;
			MarkAllLinks.Enabled = false;
			UnmarkAllLinks.Enabled = false;
			ClearBrokenLinks.Enabled = false;
		}

		private void EndProcess()
		{
			FProcessState = ProcessState.NotStarted;
			CheckProgressBar.Hide();
			InfoLabel.Hide();
			CloseButton.Text = "Закрыть";
			CheckAllClassesButton.Enabled = true;
			UncheckAllClassesButton.Enabled = true;
			CheckDbButton.Enabled = true;
			MarkAllLinks.Enabled = true;
			UnmarkAllLinks.Enabled = true;
			ClearBrokenLinks.Enabled = true;
		}

		private void CheckDbButton_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			DbRecoverer rec = new DbRecoverer(FApplication);
			
			ArrayList checkedErrors = GetCheckedClassErrors();

			// The progress maximum is the number of marked classes, and each class handled adds
			// one step.
			BeginProcess(ProcessState.Checking, checkedErrors.Count);
			try
			{
				foreach (ClassErrors ce in checkedErrors)
				{
					InfoLabel.Text = ce.Class.Name;
					// Lets queued clicks, such as the close button, run. A cancel takes effect
					// before the next class, never in the middle of one.
					Application.DoEvents();
					if (FProcessState == ProcessState.Canceling)
						break;
					// The list is cleared first so that results from an earlier check do not pile
					// up. Changing its count also resets the link marks the next time they are
					// read.
					ce.BrokenLinks.Clear();
					rec.Check(ce.Class, ce.BrokenLinks, true, out ce.FixedRefSelectors);
					CheckProgressBar.PerformStep();
				}
			}
			finally
			{
				// This runs in finally, so the controls are restored and the tree redrawn even if
				// a check throws.
				EndProcess();
				RefreshTreeView();
			}
		}

		private void CheckAllButton_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Only nodes visible under the current filters are changed. Hidden classes keep their
			// marks.
			foreach (TreeNode n in ErrorsByClassesTreeView.Nodes)
				(n.Tag as ClassErrors).Checked = true;
			RefreshTreeView();
		}

		private void UncheckAllButton_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			foreach (TreeNode n in ErrorsByClassesTreeView.Nodes)
				(n.Tag as ClassErrors).Checked = false;
			RefreshTreeView();
		}

		private void CloseButton_Click(object sender, System.EventArgs e)
		{
			// In the Canceling state, a click does nothing until the loop notices and ends.
			switch (FProcessState)
			{
				case ProcessState.NotStarted:
					Close();
					break;
				case ProcessState.Checking:
				case ProcessState.Repairing:
					if (MessageBox.Show("Остановить процесс. Вы уверены?", "Процесс", MessageBoxButtons.OKCancel) == DialogResult.OK)
						FProcessState = ProcessState.Canceling;
					break;
			}
		}

		private void ClassNameFilterEdit_TextChanged(object sender, System.EventArgs e)
		{
			RefreshTreeView();
		}

		private void ErrorsOnlyClassesCheckbox_CheckedChanged(object sender, System.EventArgs e)
		{
			RefreshTreeView();
		}

		/// <summary>
		/// The node kind is told apart by its Tag. A ClassErrors tag means a class node, and a
		/// BrokenLink tag means a link node. A node with neither tag under a class node is the
		/// summary node, which sets all link marks at once.
		/// </summary>
		private void ErrorsByClassesTreeView_AfterCheck(object sender, System.Windows.Forms.TreeViewEventArgs e)
		{
			ClassErrors ce = e.Node.Tag as ClassErrors;
			if (ce != null)
			{
				ce.Checked = e.Node.Checked;
				return;
			}
			BrokenLink bl = e.Node.Tag as BrokenLink;
			if (bl != null)
			{
				ce = e.Node.Parent.Tag as ClassErrors;
				// IndexOf maps the node back to its position, since the mark array runs parallel
				// to BrokenLinks.
				ce.BrokenLinkChecks[ce.BrokenLinks.IndexOf(bl)] = e.Node.Checked;
				return;
			}
			if ((e.Node.Parent != null) && (e.Node.Parent.Tag is ClassErrors))
			{
				ce = e.Node.Parent.Tag as ClassErrors;
				for (int i = 0; i < ce.BrokenLinks.Count; ++i)
					ce.BrokenLinkChecks[i] = e.Node.Checked;
			}
		}

		private void ErrorsByClassesTreeView_DoubleClick(object sender, System.EventArgs e)
		{
			TreeNode n = ErrorsByClassesTreeView.SelectedNode;
			if (n == null)
				return;
			BrokenLink bl = n.Tag as BrokenLink;
			if (bl == null)
				return;
			
			// Opens the object form of the link's source object in a browser, built from the
			// application URL setting, the association's class name and the object id.
			System.Diagnostics.Process iep = new System.Diagnostics.Process();
			iep.StartInfo.FileName = @"iexplore.exe";
			iep.StartInfo.Arguments = String.Format("http://localhost/{0}/obnodex/object_data_form.asp?class={1}&id={2}", FApplication.Settings.Url, bl.Association.Class.Name, bl.Id);
			iep.Start();
		}

		private void MarkAllLinks_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			// Only marked classes are affected, including those hidden by the filters.
			foreach (ClassErrors ce in FErrors)
			{
				if (!ce.Checked)
					continue;
				for (int i = 0; i < ce.BrokenLinks.Count; ++i)
					ce.BrokenLinkChecks[i] = true;
			}
			RefreshTreeView();
		}

		private void UnmarkAllLinks_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			foreach (ClassErrors ce in FErrors)
			{
				if (!ce.Checked)
					continue;
				for (int i = 0; i < ce.BrokenLinks.Count; ++i)
					ce.BrokenLinkChecks[i] = false;
			}
			RefreshTreeView();
		}

		private void ClearBrokenLinks_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e)
		{
			DbRecoverer rec = new DbRecoverer(FApplication);
			
			ArrayList checkedErrors = GetCheckedClassErrors();

			BeginProcess(ProcessState.Repairing, checkedErrors.Count);
			try
			{
				BrokenLinkList bll = new BrokenLinkList();
				foreach (ClassErrors ce in checkedErrors)
				{
					InfoLabel.Text = ce.Class.Name;
					Application.DoEvents();
					if (FProcessState == ProcessState.Canceling)
						break;
					// The reused list is refilled with just the marked links of this class, and
					// the null-setting call is skipped when none are marked.
					bll.Clear();				
					for (int i = 0; i < ce.BrokenLinks.Count; ++i)
						if (ce.BrokenLinkChecks[i])
							bll.Add(ce.BrokenLinks[i]);
					if (bll.Count > 0)	
						rec.SetBrokenAssociationToNull(bll);
					CheckProgressBar.PerformStep();
				}
			}
			finally
			{
				EndProcess();
				RefreshTreeView();
			}
		}
	}
}
