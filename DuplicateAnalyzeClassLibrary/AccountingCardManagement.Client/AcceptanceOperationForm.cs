/*
 * Fixed-size, non-closable dialog centred on the screen that shows an operation's text and
 * progress. Callers drive it through the public InformationLabel and progressBar1 fields, since
 * the form sets no text or value on them itself.
 */
using System.Drawing;
using System.Windows.Forms;

namespace AccountingCardManagement.Client {
  /// <summary>
  /// Окно длительной операции (LongOperation): текст операции и индикатор хода.
  /// </summary>
  public class AcceptanceOperationForm : Form {
    public readonly Label InformationLabel = new Label();
    public readonly ProgressBar progressBar1 = new ProgressBar();

    public AcceptanceOperationForm() {
      Text = "Выполнение операции";
      FormBorderStyle = FormBorderStyle.FixedDialog;
      StartPosition = FormStartPosition.CenterScreen;
      ControlBox = false;
      ShowInTaskbar = false;
      // The 400x70 client area fits both 380-pixel-wide controls with a 10-pixel margin at each
      // side, with the bar 8 pixels below the label.
      ClientSize = new Size(400, 70);
      InformationLabel.SetBounds(10, 10, 380, 20);
      progressBar1.SetBounds(10, 38, 380, 20);
      Controls.Add(InformationLabel);
      Controls.Add(progressBar1);
    }
  }
}
