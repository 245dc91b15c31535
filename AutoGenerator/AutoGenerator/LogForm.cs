/*
 * Base window for long-running tools: a read-only log fills the client area above a bottom panel
 * with an action button and a close button. The subclass supplies the action button's caption and
 * its handler.
 */
using System.Windows.Forms;

namespace AutoGenerator
{
	/// <summary>Окно менеджера приложений с журналом хода работы, кнопкой действия и кнопкой "Закрыть".</summary>
	public class LogForm : Form
	{
		/// <summary>
		/// Protected so subclasses can write to the log and wire the action button.
		/// </summary>
		protected readonly TextBox LogEdit = new TextBox();
		protected readonly Button ActionButton = new Button();
		protected readonly Button CloseButton = new Button();

		protected LogForm(string actionCaption, string caption)
		{
			Panel buttons = new Panel();
			SuspendLayout();
			LogEdit.Multiline = true;
			LogEdit.ReadOnly = true;
			LogEdit.ScrollBars = ScrollBars.Both;
			LogEdit.WordWrap = false;
			LogEdit.Dock = DockStyle.Fill;
			ActionButton.Text = actionCaption;
			ActionButton.Size = new System.Drawing.Size(110, 23);
			ActionButton.Location = new System.Drawing.Point(8, 8);
			CloseButton.Text = "Закрыть";
			CloseButton.Size = new System.Drawing.Size(90, 23);
			CloseButton.Location = new System.Drawing.Point(126, 8);
			// Together with CancelButton below, Escape closes the window.
			CloseButton.DialogResult = DialogResult.Cancel;
			CloseButton.Click += delegate { Close(); };
			buttons.Dock = DockStyle.Bottom;
			buttons.Height = 39;
			buttons.Controls.Add(ActionButton);
			buttons.Controls.Add(CloseButton);
			Controls.Add(LogEdit);
			Controls.Add(buttons);
			CancelButton = CloseButton;
			ClientSize = new System.Drawing.Size(560, 320);
			StartPosition = FormStartPosition.CenterScreen;
			Text = caption;
			ResumeLayout(false);
		}

		/// <summary>
		/// Each call appends one CRLF-terminated line.
		/// </summary>
		protected void Log(string text)
		{
			LogEdit.AppendText(text + "\r\n");
		}
	}
}
