using System;
using System.Windows.Forms;
using ObnoDexHistory;
using Sydaza.ObnoDex.Runtime;

namespace AutoGenerator
{
	/// <summary>Первичное заполнение исторических таблиц: HistoryUtils.InitHistoryTables с журналом хода работы.</summary>
	public class InitHistoryTables : Form
	{
		private DataApplication FApplication;
		private TextBox LogEdit;
		private Button StartButton;
		private Button CloseButton;

		public InitHistoryTables()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			LogEdit = new TextBox();
			StartButton = new Button();
			CloseButton = new Button();
			Panel buttons = new Panel();
			SuspendLayout();
			LogEdit.Multiline = true;
			LogEdit.ReadOnly = true;
			LogEdit.ScrollBars = ScrollBars.Both;
			LogEdit.WordWrap = false;
			LogEdit.Dock = DockStyle.Fill;
			StartButton.Text = "Заполнить";
			StartButton.Size = new System.Drawing.Size(110, 23);
			StartButton.Location = new System.Drawing.Point(8, 8);
			StartButton.Click += StartButton_Click;
			CloseButton.Text = "Закрыть";
			CloseButton.Size = new System.Drawing.Size(90, 23);
			CloseButton.Location = new System.Drawing.Point(126, 8);
			CloseButton.DialogResult = DialogResult.Cancel;
			CloseButton.Click += delegate { Close(); };
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 39;
			buttons.Controls.Add(StartButton);
			buttons.Controls.Add(CloseButton);
			Controls.Add(LogEdit);
			Controls.Add(buttons);
			CancelButton = CloseButton;
			ClientSize = new System.Drawing.Size(560, 320);
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Первичное заполнение исторических данных";
			ResumeLayout(false);
		}

		public void SetApplication(DataApplication app)
		{
			FApplication = app;
			Text = "Первичное заполнение исторических данных: " + app.Id;
		}

		private void StartButton_Click(object sender, EventArgs e)
		{
			StartButton.Enabled = CloseButton.Enabled = false;
			Cursor = Cursors.WaitCursor;
			try
			{
				// исторические метаданные могли быть только что созданы ("4."): приложение читается заново
				FApplication.Reload();
				HistoryUtils.InitHistoryTables(FApplication, delegate(string message)
				{
					LogEdit.AppendText(message + "\r\n");
					Application.DoEvents();
				});
				LogEdit.AppendText("Готово.\r\n");
			}
			catch (Exception error)
			{
				LogEdit.AppendText("Ошибка: " + error.Message + "\r\n");
			}
			finally
			{
				Cursor = Cursors.Default;
				StartButton.Enabled = CloseButton.Enabled = true;
			}
		}
	}
}
