/*
 * Runs a Windows Forms control panel for the installed agent, and doubles as its own elevated
 * helper for renaming the device. A normal launch builds the form, whose buttons start the
 * uninstaller or a second elevated copy of the executable. The Save name button starts this
 * executable again with "--save-name" and a Base64 argument, then waits for its exit code. Both
 * paths read and write device-name.txt next to the executable.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Diagnostics;

internal static class EndpointApp
{
    [STAThread]
    static void Main(string[] args)
    {
        // Helper mode needs exactly two arguments; any other command line opens the form.
        if (args.Length == 2 && args[0] == "--save-name")
        {
            try
            {
                // Base64 carries spaces and other characters as a single argument, e.g. "PC-1"
                // arrives as "UEMtMQ==".
                string name = Encoding.UTF8.GetString(Convert.FromBase64String(args[1])).Trim();
                // Repeats the form's checks in the elevated process and adds the 160-character
                // limit; any rejection goes to the catch and yields exit code 1.
                if (name.Length < 1 || name.Length > 160 || Regex.IsMatch(name, @"[\p{Cc}]")) throw new ArgumentException();
                // UTF8Encoding(false) writes no byte-order mark, so the file holds only the
                // trimmed name.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-name.txt"), name, new UTF8Encoding(false));
            }
            catch { Environment.ExitCode = 1; }
            // Returns without showing any window; the parent reads only the exit code.
            return;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(CreateForm());
    }

    internal static Form CreateForm()
    {
        var form = new Form {
            Text = "RemoteMe",
            ClientSize = new Size(600, 465),
            StartPosition = FormStartPosition.CenterScreen,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            BackColor = Color.FromArgb(7, 22, 33),
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 11)
        };
        // Loads the icon from an embedded resource; if the stream is missing, the Icon constructor
        // throws and the form is never built.
        using (var icon = Assembly.GetExecutingAssembly().GetManifestResourceStream("RemoteMe.Setup.Icon.ico"))
            form.Icon = new Icon(icon);

        var title = new Label { Text = "RemoteMe", Font = new Font("Segoe UI", 24), Location = new Point(28, 25), Size = new Size(540, 48) };
        var status = new Label { Location = new Point(28, 95), Size = new Size(540, 85) };

        // Each run replaces the status text; it runs once at startup and again on every Refresh
        // status click.
        Action refresh = () =>
        {
            try
            {
                // Reading Status throws when the service does not exist or cannot be queried,
                // which selects the fallback message.
                using (var service = new ServiceController("RemoteMeAgent"))
                    status.Text = "RemoteMe service: " + service.Status + "\n\nInstalled in: " + AppDomain.CurrentDomain.BaseDirectory;
            }
            catch
            {
                status.Text = "The RemoteMe service is not installed or cannot be read.\nRun RemoteMe Setup to repair the installation.";
            }
        };

        var refreshButton = new Button { Text = "Refresh status", Location = new Point(28, 335), Size = new Size(140, 38) };
        refreshButton.Click += (_, __) => refresh();
        var serversButton = new Button { Text = "Servers...", Location = new Point(205, 335), Size = new Size(170, 38) };
        serversButton.Click += (_, __) => {
            try {
                // The runas verb needs UseShellExecute, and it triggers the elevation prompt.
                Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteMe.Agent.exe"), "servers") {
                    UseShellExecute = true, Verb = "runas", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
            } catch (System.ComponentModel.Win32Exception ex) {
                // Native code 1223 produces no message; every other Win32 failure shows one.
                if (ex.NativeErrorCode != 1223)
                    MessageBox.Show(form, "Unable to open server management.", "RemoteMe");
            } catch { MessageBox.Show(form, "Install the latest RemoteMe client to manage servers.", "RemoteMe"); }
        };
        form.Controls.Add(serversButton);
        var uninstallButton = new Button { Text = "Uninstall…", Location = new Point(420, 335), Size = new Size(150, 38) };
        uninstallButton.Click += (_, __) => {
            try
            {
                string uninstall = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe");
                // The IOException message doubles as the text shown to the user by the IOException
                // catch below.
                if (!File.Exists(uninstall)) throw new IOException("Run the latest RemoteMe Setup to restore the uninstaller.");
                Process.Start(new ProcessStartInfo(uninstall) { UseShellExecute = true, Verb = "runas", WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory });
                // The form closes only after the uninstaller has started.
                form.Close();
            }
            catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode != 1223) MessageBox.Show(form, "Unable to open the uninstaller.", "RemoteMe"); }
            catch (IOException ex) { MessageBox.Show(form, ex.Message, "RemoteMe"); }
        };
        string nameFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-name.txt");
        var nameLabel = new Label { Text = "Device name", Location = new Point(28, 190), Size = new Size(540, 25) };
        // Without a saved file, the box starts with the machine name; MaxLength limits typing to
        // 160 characters.
        var name = new TextBox { Text = File.Exists(nameFile) ? File.ReadAllText(nameFile) : Environment.MachineName, MaxLength = 160, Location = new Point(28, 220), Size = new Size(380, 30) };
        var saveName = new Button { Text = "Save name", Location = new Point(420, 217), Size = new Size(150, 38) };
        var saved = new Label { Location = new Point(28, 270), Size = new Size(540, 45), Text = "This name appears in RemoteMe. Saving may ask for administrator permission." };
        saveName.Click += (_, __) => {
            var value = name.Text.Trim();
            // Typing stops at 160 through MaxLength, so this check covers empty and control
            // characters; the helper checks the length again.
            if (value.Length < 1 || Regex.IsMatch(value, @"[\p{Cc}]")) { MessageBox.Show(form, "Enter a name of 1–160 characters.", "RemoteMe"); return; }
            try {
                // No working directory is set; the helper builds its path from its own base
                // directory.
                using (var p = Process.Start(new ProcessStartInfo(Application.ExecutablePath, "--save-name " + Convert.ToBase64String(Encoding.UTF8.GetBytes(value))) { UseShellExecute = true, Verb = "runas" })) {
                    // Blocks the UI thread until the elevated copy exits; a nonzero exit code
                    // falls to the generic catch.
                    p.WaitForExit(); if (p.ExitCode != 0) throw new IOException();
                }
                saved.Text = "Saved. The name updates in RemoteMe when the client connects.";
            }
            catch (System.ComponentModel.Win32Exception ex) { if (ex.NativeErrorCode != 1223) MessageBox.Show(form, "Could not save the name.", "RemoteMe"); }
            catch { MessageBox.Show(form, "Could not save the name.", "RemoteMe"); }
        };

        var closeButton = new Button { Text = "Close", Location = new Point(420, 405), Size = new Size(150, 38), DialogResult = DialogResult.Cancel };
        closeButton.Click += (_, __) => form.Close();
        form.CancelButton = closeButton;

        // serversButton is not in this list because it was added to the form earlier.
        form.Controls.AddRange(new Control[] { title, status, refreshButton, uninstallButton, nameLabel, name, saveName, saved, closeButton });
        // Fills the status label before the form is first shown.
        refresh();
        return form;
    }
}
