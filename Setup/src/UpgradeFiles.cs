/*
 * Backs up the agent's files and checks the settings, then installs new programs, and can roll
 * back. Backup must fully succeed first, because it sets the ready flag that Apply and Restore
 * require. Restore uses the recorded existence of each file to choose between copying it back and
 * deleting it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

internal sealed class UpgradeFiles
{
    private static readonly string[] Names = { "RemoteMe.Agent.exe", "RemoteMe.CaptureHelper.exe", "ffmpeg.exe", "appsettings.json" };
    private readonly string installed;
    private readonly string package;
    private readonly string backup;
    private bool ready;
    /// <summary>
    /// Per name, whether the installed file existed when Backup ran.
    /// </summary>
    private readonly Dictionary<string, bool> existed = new Dictionary<string, bool>();

    internal UpgradeFiles(string installed, string package, string backup)
    {
        this.installed = installed;
        this.package = package;
        this.backup = backup;
    }

    internal void Backup()
    {
        foreach (string name in Names)
        {
            string source = Path.Combine(installed, name);
            existed[name] = File.Exists(source);
            // Overwrite is off, so this throws if the backup folder already holds a file of that
            // name.
            if (existed[name]) File.Copy(source, Path.Combine(backup, name), false);
        }
        if (!existed["appsettings.json"]) throw new IOException("Settings missing");
        // The merged text is discarded; this only checks the settings, so malformed JSON or a
        // missing "RemoteMe" object throws before ready is set.
        MergeVersion(File.ReadAllText(Path.Combine(backup, "appsettings.json")), "0.3.0.62");
        ready = true;
    }

    internal static string MergeVersion(string text, string version)
    {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        Dictionary<string, object> root = serializer.Deserialize<Dictionary<string, object>>(text);
        Dictionary<string, object> remote = (Dictionary<string, object>)root["RemoteMe"];
        // Adds the key if absent: {"RemoteMe":{"AgentVersion":"1"}} with "2" becomes
        // {"RemoteMe":{"AgentVersion":"2"}}.
        remote["AgentVersion"] = version;
        return serializer.Serialize(root);
    }

    internal void Apply(string version)
    {
        if (!ready) throw new InvalidOperationException("Backup required");
        foreach (string name in Names)
        {
            if (name != "appsettings.json") File.Copy(Path.Combine(package, name), Path.Combine(installed, name), true);
        }
        // Settings are rebuilt from the backup copy, not the installed file, and written without a
        // byte order mark.
        File.WriteAllText(Path.Combine(installed, "appsettings.json"), MergeVersion(File.ReadAllText(Path.Combine(backup, "appsettings.json")), version), new UTF8Encoding(false));
    }

    internal void Restore()
    {
        if (!ready) throw new InvalidOperationException("Backup incomplete");
        foreach (string name in Names)
        {
            if (existed[name]) File.Copy(Path.Combine(backup, name), Path.Combine(installed, name), true);
            else if (File.Exists(Path.Combine(installed, name))) File.Delete(Path.Combine(installed, name));
        }
    }
}
