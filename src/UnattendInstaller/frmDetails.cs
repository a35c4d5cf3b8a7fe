/*
 * A fixed-size dialog that shows one application's name, version, support answer and setup path as
 * four caption and value label pairs. The constructor builds the labels and then copies the four
 * given strings into the value labels.
 */
using System.Drawing;
using System.Windows.Forms;

namespace UnattendInstaller {
    /// <summary>
    /// Details Form
    /// </summary>
    public class frmDetails : Form {
        #region Designer variable

        private Label lbl_nameCaption;
        private Label lbl_name;
        private Label lbl_versionCaption;
        private Label lbl_version;
        private Label lbl_supportCaption;
        private Label lbl_support;
        private Label lbl_pathCaption;
        private Label lbl_path;

        #endregion

        #region Constructor

        /// <summary>
        /// Constructor
        /// shows the details of a listed app.
        /// </summary>
        /// <param name="name"></param> application name
        /// <param name="version"></param> version info
        /// <param name="support"></param> supported or not
        /// <param name="path"></param> setup file path
        public frmDetails(string name, string version, string support, string path) {
            // This has to run first, because the labels are created here; setting their Text
            // before it would throw a NullReferenceException.
            InitializeComponent();
            lbl_name.Text = name;
            lbl_version.Text = version;
            lbl_support.Text = support;
            lbl_path.Text = path;
        }

        #endregion

        #region Initiate Components

        /// <summary>
        /// Designer components
        /// </summary>
        private void InitializeComponent() {
            lbl_nameCaption = new Label();
            lbl_name = new Label();
            lbl_versionCaption = new Label();
            lbl_version = new Label();
            lbl_supportCaption = new Label();
            lbl_support = new Label();
            lbl_pathCaption = new Label();
            lbl_path = new Label();
            SuspendLayout();

            lbl_nameCaption.AutoSize = true;
            lbl_nameCaption.Location = new Point(12, 12);
            lbl_nameCaption.Name = "lbl_nameCaption";
            lbl_nameCaption.Text = @"Application :";

            lbl_name.AutoSize = true;
            lbl_name.Location = new Point(90, 12);
            lbl_name.Name = "lbl_name";

            lbl_versionCaption.AutoSize = true;
            lbl_versionCaption.Location = new Point(12, 36);
            lbl_versionCaption.Name = "lbl_versionCaption";
            lbl_versionCaption.Text = @"Version :";

            lbl_version.AutoSize = true;
            lbl_version.Location = new Point(90, 36);
            lbl_version.Name = "lbl_version";

            lbl_supportCaption.AutoSize = true;
            lbl_supportCaption.Location = new Point(12, 60);
            lbl_supportCaption.Name = "lbl_supportCaption";
            lbl_supportCaption.Text = @"Support ? :";

            lbl_support.AutoSize = true;
            lbl_support.Location = new Point(90, 60);
            lbl_support.Name = "lbl_support";

            lbl_pathCaption.AutoSize = true;
            lbl_pathCaption.Location = new Point(12, 84);
            lbl_pathCaption.Name = "lbl_pathCaption";
            lbl_pathCaption.Text = @"Path :";

            lbl_path.AutoSize = true;
            lbl_path.Location = new Point(90, 84);
            lbl_path.Name = "lbl_path";

            AutoScaleDimensions = new SizeF(6F, 14F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(380, 112);
            Controls.Add(lbl_nameCaption);
            Controls.Add(lbl_name);
            Controls.Add(lbl_versionCaption);
            Controls.Add(lbl_version);
            Controls.Add(lbl_supportCaption);
            Controls.Add(lbl_support);
            Controls.Add(lbl_pathCaption);
            Controls.Add(lbl_path);
            Font = new Font("Calibri", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "frmDetails";
            StartPosition = FormStartPosition.CenterParent;
            Text = @"Details";
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
