/*
 * Lets the user pick setup executables, looks each one up by its file description in an XML list
 * beside the program, and then runs the supported ones one after another with their stored
 * arguments. Browsing builds the list once, adds one row per file and refreshes the summary. The
 * list rows are the data store: column 3 holds YES/NO, column 4 the path and column 5 the
 * arguments, and the queue is built from them. Each install runs on a worker thread, which hands
 * control back to the UI thread to start the next one until the queue is empty.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Linq;

namespace UnattendInstaller {
    /// <summary>
    /// Main Form
    /// </summary>
    public class FrmMain : Form {
        #region Designer variable

        /// <summary>
        /// Designer-created controls; btn_browse and lbl_info are later moved and reused by
        /// Createcomps once the list appears.
        /// </summary>
        private Button btn_browse;
        private Label lbl_info;
        private ContextMenuStrip cM_AppMenu;
        private ToolStripMenuItem TSMItem_details;
        private ToolStripSeparator toolStripMenuItem1;
        private ToolStripMenuItem TSMItem_remove;
        private IContainer components = null;

        #endregion

        #region Private variable

        /// <summary>
        /// Created eagerly but only configured and added to the form by Createcomps, on the first
        /// successful browse.
        /// </summary>
        private readonly ListView _lstItems = new ListView();
        private readonly ColumnHeader _apps = new ColumnHeader();
        private readonly ColumnHeader _status = new ColumnHeader();
        private readonly ColumnHeader _isknown = new ColumnHeader();
        private readonly ColumnHeader _versioninfo = new ColumnHeader();
        /// <summary>
        /// The path and arguments columns are zero width, so they are hidden but still carry the
        /// data that Remove, Details and the queue read back.
        /// </summary>
        private readonly ColumnHeader _fpath = new ColumnHeader();
        private readonly ColumnHeader _iargs = new ColumnHeader();

        private readonly Button _btnInstall = new Button();
        /// <summary>
        /// Guards Createcomps so the list and install button are set up and added to the form only
        /// once.
        /// </summary>
        private bool _isinitiated = false;
        /// <summary>
        /// Paths already listed; AddApp checks it to reject duplicates and Remove keeps it in step
        /// with the list.
        /// </summary>
        private readonly List<string> _pathes = new List<string>();
        /// <summary>
        /// Database.xml is expected in the program's own folder; each AddApp call rereads it.
        /// </summary>
        private readonly string _databasepath = Application.StartupPath + "\\Database.xml";
        /// <summary>
        /// Filled by GenerateInstallationQ and drained one entry at a time by Install.
        /// </summary>
        private readonly Queue<App> _InstallationQueue = new Queue<App>();
        /// <summary>
        /// Set by the worker thread while an installer runs, so a further Install call does not
        /// start a second one alongside it.
        /// </summary>
        private bool _isBusy = false;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// form loads and object initiate.
        /// </summary>
        public FrmMain() {
            InitializeComponent();
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// One queued installation, copied from a list row when Install All is pressed.
        /// </summary>
        public class App {
            public string Name;
            public string Path;
            public string Arguments;

            public App(string name, string path, string args) {
                Name = name;
                Path = path;
                Arguments = args;
            }
        }

        /// <summary>
        /// Bundles what the worker thread needs, since Thread.Start passes a single object; Timeout
        /// is in seconds and is multiplied by 1000 before use.
        /// </summary>
        public class Params {
            public string Path;
            public string Arguments;
            public string Name;
            public int Timeout;

            public Params(string name, string path, string arguments, int timeout) {
                Name = name;
                Path = path;
                Arguments = arguments;
                Timeout = timeout;
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// Browse button events
        /// </summary>
        /// <param name="sender"></param> class object
        /// <param name="e"></param> events
        private void BtnBrowseClick(object sender, EventArgs e) {
            var ofd = new OpenFileDialog {
                Filter = @"All Files (*.*)|*.*" +
                @"| Executable files (*.exe) |*.exe" +
                @"| Windows Installer files (*.msi) |*.msi",

                Multiselect = true
            };
            // The list is created only after a successful pick, so cancelling the first dialog
            // leaves the small start window unchanged.
            if (ofd.ShowDialog() == DialogResult.OK) {
                if (!_isinitiated) {
                    Createcomps();
                    _isinitiated = true;
                }
                foreach (string path in ofd.FileNames) {                   
                    AddApp(path);
                }
            }
            // Runs even on cancel; Analyse returns at once while the list is empty.
            Analyse();
        }

        /// <summary>
        /// install button events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void BtnInstallClick(object sender, EventArgs e) {
            // The same button becomes Exit after Install has emptied the queue.
            if (_btnInstall.Text == @"Exit") {
                Application.Exit();
            } else {
                // Browse, the install button and the context menu are disabled, so the list cannot
                // change while the queue built from it is running.
                _btnInstall.Enabled = false;
                btn_browse.Enabled = false;
                _btnInstall.Text = @"Installing ...";
                GenerateInstallationQ();
                _lstItems.ContextMenuStrip.Enabled = false;
                Install();
            }
        }

        /// <summary>
        /// applicationmenu opening events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CmAppMenuOpening(object sender, CancelEventArgs e) {
            // Cancelling here keeps Details and Remove from opening with no row to act on.
            if (_lstItems.SelectedItems.Count == 0) e.Cancel = true;
        }

        /// <summary>
        /// remove button events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TsmItemRemoveClick(object sender, EventArgs e) {
            if (_lstItems.SelectedItems.Count == 0) return;
            // Paths are never duplicated, so at most one entry matches; the break also leaves the
            // loop before the enumerator runs over the changed list, which would otherwise throw.
            foreach (string path in _pathes.Where(pths => pths == _lstItems.SelectedItems[0].SubItems[4].Text)) {
                _pathes.Remove(path);
                break;
            }
            _lstItems.Items.Remove(_lstItems.SelectedItems[0]);
        }

        /// <summary>
        /// Details button events
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TsmItemDetailsClick(object sender, EventArgs e) {
            if (_lstItems.SelectedItems.Count == 0) return;
            // Passes the trimmed name, version, support flag and path, read from columns 0, 1, 3
            // and 4.
            var frm = new frmDetails(_lstItems.SelectedItems[0].SubItems[0].Text.Trim(),
                _lstItems.SelectedItems[0].SubItems[1].Text, _lstItems.SelectedItems[0].SubItems[3].Text,
                _lstItems.SelectedItems[0].SubItems[4].Text);
            frm.Show();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Adds an app to the list
        /// </summary>
        /// <param name="path"></param>
        private void AddApp(string path) {
            // Each row is built with six sub-items in column order: name, version, status, support
            // flag, path and arguments.
            var fileDesc = FileVersionInfo.GetVersionInfo(path);
            if (Path.GetExtension(path).ToLower() == ".msi") {
                MessageBox.Show("Sorry! we are not supporting MSI Packages in this release!");
                return;
            }
            // The reader is lazy, so the file is opened only when the loop below starts and closed
            // when the loop ends or breaks.
            IEnumerable<XElement> database = DataBaseReader(_databasepath, "App");

            // A path already in the list is ignored without any message.
            if (_pathes.Any(str => str == path)) {
                return;
            }
            Analyse();
            if (!string.IsNullOrEmpty(fileDesc.FileDescription)) {
                var lvSoftware = new ListViewItem(fileDesc.FileDescription);
                lvSoftware.SubItems.Add(fileDesc.FileVersion);
                bool isKnown = false;
                foreach (XElement element in database) {
                    // A case-insensitive substring test, and the first matching database entry
                    // wins. For example, a description "Foo® Reader" fails against an entry "foo
                    // reader" here, but matches in the next branch once the ® is removed.
                    if (fileDesc.FileDescription.ToLower().Contains(element.Value.ToLower())) {
                        lvSoftware.SubItems.Add("Pending");
                        lvSoftware.SubItems.Add("YES");
                        lvSoftware.BackColor = Color.LightBlue;
                        lvSoftware.SubItems.Add(path);
                        XAttribute attribute = element.Attribute("InstallerArguments");
                        // Without an InstallerArguments attribute the text UNKNOWN is stored, and
                        // GenerateInstallationQ passes that text on as the arguments.
                        lvSoftware.SubItems.Add(attribute != null ? attribute.Value : "UNKNOWN");
                        isKnown = true;
                        break;
                    } else if (fileDesc.FileDescription.Contains("®")) {
                        if (fileDesc.FileDescription.Replace("®", "").ToLower().Contains(element.Value.ToLower())) {
                            lvSoftware.SubItems.Add("Pending");
                            lvSoftware.SubItems.Add("YES");
                            lvSoftware.BackColor = Color.LightBlue;
                            lvSoftware.SubItems.Add(path);
                            XAttribute attribute = element.Attribute("InstallerArguments");
                            lvSoftware.SubItems.Add(attribute != null ? attribute.Value : "UNKNOWN");
                            isKnown = true;
                            break;
                        }
                    }
                }
                if (!isKnown) {
                    lvSoftware.SubItems.Add("Skipped");
                    lvSoftware.SubItems.Add("NO");
                    lvSoftware.BackColor = Color.LightSalmon;
                    lvSoftware.SubItems.Add(path);
                    lvSoftware.SubItems.Add("UNKNOWN");
                }
                _lstItems.Items.AddRange(new[] { lvSoftware });
            } else {
                // Files with no version description cannot be matched, so they are listed as
                // Unknown and skipped.
                var lvSoftware = new ListViewItem("Unknown");
                lvSoftware.SubItems.Add(fileDesc.FileVersion);
                lvSoftware.SubItems.Add("Skipped");
                lvSoftware.SubItems.Add("NO");
                lvSoftware.BackColor = Color.LightSalmon;
                lvSoftware.SubItems.Add(path);
                lvSoftware.SubItems.Add("UNKNOWN");
                _lstItems.Items.AddRange(new[] { lvSoftware });
            }
            // The path is recorded only after a row was added, on both branches.
            _pathes.Add(path);
        }

        /// <summary>
        /// Looks over the listed apps: Install All is enabled while one is supported
        /// </summary>
        private void Analyse() {
            // With no rows the button and label keep their current state.
            if (_lstItems.Items.Count == 0) return;
            // For example, three rows with two marked YES give "2 application(s) will be
            // installed, 1 skipped." and enable the button.
            int supported = _lstItems.Items.Cast<ListViewItem>().Count(item => item.SubItems[3].Text == "YES");
            _btnInstall.Enabled = supported > 0;
            lbl_info.Text = String.Format(@"{0} application(s) will be installed, {1} skipped.", supported,
                _lstItems.Items.Count - supported);
        }

        #endregion

        #region Initiate Components

        /// <summary>
        /// Create components
        /// </summary>
        private void Createcomps() {
            // The column order must match the sub-item order AddApp writes, because every reader
            // uses fixed indexes.
            _lstItems.Columns.AddRange(new[] {
		                                     _apps,
		                                     _versioninfo,
		                                     _status,
		                                     _isknown,
		                                     _fpath,
		                                     _iargs
		                                 });

            _lstItems.MultiSelect = false;
            _lstItems.ContextMenuStrip = cM_AppMenu;
            _lstItems.FullRowSelect = true;
            _lstItems.Location = new Point(12, 73);
            _lstItems.Name = "listView1";
            _lstItems.Size = new Size(356, 262);
            _lstItems.TabIndex = 2;
            _lstItems.UseCompatibleStateImageBehavior = false;
            _lstItems.View = View.Details;
            _versioninfo.Text = @"Version";
            _versioninfo.Width = 60;
            _apps.Text = @"Application";
            _apps.Width = 160;
            _status.Text = @"Status";
            _status.Width = 59;
            _isknown.Text = @"Support ?";
            _isknown.Width = 70;
            _fpath.Text = @"Path";
            _fpath.Width = 0;
            _iargs.Width = 0;
            _iargs.Text = @"Arguments";
            _btnInstall.Location = new Point(219, 341);
            _btnInstall.Name = "btnInstall";
            _btnInstall.Size = new Size(132, 39);
            _btnInstall.TabIndex = 3;
            _btnInstall.Text = @"Install All";
            _btnInstall.UseVisualStyleBackColor = true;
            _btnInstall.Click += BtnInstallClick;
            // Moves the browse button below the list and resizes the form from 163 to 392 pixels
            // high to make room.
            btn_browse.Location = new Point(31, 341);
            btn_browse.Text = @"Add More ?";
            Controls.Add(_btnInstall);
            Controls.Add(_lstItems);
            lbl_info.AutoSize = true;
            lbl_info.Location = new Point(43, 20);
            lbl_info.Size = new Size(252, 28);
            ClientSize = new Size(380, 392);
        }

        /// <summary>
        /// Designer components
        /// </summary>
        private void InitializeComponent() {
            components = new Container();
            var resources = new ComponentResourceManager(typeof(FrmMain));
            btn_browse = new Button();
            lbl_info = new Label();
            cM_AppMenu = new ContextMenuStrip(components);
            TSMItem_details = new ToolStripMenuItem();
            toolStripMenuItem1 = new ToolStripSeparator();
            TSMItem_remove = new ToolStripMenuItem();
            cM_AppMenu.SuspendLayout();
            SuspendLayout();

            btn_browse.Location = new Point(124, 92);
            btn_browse.Name = "btn_browse";
            btn_browse.Size = new Size(132, 39);
            btn_browse.TabIndex = 0;
            btn_browse.Text = @"BROWSE!";
            btn_browse.UseVisualStyleBackColor = true;
            btn_browse.Click += BtnBrowseClick;

            lbl_info.AutoSize = true;
            lbl_info.Location = new Point(43, 26);
            lbl_info.Name = "lbl_info";
            lbl_info.Size = new Size(291, 28);
            lbl_info.TabIndex = 1;
            lbl_info.Text = "Unattended Installer for your setup.exe files!\r\n give me the setup file paths !!! I'll take care of rests";

            cM_AppMenu.Items.AddRange(new ToolStripItem[] {
                                         TSMItem_details,
                                         toolStripMenuItem1,
                                         TSMItem_remove
                                     });
            cM_AppMenu.Name = "cM_AppMenu";
            cM_AppMenu.Size = new Size(153, 76);
            cM_AppMenu.Opening += CmAppMenuOpening;

            TSMItem_details.Name = "TSMItem_details";
            TSMItem_details.Size = new Size(152, 22);
            TSMItem_details.Text = @"Details";
            TSMItem_details.Click += TsmItemDetailsClick;

            toolStripMenuItem1.Name = "toolStripMenuItem1";
            toolStripMenuItem1.Size = new Size(149, 6);

            TSMItem_remove.Name = "TSMItem_remove";
            TSMItem_remove.Size = new Size(152, 22);
            TSMItem_remove.Text = @"Remove";
            TSMItem_remove.Click += TsmItemRemoveClick;

            AutoScaleDimensions = new SizeF(6F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(380, 163);
            Controls.Add(lbl_info);
            Controls.Add(btn_browse);
            Font = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            Icon = (Icon)resources.GetObject("$this.Icon");
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmMain";
            StartPosition = FormStartPosition.CenterParent;
            Text = @"Installer";
            cM_AppMenu.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing) {
            // components owns the context menu, so it is disposed here along with the form.
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #endregion

        #region Database Methods

        /// <summary>
        /// Database reader method
        /// </summary>
        /// <param name="inputUrl"></param>
        /// <param name="elementName"></param>
        /// <returns></returns>
        private static IEnumerable<XElement> DataBaseReader(string inputUrl, string elementName) {
            // Scans the document for every element with the given name and yields each one as an
            // XElement as it is read.
            using (XmlReader reader = XmlReader.Create(inputUrl)) {
                reader.MoveToContent();
                while (reader.Read()) {
                    if (reader.NodeType != XmlNodeType.Element || reader.Name != elementName) continue;
                    var el = XNode.ReadFrom(reader) as XElement;
                    if (el != null)
                        yield return el;
                }
            }
        }

        #endregion

        #region Installation Methods

        /// <summary>
        /// Generates Installaiton Q
        /// </summary>
        private void GenerateInstallationQ() {
            // Only rows marked YES are queued, compared without regard to case, in list order.
            foreach (ListViewItem item in _lstItems.Items.Cast<ListViewItem>().Where(item => item.SubItems[3].Text.ToLower() == "yes")) {
                var app = new App(item.SubItems[0].Text,
                item.SubItems[4].Text,
                item.SubItems[5].Text);
                _InstallationQueue.Enqueue(app);
            }
        }

        private void Install() {
            // Reached when the last install finishes, or at once if nothing was queued; it shows
            // the result and turns the button into Exit.
            if (_InstallationQueue.Count == 0) {
                lbl_info.Text = @"Done !";
                lbl_info.ForeColor = Color.Green;
                MessageBox.Show(@"We Are DONE !", @"Message", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                _btnInstall.Text = @"Exit";
                _btnInstall.Enabled = true;
            }
            if (_isBusy || _InstallationQueue.Count == 0) return;
            // Takes one entry per call; the worker thread calls Install again through Invoke when
            // it finishes, which drives the chain.
            var app = _InstallationQueue.Dequeue();
            string name = app.Name;
            string args = app.Arguments;
            string path = app.Path;
            if (path.Substring(path.LastIndexOf(".") + 1).ToLower() == "msi") return;
            lbl_info.Text = String.Format(@"Installing {0} ...", name.Trim());
            // 200 seconds per installer; InstallApplication turns this into 200000 ms.
            var p = new Params(name, path, args, 200);
            var t = new Thread(InstallApplication);
            t.Start(p);
        }

        /// <summary>
        /// Runs on a worker thread: it starts the installer, waits for it and marks its row done,
        /// and the finally block always queues the next Install on the UI thread, even after an
        /// error.
        /// </summary>
        private void InstallApplication(object data) {
            try {
                _isBusy = true;
                // Seconds to milliseconds, e.g. 200 * 1000 = 200000.
                int timeout = ((Params) data).Timeout*1000;
                var pri = new ProcessStartInfo {
                    FileName = ((Params) data).Path,
                    Arguments = ((Params) data).Arguments
                };

                // call exe
                Process p = Process.Start(pri);
                p.WaitForInputIdle();
                p.WaitForExit(timeout);
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                // After the timeout, a process that is still running is asked to close, or killed
                // if it is not responding. The throw then skips marking the row and reports the
                // error instead.
                if (!p.HasExited) {
                    if (p.Responding) p.CloseMainWindow();
                    else p.Kill();
                    throw new Exception(@"Not Responding!");
                }
                // List controls may only be touched from the UI thread, so the update is
                // marshalled there with Invoke.
                if (InvokeRequired) { // invoke for UI Thread Call
                    Invoke(new MethodInvoker(() => {
                        // Rows are matched by name, so every row with the same description is
                        // marked done.
                        foreach (ListViewItem item in _lstItems.Items.Cast<ListViewItem>().Where(item => item.SubItems[0].Text == ((Params)data).Name)) {
                            item.SubItems[2].Text = @"Done!"; // Mark Field as done
                            item.BackColor = Color.Green;
                        }
                    }));
                } else { // If Normal Thread Call, no need for invoke!
                    foreach (ListViewItem item in _lstItems.Items.Cast<ListViewItem>().Where(item => item.SubItems[0].Text == ((Params)data).Name)) {
                        item.SubItems[2].Text = @"Done!"; // Mark Field as done
                        item.BackColor = Color.Green;
                    }
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message + Environment.NewLine + ((Params) data).Path, @"Error");
            } finally {
                _isBusy = false;
                // Clearing _isBusy before this call lets Install start the next entry; calling
                // through Invoke also runs it on the UI thread.
                Invoke(new MethodInvoker(Install)); // next one, from the UI Thread
            }
        }

        #endregion
    }
}
