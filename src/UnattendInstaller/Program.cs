using System;
using System.Windows.Forms;

namespace UnattendInstaller {
    /// <summary>
    /// Program entry
    /// </summary>
    internal static class Program {
        /// <summary>
        /// Starts the main form.
        /// </summary>
        [STAThread]
        private static void Main() {
            // Runs the message loop on this thread until the main form closes.
            Application.Run(new FrmMain());
        }
    }
}
