/*
 * Runs the initial fill of history tables for one application from a log window; SetApplication
 * must be called before the button is pressed.
 */
using System;
using System.Windows.Forms;
using ObnoDexHistory;
using Sydaza.ObnoDex.Runtime;

namespace AutoGenerator
{
	/// <summary>Первичное заполнение исторических таблиц: HistoryUtils.InitHistoryTables с журналом хода работы.</summary>
	public class InitHistoryTables : LogForm
	{
		private DataApplication FApplication;

		public InitHistoryTables() : base("Заполнить", "Первичное заполнение исторических данных")
		{
			ActionButton.Click += StartButton_Click;
		}

		public void SetApplication(DataApplication app)
		{
			FApplication = app;
			Text = "Первичное заполнение исторических данных: " + app.Id;
		}

		private void StartButton_Click(object sender, EventArgs e)
		{
			// Both buttons stay disabled during the run, so it cannot be restarted or the window
			// closed midway.
			ActionButton.Enabled = CloseButton.Enabled = false;
			Cursor = Cursors.WaitCursor;
			try
			{
				// исторические метаданные могли быть только что созданы ("4."): приложение читается заново
				FApplication.Reload();
				HistoryUtils.InitHistoryTables(FApplication, delegate(string message)
				{
					Log(message);
					// The work runs on the UI thread; DoEvents lets each logged line paint as it
					// arrives.
					Application.DoEvents();
				});
				Log("Готово.");
			}
			catch (Exception error)
			{
				Log("Ошибка: " + error.Message);
			}
			finally
			{
				Cursor = Cursors.Default;
				ActionButton.Enabled = CloseButton.Enabled = true;
			}
		}
	}
}
