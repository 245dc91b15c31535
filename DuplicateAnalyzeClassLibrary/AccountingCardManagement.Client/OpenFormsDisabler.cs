/*
 * Disables every open form and its MDI children, recursively, recording each form's previous
 * Enabled value in two parallel lists. Restore writes those values back in reverse order and
 * clears the lists. While FForms is non-null, further Disable calls are ignored until Restore
 * runs.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace AccountingCardManagement.Client {
  public class OpenFormsDisabler {
    private static List<Form> FForms;
    private static List<bool> FFormEnableFlags;

    private static void DisableForm(Form form) {
      // Skips a form already recorded, for example an MDI child reached both through its parent
      // and through Application.OpenForms.
      if (FForms.Contains(form))
        return;

      DisableMdiChildren(form.MdiChildren);
      FForms.Add(form);
      FFormEnableFlags.Add(form.Enabled);
      form.Enabled = false;
    }

    private static void DisableMdiChildren(Form[] forms) {
      foreach (var f in forms) {
        DisableForm(f);
      }
    }

    public static void Disable() {
      if (FForms != null)
        return;

      FForms = new List<Form>();
      FFormEnableFlags = new List<bool>();

      foreach (Form form in Application.OpenForms) {
        DisableForm(form);
      }
    }

    public static void Restore() {
      if (FForms == null)
        return;

      for (int i = FForms.Count - 1; i >= 0; i--) {
        FForms[i].Enabled = FFormEnableFlags[i];
      }
      FForms = null;
      FFormEnableFlags = null;
    }
  }
}
