/*
 * Runs the installer in a fixed-size dialog and turns the result into the process exit code: 0
 * when the install succeeded, 1 otherwise, including after a cancel. Once the form is shown, a
 * background thread calls ReleaseInstaller.Run, and every callback from it reaches the controls
 * through BeginInvoke. The Cancel button and any attempt to close the window both signal one
 * token. The window stays open until the worker's final step has been posted.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace DeskWebInstaller {
    internal static class Program {
        [STAThread]
        private static int Main() {
            Application.EnableVisualStyles();
            using (SetupForm form = new SetupForm()) {
                Application.Run(form);
                // Application.Run blocks until the form has really closed, so Succeeded is final
                // by the time it is read here.
                return form.Succeeded ? 0 : 1;
            }
        }
    }

    // Shows one run of the installer, which works on a background thread.
    internal sealed class SetupForm : Form {
        private readonly Label status = new Label();
        private readonly ProgressBar bar = new ProgressBar();
        private readonly Button cancel = new Button();
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Written only on the UI thread, by the worker's final callback; until then OnFormClosing
        /// refuses to close.
        /// </summary>
        private bool finished;
        internal bool Succeeded;

        internal SetupForm() {
            Text = ReleaseInstaller.Product + " Setup";
            ClientSize = new Size(360, 104);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            status.SetBounds(12, 12, 336, 20);
            status.Text = "Downloading…";
            bar.SetBounds(12, 38, 336, 20);
            cancel.SetBounds(273, 68, 75, 26);
            cancel.Text = "Cancel";
            cancel.Click += delegate { cancellation.Cancel(); };
            Controls.AddRange(new Control[] { status, bar, cancel });
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // The worker starts here rather than in the constructor because BeginInvoke needs the
            // window handle, which exists once the form is shown.
            Thread worker = new Thread(Work);
            worker.IsBackground = true;
            worker.Start();
        }

        private void Work() {
            string error = null;
            try {
                // Progress is an integer percentage; for example, 512 of 2048 bytes gives 100 *
                // 512 / 2048 = 25.
                new ReleaseInstaller().Run(
                    (done, total) => BeginInvoke((Action)(() => bar.Value = (int)(100 * done / total))),
                    () => BeginInvoke((Action)(() => status.Text = "Verifying…")),
                    () => BeginInvoke((Action)(() => { status.Text = "Installing…"; cancel.Enabled = false; })),
                    cancellation.Token);
                Succeeded = true;
            } catch (OperationCanceledException) {
            } catch (Exception ex) {
                error = ex.Message;
            }
            // Posted whatever the outcome. finished is set before Close, so OnFormClosing lets
            // this close through.
            BeginInvoke((Action)(() => {
                if (error != null)
                    MessageBox.Show(this, error, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                finished = true;
                Close();
            }));
        }

        protected override void OnFormClosing(FormClosingEventArgs e) {
            // Closing only cancels; the window stays until Run has returned and removed its files.
            if (!finished) {
                e.Cancel = true;
                cancellation.Cancel();
            }
            base.OnFormClosing(e);
        }
    }
}
