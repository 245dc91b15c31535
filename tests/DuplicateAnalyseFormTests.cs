/*
 * Drives the duplicate-removal tool's WinForms forms without clicks. Get and Set reach private
 * fields by name, and Invoke calls a private event handler with a null sender and EventArgs.Empty.
 * A handler that opens a modal window blocks the call until the window closes, so DialogAnswers
 * answers it from a timer running on the same UI thread. Commits are made to fail at chosen steps
 * by renaming a table through a second connection to the same database file.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DuplicateAnalyze;
using DuplicateAnalyzeClassLibrary;
using MyNamespace;
using Sydaza.InDbs;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 002: the forms of the duplicate-removal tool, driven through their handlers; message boxes and file dialogs are
    // answered by a timer, as a user would.
    public class DuplicateAnalyseFormTests
    {
        [Fact]
        public void FilterSkipsItemWithoutDisplayText()
        {
            // The lookup filter matches case-insensitively ("бе" finds "Бета") and drops the null
            // item instead of failing on it.
            FilterEdit edit = new FilterEdit();
            edit.Properties.LookupObjects = new ArrayList { "Альфа", null, "Бета" };
            FilterLookupForm lookup = new FilterLookupForm(edit);
            lookup.SetFilter("бе");
            Assert.Equal(new[] { "Бета" }, ((ListBox)lookup.ListControl).Items.Cast<object>().Select(item => item.ToString()));
        }

        // A class without object views: analyse and save the configuration with no view chosen.
        [Fact]
        public void ClassWithoutViewsIsAnalysedAndSaved()
        {
            SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            MainForm form = new MainForm();
            // The application is put straight into the form's field instead of going through the
            // form's own loading.
            Set(form, "FApplication", app);
            // Choosing a class fills the properties tree; each node's text ends with the property
            // name in parentheses.
            Get<FilterEdit>(form, "FClassComboBox").SelectedObject = app.Metadata.Classes.Need("Sample/OrderLine");
            TreeNode product = Get<TreeView>(form, "FPropertiesTreeView").Nodes.Cast<TreeNode>().Single(node => node.Text.EndsWith("(Product)"));
            product.Checked = true;

            Invoke(form, "AnalyseButton_Click");
            Assert.Equal("Анализ завершен - дубликатов не найдено", Get<StatusBar>(form, "FStatusBar").Text);

            // A unique temporary path, typed by DialogAnswers into the save dialog's editable
            // combo box.
            string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".scf");
            using (new DialogAnswers(config, null))
                Invoke(form, "SaveConfigButton_Click");
            // With no view chosen, the configuration still writes an object-view attribute, with
            // an empty value.
            Assert.Contains("<class name=\"Sample/OrderLine\" object-view=\"\"", File.ReadAllText(config));
        }

        // Preparing the groups fails, then merging them fails (a table of the database missing for a while): nothing is
        // written and the window stays; then a group is merged, the re-search shows the other, and the closed window
        // no longer answers the idle event.
        [Fact]
        public void CommitStopsAtFailureAndClosedFormLeavesIdle()
        {
            string folder = SampleApp.Copy();
            DataApplication app = new DataApplication(SampleApp.Id);
            using (DataSession session = app.CreateSession())
            {
                // Two pairs: one equal only when case is ignored, one equal exactly. Grouping by
                // Name gives two groups, and merging one Бета removes one of the four rows.
                foreach (string name in new[] { "Альфа", "альфа", "Бета", "Бета" })
                    session["Sample/Customer"].AddNew().SetString("Name", name);
                session.Commit();
            }
            using (DataSession session = app.CreateSession())
            using (InDbDatabase other = new InDbDatabase("Data Source=" + Path.Combine(folder, "sample.db")))
            {
                MetadataClass customer = app.Metadata.Classes.Need("Sample/Customer");
                SearchCriteria criteria = new SearchCriteria(customer);
                criteria.Properties.Add(customer.Properties.Need("Name"));
                List<DataTreeList> groups = new DuplicateAnalyzer().LoadGroupedDataObjects(session, criteria, p => { });
                ShowForm form = new ShowForm(session, criteria, "default", groups, false, true, true);
                form.Show();
                // Marks every group for commit.
                Get<CheckBox>(form, "SelectAllCheckBox").Checked = true;
                TopLevelList rows = Get<TopLevelList>(form, "TopLevelList");

                // The etalon is chosen by the links (the copies tie), which are read from the orders.
                Assert.Equal(new[] { "", "Произошла ошибка" }, CommitWithout(form, other, "Sample_Order"));
                Assert.True(form.Visible);

                // Fixing the etalon of each row by hand means the links are not read again, so the
                // next failure comes from merging the customers.
                foreach (TopLevelRow row in rows)
                    row.SetEtalon(0);
                Assert.Equal(new[] { "", "Произошла ошибка" }, CommitWithout(form, other, "Sample_Customer"));
                Assert.True(form.Visible);

                // The Альфа group is left out, and with re-search on, the list afterwards holds
                // only that group; the Бета merge leaves 3 customers, checked at the end.
                rows.Single(row => row.Values[0].ToLower() == "альфа").IsToCommit = false;
                Get<ToolStripMenuItem>(form, "ПроизводитьПерепоискДубликатовToolStripMenuItem").Checked = true;
                using (new DialogAnswers(null, null))
                    Invoke(form, "CommitButton_Click");
                Assert.Equal("альфа", Get<TopLevelList>(form, "TopLevelList").Single().Values[0].ToLower());

                // After Close, Idle is raised with the button forced on; it stays on, so the
                // closed form no longer handles Idle.
                form.Close();
                Button commit = Get<Button>(form, "CommitButton");
                commit.Enabled = true;
                Application.RaiseIdle(EventArgs.Empty);
                Assert.True(commit.Enabled);
            }
            using (DataSession session = app.CreateSession())
                Assert.Equal(3, session["Sample/Customer"].Query("").Count);
        }

        // Presses "Применить изменения" while the table is renamed; the first error message puts it back.
        private static List<string> CommitWithout(ShowForm form, InDbDatabase other, string table)
        {
            // The table is renamed before the commit; the onError callback renames it back when
            // the error box appears, so later steps find it again.
            other.Execute("ALTER TABLE [" + table + "] RENAME TO [" + table + "_]");
            using (DialogAnswers answers = new DialogAnswers(null, () => other.Execute("ALTER TABLE [" + table + "_] RENAME TO [" + table + "]")))
            {
                Invoke(form, "CommitButton_Click");
                return answers.Captions;
            }
        }

        // Answers each modal window as a user would: a file dialog gets the file name, a message box "Yes" or "OK";
        // onError runs at the first error message.
        private class DialogAnswers : IDisposable
        {
            public readonly List<string> Captions = new List<string>();
            /// <summary>
            /// A Windows Forms timer ticks on the UI thread, so it keeps firing inside the message
            /// loop of a modal window opened by the handler.
            /// </summary>
            private readonly Timer FTimer = new Timer { Interval = 50 };

            public DialogAnswers(string fileName, Action onError)
            {
                FTimer.Tick += (sender, e) =>
                {
                    // A snapshot via ToList, because clicking a button closes the window and
                    // changes Application.OpenForms.
                    foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(form => form.Modal).ToList())
                    {
                        Captions.Add(dialog.Text);
                        if (dialog.Text == "Произошла ошибка" && onError != null)
                        {
                            onError();
                            // Cleared so the table is restored only once, at the first error box.
                            onError = null;
                        }
                        // Editable combo boxes get the file name; with fileName null, they are set
                        // to null.
                        foreach (ComboBox name in dialog.Controls.OfType<ComboBox>().Where(box => box.DropDownStyle == ComboBoxStyle.DropDown))
                            name.Text = fileName;
                        // Presses the first button whose text is Save, Yes or OK, in control
                        // order; First throws if the window has none.
                        dialog.Controls.OfType<Button>().First(button => new[] { "Save", "Yes", "OK" }.Contains(button.Text)).PerformClick();
                    }
                };
                FTimer.Start();
            }

            public void Dispose()
            {
                FTimer.Dispose();
            }
        }

        private static T Get<T>(object target, string field)
        {
            // Looks only at the runtime type, so a private field declared on a base class is not
            // found.
            return (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).GetValue(target);
        }

        private static void Set(object target, string field, object value)
        {
            target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).SetValue(target, value);
        }

        private static void Invoke(object target, string handler)
        {
            try
            {
                // The handler gets a null sender; the handlers called here get no other arguments.
                target.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, new object[] { null, EventArgs.Empty });
            }
            catch (TargetInvocationException e)
            {
                // Rethrows the handler's own exception, so a test sees its real type instead of
                // TargetInvocationException.
                throw e.InnerException;
            }
        }
    }
}
