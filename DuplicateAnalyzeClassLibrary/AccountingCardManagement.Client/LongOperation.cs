/*
 * Shows one progress form for possibly nested long operations by counting Begin calls. Only the
 * outermost Begin disables the open forms and shows the form, and only the matching last End
 * restores the forms and closes it. The Text and progress setters write to the form and repaint it
 * at once, and do nothing while no form is shown.
 */
using System;
using System.Windows.Forms;

namespace AccountingCardManagement.Client {
  public class LongOperation {
    private static AcceptanceOperationForm FForm = null;
    private static int FDeep = 0;

    public static void Begin() {
      FDeep++;
      if (FDeep == 1) {
        // Forms are disabled before the progress form is created, so the new form is not among the
        // open forms that get disabled.
        OpenFormsDisabler.Disable();
        FForm = new AcceptanceOperationForm();
        FForm.Show();
      }
    }

    public static void Begin(string information) {
      Begin();
      Text = information;
    }

    public static void End() {
      // An inner End only lowers the count; the outermost End, or an extra End at depth zero,
      // resets the count to zero.
      if (FDeep > 1) {
        FDeep--;
        return;
      }
      FDeep = 0;
      if (FForm != null) {
        OpenFormsDisabler.Restore();
        FForm.Close();
        FForm = null;
      }
    }

    public static string Text {
      get { return FForm != null ? FForm.InformationLabel.Text : String.Empty; }
      set {
        if (FForm != null) {
          FForm.InformationLabel.Text = value;
          FForm.InformationLabel.Update();
        }
      }
    }

    public static int ProgressStatusInPersents {
      get { return FForm != null ? FForm.progressBar1.Value : 0; }
      set {
        if (FForm != null) {
          FForm.progressBar1.Value = value;
          FForm.progressBar1.Update();
        }
      }
    }
  }
}
