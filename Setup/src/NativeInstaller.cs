/*
 * Removes the agent from this PC. Stops and deletes the RemoteMeAgent service through the service
 * control manager, deletes the programs from the installation folder, the one Uninstall.exe runs
 * from, and, when asked, moves the enrollment and settings into a new archive folder under
 * ProgramData\RemoteMe-Removed. Nothing is sent to any server.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

internal sealed class NativeInstaller
{
    private static readonly string[] Programs = { "RemoteMe.Agent.exe", "RemoteMe.CaptureHelper.exe", "ffmpeg.exe", "RemoteMe.exe" };
    private static readonly string[] Enrollment = { "appsettings.json", "device-name.txt" };
    private const int Stopped = 1;

    // Each status array is a SERVICE_STATUS: seven numbers, of which index 1 is the current state.
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern IntPtr OpenSCManager(string machine, string database, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(IntPtr service, int[] status);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool ControlService(IntPtr service, uint control, int[] status);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll")]
    private static extern bool CloseServiceHandle(IntPtr handle);

    internal void Uninstall(bool clearEnrollment)
    {
        RemoveService();
        string folder = Path.GetDirectoryName(typeof(NativeInstaller).Assembly.Location);
        // File.Delete skips absent files; a file still in use throws an IOException.
        foreach (string name in Programs) File.Delete(Path.Combine(folder, name));
        if (!clearEnrollment) return;
        string archive = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "RemoteMe-Removed", DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Guid.NewGuid().ToString("N").Remove(8));
        Directory.CreateDirectory(archive);
        foreach (string name in Enrollment)
        {
            if (File.Exists(Path.Combine(folder, name))) File.Move(Path.Combine(folder, name), Path.Combine(archive, name));
        }
    }

    private static void RemoveService()
    {
        // SC_MANAGER_ALL_ACCESS
        IntPtr manager = OpenSCManager(null, null, 0xF003F);
        if (manager == IntPtr.Zero) throw new SetupBlockedException("Administrator required", "The service manager could not be opened (" + new Win32Exception().Message + "). Retry as administrator.");
        try
        {
            // SERVICE_ALL_ACCESS; a service that does not exist counts as already removed.
            IntPtr service = OpenService(manager, "RemoteMeAgent", 0xF01FF);
            if (service == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                if (error == 1060) return;
                throw new Win32Exception(error);
            }
            try
            {
                int[] status = new int[7];
                if (!QueryServiceStatus(service, status)) throw new Win32Exception();
                if (status[1] != Stopped)
                {
                    // SERVICE_CONTROL_STOP; a refusal is left to the wait below, which gives up after 30 seconds.
                    ControlService(service, 1, status);
                    for (int waited = 0; status[1] != Stopped && waited < 30000; waited += 250)
                    {
                        Thread.Sleep(250);
                        if (!QueryServiceStatus(service, status)) throw new Win32Exception();
                    }
                    if (status[1] != Stopped) throw new SetupBlockedException("Service still running", "The RemoteMe service did not stop. Close any remote session, then retry.");
                }
                if (!DeleteService(service)) throw new Win32Exception();
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
}
