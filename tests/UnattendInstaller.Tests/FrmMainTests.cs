using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UnattendInstaller.Tests {
    /// <summary>
    /// What the main form does, as its events run it.
    /// </summary>
    public class FrmMainTests {
        /// <summary>
        /// CodeBase is the folder the test assembly was built into, even under shadow copying,
        /// which is where Database.xml and the setups folder sit.
        /// </summary>
        private static readonly string _testDir = Path.GetDirectoryName(new Uri(typeof(FrmMainTests).Assembly.CodeBase).LocalPath);
        /// <summary>
        /// xUnit creates a new class instance for each test, so each test gets its own fresh
        /// folder.
        /// </summary>
        private readonly string _tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        [Fact]
        public void StartOpensTheMainWindow() {
            using (FrmMain form = Open()) {
                Assert.Contains(form.Controls.OfType<Button>(), button => button.Text == "BROWSE!");
                Assert.Contains(form.Controls.OfType<Label>(), label => label.Text.StartsWith("Unattended Installer for your setup.exe files!"));
                Assert.Equal(new Size(1, 1), form.Icon.Size);
            }
        }

        [Fact]
        public void AddListsKnownAndUnknownFilesAndRefusesMistakes() {
            using (FrmMain form = Open()) {
                string unknown = Copy("unknown"), text = Write("notes.txt");
                Browse(form, unknown, text);
                Assert.False(Get<Button>(form, "_btnInstall").Enabled);
                // Both files are skipped, so nothing is installable and the install button stays
                // disabled.
                Assert.Equal("0 application(s) will be installed, 2 skipped.", Get<Label>(form, "lbl_info").Text);

                string sevenZip = Copy("7zip"), adobe = Copy("adobe"), msi = Write("setup.msi");
                // The already listed unknown path is added again here but gets no second row, and
                // the MSI gets no row at all, only the message box.
                List<string> boxes = WithBoxesClosed(() => Browse(form, sevenZip, adobe, unknown, msi));
                Assert.Equal(new[] { "Sorry! we are not supporting MSI Packages in this release!" }, boxes);
                // The columns are name, version, status, support, path and switches, and earlier
                // rows keep their place at the top.
                Assert.Equal(new[] {
                    "Unknown Setup|1.0.0.0|Skipped|NO|" + unknown + "|UNKNOWN",
                    "Unknown||Skipped|NO|" + text + "|UNKNOWN",
                    "7-Zip 19.00 Setup|19.0.0.0|Pending|YES|" + sevenZip + "|/S",
                    "Adobe® Reader XI Setup|11.0.0.0|Pending|YES|" + adobe + "|/sAll /rs"
                }, Rows(form));
                Assert.True(Get<Button>(form, "_btnInstall").Enabled);
                // Two pending rows and two skipped rows give the counts 2 and 2.
                Assert.Equal("2 application(s) will be installed, 2 skipped.", Get<Label>(form, "lbl_info").Text);
            }
        }

        [Fact]
        public void DetailsShowsTheSelectedRow() {
            using (FrmMain form = Open()) {
                string text = Write("notes.txt");
                Browse(form, Copy("7zip"), text);
                Get<ListView>(form, "_lstItems").Items[1].Selected = true;
                Get<ToolStripMenuItem>(form, "TSMItem_details").PerformClick();
                // Because PerformClick returned while the dialog is still open, the details form
                // must be shown without blocking, so it is looked up in OpenForms.
                using (frmDetails details = Application.OpenForms.OfType<frmDetails>().Single()) {
                    List<string> shown = details.Controls.Cast<Control>().Select(control => control.Text).ToList();
                    // The order follows frmDetails' Controls.Add order. The version is empty
                    // because the text file's row has no version.
                    Assert.Equal(new[] { "Application :", "Unknown", "Version :", "", "Support ? :", "NO", "Path :", text }, shown);
                }
            }
        }

        [Fact]
        public void RemoveTakesTheRowOffAndFreesItsPath() {
            using (FrmMain form = Open()) {
                string sevenZip = Copy("7zip"), text = Write("notes.txt");
                Browse(form, sevenZip, text);
                Get<ListView>(form, "_lstItems").Items[0].Selected = true;
                Get<ToolStripMenuItem>(form, "TSMItem_remove").PerformClick();
                Assert.Equal(new[] { "Unknown||Skipped|NO|" + text + "|UNKNOWN" }, Rows(form));
                // Adding the removed path again gives a second row, so removing a row also stops
                // its path counting as already listed.
                Browse(form, sevenZip);
                Assert.Equal(2, Rows(form).Count);
            }
        }

        [Fact]
        public void InstallAllRunsTheSupportedSetupsOneAfterAnother() {
            using (FrmMain form = Open()) {
                string gone = Copy("notepad"), sevenZip = Copy("7zip"), text = Write("notes.txt"), adobe = Copy("adobe");
                Browse(form, gone, sevenZip, text, adobe);
                // The file is deleted after it was listed, so at install time its row's setup is
                // missing. It stays Pending and causes the first message box.
                File.Delete(gone);
                Button install = Get<Button>(form, "_btnInstall");
                var writers = new List<Thread>();
                // Records the thread behind each info label change, so the test can check that the
                // install updates the label from the UI thread.
                Get<Label>(form, "lbl_info").TextChanged += (sender, e) => writers.Add(Thread.CurrentThread);
                List<string> boxes = WithBoxesClosed(() => {
                    install.PerformClick();
                    // The button reading "Exit" marks the end of the install. The message boxes
                    // appear while this pumps, and the closer thread answers them.
                    Pump(() => install.Text == "Exit");
                });
                // The stub setup writes its arguments to its own path plus ".log", so the log
                // shows which switches it was run with.
                Assert.Equal("/S", File.ReadAllText(sevenZip + ".log"));
                Assert.Equal("/sAll /rs", File.ReadAllText(adobe + ".log"));
                Assert.Equal(new[] { "Pending", "Done!", "Skipped", "Done!" },
                    Get<ListView>(form, "_lstItems").Items.Cast<ListViewItem>().Select(item => item.SubItems[2].Text));
                Assert.Equal(2, boxes.Count);
                Assert.EndsWith(Environment.NewLine + gone, boxes[0]);
                Assert.Equal("We Are DONE !", boxes[1]);
                Assert.Equal("Done !", Get<Label>(form, "lbl_info").Text);
                Assert.True(install.Enabled);
                Assert.All(writers, writer => Assert.Same(Thread.CurrentThread, writer));
            }
        }

        [Fact]
        public void ExitEndsTheMessageLoop() {
            using (FrmMain form = Open()) {
                Browse(form, Copy("7zip"));
                Button install = Get<Button>(form, "_btnInstall");
                // Setting the text directly reaches the Exit branch of the click without running
                // an install.
                install.Text = @"Exit";
                bool timedOut = false;
                // A one-shot guard that fires after 30 seconds and closes the form from the timer
                // thread. Application.Run then returns even if the click never ends the loop, and
                // timedOut fails the test.
                var guard = new System.Threading.Timer(state => {
                    timedOut = true;
                    form.BeginInvoke((MethodInvoker)form.Close);
                }, null, 30000, Timeout.Infinite);
                // Queued so the click runs only once Application.Run below is pumping messages.
                form.BeginInvoke((MethodInvoker)install.PerformClick);
                Application.Run(form);
                guard.Dispose();
                Assert.False(timedOut);
            }
        }

        #region Helpers

        /// <summary>
        /// Shows the main form as Program starts it, reading the Database.xml built beside the tests.
        /// </summary>
        private static FrmMain Open() {
            var form = new FrmMain();
            // Replaced before Show so the form uses the Database.xml built beside the tests.
            Set(form, "_databasepath", Path.Combine(_testDir, "Database.xml"));
            form.Show();
            return form;
        }

        /// <summary>
        /// Adds the paths as BtnBrowseClick does once the file dialog is answered.
        /// </summary>
        private static void Browse(FrmMain form, params string[] paths) {
            // Createcomps runs only on the first Browse for a form, guarded by the same flag the
            // form keeps.
            if (!Get<bool>(form, "_isinitiated")) {
                Call(form, "Createcomps");
                Set(form, "_isinitiated", true);
            }
            foreach (string path in paths) {
                Call(form, "AddApp", path);
            }
            // Analyse runs once after all the paths are added. It sets the install button's state
            // and the info label's counts.
            Call(form, "Analyse");
        }

        private static T Get<T>(FrmMain form, string name) {
            // A renamed field makes GetField return null, so the test throws a
            // NullReferenceException instead of reading the wrong member.
            return (T)typeof(FrmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Set(FrmMain form, string name, object value) {
            typeof(FrmMain).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, value);
        }

        private static void Call(FrmMain form, string name, params object[] args) {
            // Exceptions thrown inside the called method arrive wrapped in a
            // TargetInvocationException.
            typeof(FrmMain).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args);
        }

        private static List<string> Rows(FrmMain form) {
            return Get<ListView>(form, "_lstItems").Items.Cast<ListViewItem>()
                .Select(item => string.Join("|", item.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(sub => sub.Text)))
                .ToList();
        }

        /// <summary>
        /// Copies a stand-in setup built beside the tests into this test's folder.
        /// </summary>
        private string Copy(string setup) {
            string path = Path.Combine(_tempDir, setup + ".exe");
            // File.Copy does not overwrite, so copying the same setup twice in one test would
            // throw.
            File.Copy(Path.Combine(_testDir, "setups", setup + ".exe"), path);
            return path;
        }

        private string Write(string name) {
            string path = Path.Combine(_tempDir, name);
            // The content is not an executable, so the form can only list the file as unknown.
            File.WriteAllText(path, @"not a program");
            return path;
        }

        /// <summary>
        /// Runs the action on this thread while a second thread closes each message box it meets, and returns their texts.
        /// </summary>
        private static List<string> WithBoxesClosed(Action action) {
            var texts = new List<string>();
            var closed = new HashSet<Form>();
            bool done = false;
            var closer = new Thread(() => {
                while (!done) {
                    Form[] boxes;
                    try {
                        // Message boxes are picked out by their form type name. Enumerating
                        // OpenForms while the UI thread changes it throws
                        // InvalidOperationException, so the loop simply tries again.
                        boxes = Application.OpenForms.Cast<Form>().Where(form => form.GetType().Name == "MessageBoxForm").ToArray();
                    } catch (InvalidOperationException) {
                        continue;
                    }
                    // A box is closed only once its handle exists and it is visible, because
                    // Invoke needs a handle. The closed set keeps a box that is still closing from
                    // being recorded twice.
                    foreach (Form box in boxes.Where(box => box.IsHandleCreated && box.Visible && !closed.Contains(box))) {
                        texts.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                        closed.Add(box);
                        // Invoke runs Close on the box's own thread and waits for it, which ends
                        // that box's modal loop.
                        box.Invoke((MethodInvoker)box.Close);
                    }
                    Thread.Sleep(20);
                }
            });
            closer.Start();
            try {
                action();
            } finally {
                // This runs even if the action throws, so the closer always stops. The Join also
                // means every text is recorded before the list is returned.
                done = true;
                closer.Join();
            }
            return texts;
        }

        /// <summary>
        /// Handles this thread's window messages until the condition holds, for 30 seconds at most.
        /// </summary>
        private static void Pump(Func<bool> until) {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!until() && DateTime.Now < end) {
                // DoEvents handles the queued messages, including updates the install posts to
                // this thread. The 30-second limit lets the asserts fail instead of hanging.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        #endregion
    }
}
