/*
 * Checks NativeInstaller.Uninstall end to end against a throwaway installation folder: the
 * constructor builds that folder, a services folder named by SCM_STUB_DIR and an entry for
 * RemoteMeAgent, each test calls Uninstall through reflection and then checks the files and the
 * service entry, and Dispose deletes the temporary root and any archive folders the test created
 * under ProgramData.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Xunit;

// Each test lays out an installation in a temporary folder, with its own copy of Uninstall.exe and
// the stand-in service manager, so that NativeInstaller removes the files beside that copy.
public class NativeInstallerTests : IDisposable
{
    private static readonly string[] Programs = { "RemoteMe.Agent.exe", "RemoteMe.CaptureHelper.exe", "ffmpeg.exe", "RemoteMe.exe" };
    private static readonly string Archives = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteMe-Removed");
    private readonly string root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    private readonly string folder, services;
    /// <summary>
    /// Field initializers run before the constructor, so this snapshot lists the archive folders
    /// that existed before the test; null means the RemoteMe-Removed folder did not exist yet.
    /// </summary>
    private readonly string[] archivesBefore = Directory.Exists(Archives) ? Directory.GetDirectories(Archives) : null;

    public NativeInstallerTests()
    {
        folder = Directory.CreateDirectory(Path.Combine(root, "RemoteMe")).FullName;
        services = Directory.CreateDirectory(Path.Combine(root, "services")).FullName;
        Environment.SetEnvironmentVariable("SCM_STUB_DIR", services);
        foreach (string name in new[] { "Uninstall.exe", "libadvapi32.so" })
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name), Path.Combine(folder, name));
        // Each file holds its own name, so a later read can tell that an archived file is the one
        // moved out of the installation folder.
        foreach (string name in Programs.Concat(new[] { "appsettings.json", "device-name.txt" }))
            File.WriteAllText(Path.Combine(folder, name), name);
        // A file named after the service makes it count as installed, and AssertRemoved checks
        // that DeleteService took it away.
        File.WriteAllText(Path.Combine(services, "RemoteMeAgent"), "4");
    }

    public void Dispose()
    {
        Directory.Delete(root, true);
        // If this run created RemoteMe-Removed, the whole folder goes; otherwise only folders
        // missing from the snapshot are deleted, so earlier archives stay in place.
        if (archivesBefore == null && Directory.Exists(Archives)) Directory.Delete(Archives, true);
        else foreach (string archive in NewArchives()) Directory.Delete(archive, true);
    }

    private string[] NewArchives() => Directory.Exists(Archives) ? Directory.GetDirectories(Archives).Except(archivesBefore ?? new string[0]).ToArray() : new string[0];

    // Calls Uninstall as the dialog does, on the copy of Uninstall.exe in the installation folder.
    private void Uninstall(bool clearEnrollment)
    {
        // Loading this copy matters because Uninstall deletes the files beside its own assembly
        // location, which is then the temporary folder.
        Type type = Assembly.LoadFile(Path.Combine(folder, "Uninstall.exe")).GetType("NativeInstaller");
        // NativeInstaller and Uninstall are internal, hence the non-public flags; reflection wraps
        // any error in TargetInvocationException, so the inner exception is rethrown with its
        // stack and tests see the real type.
        try { type.GetMethod("Uninstall", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Activator.CreateInstance(type, true), new object[] { clearEnrollment }); }
        catch (TargetInvocationException e) { ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
    }

    private void AssertRemoved()
    {
        Assert.False(File.Exists(Path.Combine(services, "RemoteMeAgent")));
        Assert.DoesNotContain(Programs, name => File.Exists(Path.Combine(folder, name)));
    }

    [Fact]
    public void UninstallWithClearEnrollmentArchivesSettings()
    {
        Uninstall(true);
        AssertRemoved();
        string archive = Assert.Single(NewArchives());
        Assert.Equal("appsettings.json", File.ReadAllText(Path.Combine(archive, "appsettings.json")));
        Assert.Equal("device-name.txt", File.ReadAllText(Path.Combine(archive, "device-name.txt")));
        Assert.False(File.Exists(Path.Combine(folder, "appsettings.json")));
    }

    [Fact]
    public void UninstallWithoutClearEnrollmentKeepsSettings()
    {
        Uninstall(false);
        AssertRemoved();
        Assert.Empty(NewArchives());
        Assert.True(File.Exists(Path.Combine(folder, "appsettings.json")));
        Assert.True(File.Exists(Path.Combine(folder, "device-name.txt")));
    }

    [Fact]
    public void UninstallFinishesWhenServiceIsNotInstalled()
    {
        File.Delete(Path.Combine(services, "RemoteMeAgent"));
        Uninstall(false);
        AssertRemoved();
    }

    [Fact]
    public void UninstallIsBlockedWhenServiceManagerCannotOpen()
    {
        Environment.SetEnvironmentVariable("SCM_STUB_DIR", Path.Combine(root, "missing"));
        // RemoveService runs before any file deletion, so the blocked exception it raises when the
        // manager cannot be opened must leave both the service entry and the programs untouched.
        Exception blocked = Record.Exception(() => Uninstall(false));
        Assert.Equal("SetupBlockedException", blocked.GetType().Name);
        Assert.True(File.Exists(Path.Combine(services, "RemoteMeAgent")));
        Assert.True(File.Exists(Path.Combine(folder, "RemoteMe.Agent.exe")));
    }
}
