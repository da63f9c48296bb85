/*
 * Reads the command-line switches and starts setup either in text mode or as a Windows Forms
 * window, then defines the records the rest of setup passes around. Main sends /help, /checkonly,
 * /quiet, /uninstall, /remove and /goback to Quiet.Run, and reports any exception through Con.Say
 * with exit code 1. Read also copies several switches into static settings on Upd, Ah and Con, so
 * it must run before those are used. The result and fact classes only hold values that other code
 * fills in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Windows.Forms;
using System.Security.Cryptography;

internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        Options o = Read(args);
        // An unknown switch has already been reported by Read, so setup exits with 1 without doing
        // anything.
        if (o == null) return 1;
        if (o.Help || o.CheckOnly || o.Quiet || o.Uninstall || o.Remove || o.GoBack)
        {
            try { return Quiet.Run(o); }
            catch (Exception e) { Con.Say("Setup failed: " + e.Message); return 1; }
        }
        // Visual styles are turned on before the form is created, so its controls pick them up.
        Application.EnableVisualStyles();
        using (SetupForm f = new SetupForm(o))
        {
            // With /shots the form's Shots method supplies the exit code and the message loop
            // never starts.
            if (o.Shots != null) return f.Shots(o.Shots);
            Application.Run(f);
        }
        return 0;
    }

    /// <summary>The switches, with the settings they make set; null after a switch setup does not know.</summary>
    internal static Options Read(string[] args)
    {
        Options o = new Options();
        o.Raw = args;
        foreach (string a in args)
        {
            // Only the first colon splits name from value, so "/game:"C:\X"" gives the name
            // "/game" and the value C:\X, keeping the drive colon. Because the test is colon > 0,
            // an argument that starts with a colon is taken whole as a name and then rejected.
            int colon = a.IndexOf(':');
            // Names are matched without regard to case, while values keep their case.
            string name = (colon > 0 ? a.Substring(0, colon) : a).ToLowerInvariant();
            string value = colon > 0 ? a.Substring(colon + 1).Trim('"') : null;
            switch (name)
            {
                case "/help": case "/?": o.Help = true; break;
                case "/game": o.Game = value; break;
                case "/checkonly": o.CheckOnly = true; break;
                // /nopause is handled exactly like /quiet.
                case "/quiet": case "/nopause": o.Quiet = true; break;
                case "/uninstall": o.Uninstall = true; break;
                case "/remove": o.Remove = true; break;
                case "/goback": o.GoBack = true; break;
                case "/failat": o.FailAt = value; break;
                // TryParse leaves 0 when it fails, so "/keepbackups:abc" or a bare "/keepbackups"
                // is reset to -1, meaning not given.
                case "/keepbackups": if (!int.TryParse(value, out o.KeepBackups)) o.KeepBackups = -1; break;
                case "/keepah": o.KeepAh = true; break;
                case "/noah": o.NoAh = true; break;
                case "/notask": o.NoTask = true; break;
                case "/noupdates": o.NoUpdates = true; break;
                case "/needadmin": o.NeedAdmin = true; break;
                case "/log": o.Log = value; break;
                case "/ahhome": o.AhHome = value; break;
                case "/ahuser": o.AhUser = value; break;
                case "/shots": o.Shots = value; break;
                default:
                    Con.Say("Unknown switch: " + a + " (/help lists them)");
                    return null;
            }
        }
        // The statics are set once, after every argument is read, so a value switch given twice
        // keeps its last value.
        Upd.Off = o.NoUpdates;
        Upd.NeedAdmin = o.NeedAdmin;
        Ah.NoTask = o.NoTask;
        Ah.HomeOverride = o.AhHome;
        Ah.UserOverride = o.AhUser;
        Ah.ShotMode = o.Shots != null;
        Con.Log = o.Log;
        return o;
    }
}

/// <summary>The switches setup was started with.</summary>
internal sealed class Options
{
    public bool Help, CheckOnly, Quiet, Uninstall, Remove, GoBack, KeepAh, NoAh, NoTask, NoUpdates, NeedAdmin;
    public string Game, FailAt, Log, AhHome, AhUser, Shots;
    public int KeepBackups = -1;                              // -1: not given
    public string[] Raw;                                      // the arguments as given
}

/// <summary>The text commands' output: the console, and the /log: file the parent reads back.</summary>
internal static class Con
{
    public static string Log;

    public static void Say(string s)
    {
        Console.WriteLine(s);
        // Each line is appended as UTF-8 without a byte order mark and ends in CRLF. The file is
        // reopened on every call.
        if (Log != null) File.AppendAllText(Log, s + "\r\n", new UTF8Encoding(false));
    }
}

/// <summary>A stage of the work, how far it is, and of how much: prepare, copy, check, lists, prices.</summary>
internal delegate void Progress(string stage, int done, int total);

/// <summary>What the payload's manifest says: versions, the build, and each file's sha-256 by path.</summary>
internal sealed class Payload
{
    public string Version, AhVersion, Built, KeyHash;
    public bool TestKind;
    public Dictionary<string, string> Manifest = new Dictionary<string, string>();
    public Dictionary<string, string> AhManifest = new Dictionary<string, string>();
    public Dictionary<string, string> UpdManifest = new Dictionary<string, string>();
    /// <summary>
    /// A payload counts as carrying a key whenever the manifest gave a key hash.
    /// </summary>
    public bool HasKey { get { return KeyHash != null; } }
    public bool HasUpdates { get { return UpdManifest.Count > 0; } }
}

/// <summary>What Engine.Gather found in a game folder.</summary>
internal sealed class Facts
{
    public string Game, Running, OtherTitle, AhInstalled, Installed, UpdMode;
    public bool HaveOld, AhRemovable, AhRemovesAddon, AhKey, NeedsAdmin, CanPutBackOld;
    public int GuidesOff, GuidesOn;
    public EarlierCopy Earlier;
}

/// <summary>An earlier XPedition a backup folder holds.</summary>
internal sealed class EarlierCopy
{
    public string Backup, Name, Version;
}

internal sealed class InstallResult
{
    public bool Changed, MovedOld, HadSettings, UpdOff;
    public string Backup;
    public int Copied, Bad, Checked, Settings, Added, TurnedOn, OnFor, ReplacedOff, GuidesOffKinds, Pruned;
    public List<string> BadFiles = new List<string>(), OffNames = new List<string>();
    public AhResult Ah;
    public UpdResult Upd;

    /// <summary>The line that names the backup, or null when nothing was backed up; full gives its whole path.</summary>
    public string BackupLine(bool full)
    {
        // Null here lets callers leave the line out when nothing was backed up.
        if (Backup == null) return null;
        // MovedOld chooses the wording. Without full, only the folder's last path part is shown.
        return (MovedOld ? "The older copy is kept in " : "The changed addon lists are backed up in ") + (full ? Backup : Path.GetFileName(Backup));
    }
}

internal sealed class RemoveResult
{
    public bool Changed, WasInstalled, PutBackOld, AhKept, Upd;
    public string Removed, SavedVersion, WentBackTo, Held;
    public int ReplacedOn, GuidesOnKinds;
    public AhRemoveResult Ah;
}

internal sealed class AhResult
{
    public string Version, App, Task, TaskCommand, TaskError, FirstRun;
    public int Copied, Bad, Added;
    public bool KeptData, MovedOld, NeedKey, SavedKey, OtherAccount, PayloadKey;
}

internal sealed class AhRemoveResult
{
    public bool Any, Addon, Task, App, Key, Token;
    public string TaskCommand, TaskError;
}
