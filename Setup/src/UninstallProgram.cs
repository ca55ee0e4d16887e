/*
 * Builds and runs a fixed-size dialog that removes the agent while keeping the window responsive.
 * The Uninstall click captures the checkbox choice, sets a shared busy flag that the closing
 * handler checks to refuse closing, disables the controls, and runs NativeInstaller.Uninstall on a
 * pool thread. On success the options are hidden and Cancel becomes Finish. On failure,
 * IOException and SetupBlockedException messages are shown as they are, while other errors get a
 * generic retry hint. The finally block always clears busy and re-enables Cancel and the checkbox.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;

internal static class UninstallProgram
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(CreateForm());
    }

    internal static Form CreateForm()
    {
        var form = new Form
        {
            Text = "Uninstall RemoteMe",
            ClientSize = new Size(620, 310),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            BackColor = Color.FromArgb(7, 22, 33),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11f)
        };
        // The icon is read from a stream embedded in the assembly, and the stream is disposed once
        // the Icon has been built from it.
        using(var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("RemoteMe.Setup.Icon.ico"))
            form.Icon = new Icon(icon);
        var title = new Label { Text = "Uninstall RemoteMe", Font = new Font("Segoe UI", 22f), Location = new Point(28, 25), Size = new Size(560, 45) };
        var detail = new Label { Text = "Remove RemoteMe from this PC. Close any remote session first.\n\nSelect the option below to connect this PC to a different server. Previous data will be archived locally, outside the active installation.", Location = new Point(28, 85), Size = new Size(560, 115) };
        var reset = new CheckBox { Text = "Remove saved enrollment and settings for a fresh installation", Checked = true, Location = new Point(28, 207), Size = new Size(565, 32) };
        var cancel = new Button { Text = "Cancel", Location = new Point(320, 250), Size = new Size(120, 38) };
        var remove = new Button { Text = "Uninstall", Location = new Point(454, 250), Size = new Size(138, 38), BackColor = Color.FromArgb(36, 126, 247), FlatStyle = FlatStyle.Flat };
        bool busy = false;
        cancel.Click += delegate { form.Close(); };
        // Because busy is captured by both handlers, this veto covers the title-bar close button
        // and any other close request for as long as the removal runs.
        form.FormClosing += delegate(object s, FormClosingEventArgs e) { if (busy) e.Cancel = true; };
        remove.Click += async delegate
        {
            // The checkbox is read here on the UI thread, because the delegate passed to Task.Run
            // runs on a pool thread.
            bool clearEnrollment = reset.Checked;
            busy = true;
            remove.Enabled = cancel.Enabled = reset.Enabled = false;
            detail.Text = "Removing RemoteMe…";
            // After the await, execution continues on the UI thread, so updating the controls here
            // is allowed. Uninstall stays hidden after success, while the catch block enables it
            // again so the user can retry.
            try { await Task.Run(delegate { new NativeInstaller().Uninstall(clearEnrollment); }); title.Text = "RemoteMe removed"; detail.Text = clearEnrollment ? "This PC is ready for a fresh installation. Run the installer downloaded from your chosen server.\n\nPrevious data is archived in ProgramData\\RemoteMe-Removed. The old server's device record is unchanged." : "Remote access has stopped. Enrollment and settings were kept for reinstallation on the same server."; remove.Visible = reset.Visible = false; cancel.Text = "Finish"; }
            catch(Exception e) { detail.Text = "Uninstall could not finish.\n\n" + (e is IOException || e is SetupBlockedException ? e.Message : "Close any RemoteMe sessions and retry as administrator."); remove.Enabled = true; }
            finally { busy = false; cancel.Enabled = true; reset.Enabled = true; }
        };
        form.Controls.AddRange(new Control[] { title, detail, reset, cancel, remove });
        return form;
    }
}
