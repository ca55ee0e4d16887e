/*
 * Builds the panel form and runs RemoteMe.exe as a separate process to check its name-saving
 * command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Xunit;

public class PanelTests
{
    [Fact]
    public void FormBuildsWithIconAndServiceStatus()
    {
        using (Form form = EndpointApp.CreateForm())
        {
            Assert.NotNull(form.Icon);
            Assert.Contains(form.Controls.Cast<Control>(), c => c.Text.StartsWith("RemoteMe service: ") || c.Text.StartsWith("The RemoteMe service is not installed"));
        }
    }

    [Fact]
    public void SaveNameHelperWritesTrimmedNameAndRejectsLongOne()
    {
        string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device-name.txt");
        File.Delete(file);
        try
        {
            // A 161-character name must fail with exit code 1 and write no file, while a padded
            // name is saved trimmed with exit code 0.
            Assert.Equal(1, SaveName(new string('x', 161)));
            Assert.False(File.Exists(file));
            Assert.Equal(0, SaveName("  PC 1 "));
            Assert.Equal("PC 1", File.ReadAllText(file));
        }
        finally { File.Delete(file); }
    }

    private static int SaveName(string name)
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RemoteMe.exe");
        // The name is passed as Base64 of its UTF-8 bytes, so spaces and other characters reach
        // the program intact as one argument.
        using (var process = Process.Start(new ProcessStartInfo(exe, "--save-name " + Convert.ToBase64String(Encoding.UTF8.GetBytes(name))) { UseShellExecute = false }))
        {
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
