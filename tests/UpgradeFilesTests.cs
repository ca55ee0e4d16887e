/*
 * Exercises UpgradeFiles in a temporary root with installed, package and backup folders: Backup
 * must come first, Apply copies the package programs in and sets the version, and Restore puts the
 * backed-up state back.
 */
using System;
using System.IO;
using Xunit;

public class UpgradeFilesTests : IDisposable
{
    private const string Settings = "{\"RemoteMe\":{\"AgentVersion\":\"1\",\"Server\":\"s\"}}";
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string installed, package, backup;

    public UpgradeFilesTests()
    {
        installed = Directory.CreateDirectory(Path.Combine(root, "installed")).FullName;
        package = Directory.CreateDirectory(Path.Combine(root, "package")).FullName;
        backup = Directory.CreateDirectory(Path.Combine(root, "backup")).FullName;
        // The package has three programs but the installation holds only the old agent, so
        // restoring must also remove the programs that Apply added.
        foreach (string name in new[] { "RemoteMe.Agent.exe", "RemoteMe.CaptureHelper.exe", "ffmpeg.exe" })
            File.WriteAllText(Path.Combine(package, name), "new");
        File.WriteAllText(Path.Combine(installed, "RemoteMe.Agent.exe"), "old");
    }

    public void Dispose() { Directory.Delete(root, true); }

    [Fact]
    public void ApplyReplacesProgramsAndVersionThenRestoreRollsBack()
    {
        File.WriteAllText(Path.Combine(installed, "appsettings.json"), Settings);
        var files = new UpgradeFiles(installed, package, backup);
        files.Backup();
        files.Apply("2");
        Assert.Equal("new", File.ReadAllText(Path.Combine(installed, "RemoteMe.Agent.exe")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(installed, "ffmpeg.exe")));
        // Apply("2") changes only AgentVersion and keeps the other settings, here Server.
        Assert.Equal("{\"RemoteMe\":{\"AgentVersion\":\"2\",\"Server\":\"s\"}}", File.ReadAllText(Path.Combine(installed, "appsettings.json")));
        files.Restore();
        Assert.Equal("old", File.ReadAllText(Path.Combine(installed, "RemoteMe.Agent.exe")));
        Assert.Equal(Settings, File.ReadAllText(Path.Combine(installed, "appsettings.json")));
        // Files that were absent when Backup ran are gone after Restore, not left behind as new
        // copies.
        Assert.False(File.Exists(Path.Combine(installed, "ffmpeg.exe")));
        Assert.False(File.Exists(Path.Combine(installed, "RemoteMe.CaptureHelper.exe")));
    }

    [Fact]
    public void ApplyAndRestoreRefuseWithoutCompleteBackup()
    {
        var files = new UpgradeFiles(installed, package, backup);
        Assert.Throws<InvalidOperationException>(() => files.Apply("2"));
        Assert.Throws<InvalidOperationException>(() => files.Restore());
        // Backup fails with this message when appsettings.json is absent, and the next Apply still
        // refuses, so a failed backup does not count as complete and the old agent stays
        // untouched.
        Assert.Equal("Settings missing", Assert.Throws<IOException>(() => files.Backup()).Message);
        Assert.Throws<InvalidOperationException>(() => files.Apply("2"));
        Assert.Equal("old", File.ReadAllText(Path.Combine(installed, "RemoteMe.Agent.exe")));
    }
}
