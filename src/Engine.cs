using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

// All real work XPedition Setup does, in one place, with no form of its own.

static class Engine {
    public const string AddonName       = "XPedition";     // the folder XPedition installs as
    public const string OldAddonName    = "RXPOnZygor";    // the folder an older build installed under
    public const string ReplacedName    = "ZygorGuidesViewerForever";      // the folder XPedition replaces
    public const string SecondGuideName = "RXPGuides";                     // and a second one

    /// <summary>Every guide folder this setup knows by name; each is switched off when XPedition is on.</summary>
    public static readonly string[] GuideNames = new string[] { ReplacedName, SecondGuideName };

    /// <summary>A stop point for testing the machinery: set to a stop point's name to make that
    /// stop point throw. Null in a real run.</summary>
    public static string FailAt = null;

    /// <summary>Whether the title a found guide carries in its own .toc may be read. Off.</summary>
    public static readonly bool ShowFoundNames = false;

    internal static void Point(string name) {
        if (FailAt != null && string.Equals(FailAt, name, StringComparison.OrdinalIgnoreCase))
            throw new IOException("stopped on purpose at " + name + " (test build)");
    }
    public const string TurnedOffRecord = "XPedition-turned-off.txt";   // beside WTF: remove switches only these back on
    public const string ForeverCode = "wowf";                           // the build ID of the one game XPedition installs into
    public const string NotForever = "That folder is not World of Warcraft Forever.\nChoose the one named _forever_.";
    public const string BackupMark = "xpedition-backup.txt";
    public const int KeepBackups = 3;
    public static int KeepBackupsNow = KeepBackups;

    static readonly Encoding Latin = Encoding.GetEncoding(28591);

    /// <summary>Which guides the game has, by folder name: the one XPedition replaces, and the second one.</summary>
    public static List<string> FoundGuides(string addons)
    {
        var found = new List<string>();
        foreach (string n in GuideNames) if (Directory.Exists(Path.Combine(addons, n))) found.Add(n);
        return found;
    }

    /// <summary>The guide's title as it names itself: the ## Title line of its own .toc. Null when
    /// the folder has no readable .toc. The colour codes a guide writes into its name are taken out;
    /// a name too long to fit the line is refused.</summary>
    public static string FoundTitle(string addons)
    {
        // While ShowFoundNames is off, this always returns null, and the .toc is never read.
        if (!ShowFoundNames) return null;
        try {
            string toc = Path.Combine(Path.Combine(addons, ReplacedName), ReplacedName + ".toc");
            if (!File.Exists(toc)) return null;
            foreach (string line in File.ReadAllLines(toc))
                if (line.StartsWith("## Title:")) {
                    // "## Title:" is 9 characters long. The pattern removes colour starts (|c plus
                    // 8 hex digits), colour ends (|r) and embedded textures (|T...|t) before
                    // trimming.
                    string t = Regex.Replace(line.Substring(9), @"\|c[0-9A-Fa-f]{8}|\|r|\|T[^|]*\|t",
                                             "").Trim();
                    // A title must be 1 to 40 characters after stripping; anything else falls back
                    // to the generic wording.
                    return (t.Length > 0 && t.Length <= 40) ? t : null;
                }
        } catch (Exception) { }
        return null;
    }

    /// <summary>The guide's name for the text, but only when the one guide named is the replaced one.</summary>
    public static string GuideTitle(string addons, List<string> names)
    {
        // With two guides, or only the second guide, the generic wording is used instead of a
        // title.
        return (names != null && names.Count == 1 && names[0] == ReplacedName) ? FoundTitle(addons) : null;
    }

    /// <summary>How the guides come to: "the old guide addon" for one, "the old guide addons" for two.</summary>
    public static string Guides(int kinds)
    {
        // A count of 0 takes the singular wording, the same as 1.
        return kinds <= 1 ? "old guide addon" : "old guide addons";
    }

    // ------------------------------------------------------------------ payload
    internal static Stream PayloadStream() {
        Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("payload.zip");
        if (s == null) throw new InvalidOperationException("this setup file carries no payload");
        return s;
    }

    public static Payload ReadManifest() {
        var p = new Payload();
        using (Stream s = PayloadStream())
        using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read)) {
            ZipArchiveEntry e = zip.GetEntry("manifest.txt");
            if (e == null) throw new InvalidOperationException("the payload has no manifest");
            using (StreamReader r = new StreamReader(e.Open(), Encoding.UTF8))
                for (string line; (line = r.ReadLine()) != null; ) {
                    if      (line.StartsWith("version "))  p.Version  = line.Substring(8).Trim();
                    else if (line.Trim() == "kind test")   p.TestKind = true;
                    else if (line.StartsWith("ahversion ")) p.AhVersion = line.Substring(10).Trim();
                    else if (line.StartsWith("built "))    p.Built    = line.Substring(6).Trim();
                    else {
                        int cut = line.IndexOf("  ");
                        // A file line is a SHA-256 hex digest of 64 characters, two spaces, then
                        // the path inside the archive, so the path starts at 66. Any other line
                        // that is not a known keyword is skipped without error.
                        if (cut == 64) {
                            string f = line.Substring(66);
                            // The key's hash is kept apart from every file list, so Extract never
                            // writes it out and never checks it.
                            if (f == Ah.KeyEntry)                              p.KeyHash = line.Substring(0, 64);
                            else if (f.StartsWith("AHTip/") || f.StartsWith("AHApp/"))
                                p.AhManifest[f] = line.Substring(0, 64);
                            else if (f.StartsWith("XPUpdate/"))                p.UpdManifest[f] = line.Substring(0, 64);
                            else                                              p.Manifest[f] = line.Substring(0, 64);
                        }
                    }
                }
        }
        if (p.Manifest.Count == 0) throw new InvalidOperationException("the payload holds no XPedition");
        foreach (string f in p.Manifest.Keys)                     // this setup belongs to this one addon; refuse a payload of something else
            if (!f.StartsWith("XPedition/")) throw new InvalidOperationException("the payload holds something other than XPedition");
        if (p.AhVersion == null) p.AhManifest.Clear();            // AHTip files without a version belong to no part
        else if (p.AhManifest.Count == 0) p.AhVersion = null;     // and a part with no files to it is no part
        return p;
    }

    public static string Extract(Payload p, Progress prog) {
        string temp = Path.Combine(Path.GetTempPath(), "XPeditionSetup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temp);
        try {
            // Example: with 100 XPedition files the bar runs to 200. Extraction fills up to the
            // first half, and verification fills the second.
            int total = p.Manifest.Count * 2, done = 0;        // every XPedition file: read out of the archive, then verified
            using (Stream s = PayloadStream())
            using (ZipArchive zip = new ZipArchive(s, ZipArchiveMode.Read)) {
                // The trailing separator stops a sibling folder whose name merely begins with the
                // temp folder's name from passing the prefix test below.
                string root = Path.GetFullPath(temp) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry e in zip.Entries) {
                    if (e.FullName.EndsWith("/") || e.FullName == Ah.KeyEntry) continue;      // the key is not extracted
                    // An entry name holding ".." resolves outside temp here and is refused by the
                    // check that follows.
                    string dest = Path.GetFullPath(Path.Combine(temp, e.FullName.Replace('/', Path.DirectorySeparatorChar)));
                    if (!dest.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidOperationException("the payload holds a path outside its folder");
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream src = e.Open()) using (FileStream dst = File.Create(dest)) src.CopyTo(dst);
                    // Entries beyond the XPedition files, such as AHTip or updater files, also
                    // count, so done is capped at total.
                    if (prog != null && e.FullName != "manifest.txt") prog("prepare", Math.Min(++done, total), total);
                }
            }
            // Done is reset to the XPedition count, so verification always fills exactly the
            // second half, however many other entries were extracted.
            done = p.Manifest.Count;
            foreach (KeyValuePair<string, string> kv in p.Manifest) {
                string f = Path.Combine(temp, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(f) || Engine.Sha256(f) != kv.Value)
                    throw new InvalidOperationException("the setup file is damaged (" + kv.Key + "). Copy it again.");
                if (prog != null) prog("prepare", ++done, total);
            }
            // The AHTip and updater files are checked too, but without progress, because total
            // counted only XPedition's files.
            foreach (var group in new[] { p.AhManifest, p.UpdManifest })
                foreach (KeyValuePair<string, string> kv in group) {
                    string f = Path.Combine(temp, kv.Key.Replace('/', Path.DirectorySeparatorChar));
                    if (!File.Exists(f) || Engine.Sha256(f) != kv.Value)
                        throw new InvalidOperationException("the setup file is damaged (" + kv.Key + "). Copy it again.");
                }
            return temp;
        } catch (Exception) {
            // A half-extracted folder is never left behind in the temp directory.
            try { Directory.Delete(temp, true); } catch (Exception) { /* the failure is what is reported */ }
            throw;
        }
    }

    // ------------------------------------------------------------------ clients
    public static bool LooksLikeGame(string dir) {
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return false;
        return Directory.Exists(Path.Combine(dir, "Interface")) ||
               File.Exists(Path.Combine(dir, "Wow.exe"));
    }

    /// <summary>The client's build id (the second line of .flavor.info),
    /// or null when the file is absent.</summary>
    public static string FlavorCode(string dir) {
        string info = Path.Combine(dir, ".flavor.info");
        if (!File.Exists(info)) return null;
        try {
            // Line endings are normalised first, so a file written with CRLF yields the same
            // second line.
            string[] lines = File.ReadAllText(info).Replace("\r", "").Split('\n');
            // An empty string, unlike null, means the file exists but names no build. WhyForCode
            // then refuses it with the generic message.
            return lines.Length > 1 ? lines[1].Trim() : "";
        } catch (Exception) { return ""; }
    }

    public static string NotForeverWhy(string dir) {
        string code = FlavorCode(dir);
        // A null code falls back to the folder name, but only when the file is missing. An
        // unreadable or one-line file does not fall back.
        if (code == null)
            // no .flavor.info: only the folder name can be told
            return string.Equals(Path.GetFileName(dir.TrimEnd('\\', '/')), "_forever_", StringComparison.OrdinalIgnoreCase)
                ? null : NotForever;
        return WhyForCode(code);
    }

    // the build ids of the other games, for the message that names them
    static readonly string[,] OtherGames = new string[,] { { "wow", "Retail" }, { "wow_anniversary", "Anniversary" },
        { "wow_classic", "Classic" }, { "wow_classic_era", "Classic Era" } };

    /// <summary>Why a recorded build id is not the game wanted, or null: only
    /// ForeverCode (the game XPedition installs into) is accepted.</summary>
    public static string WhyForCode(string code) {
        if (string.Equals(code, ForeverCode, StringComparison.OrdinalIgnoreCase)) return null;
        for (int i = 0; i < OtherGames.GetLength(0); i++)
            if (string.Equals(code, OtherGames[i, 0], StringComparison.OrdinalIgnoreCase))
                return "That folder is World of Warcraft " + OtherGames[i, 1] + ".\nChoose the one named _forever_.";
        return Engine.NotForever;
    }

    public static bool IsForever(string dir) {
        return LooksLikeGame(dir) && NotForeverWhy(dir) == null;
    }

    public static string FindGame(string arg) {
        string why;
        return FindGame(arg, out why);
    }

    // Same as above; when the folder given is a game but not the right one, why holds the reason.
    public static string FindGame(string arg, out string why) {
        why = null;
        if (arg != null) {
            string t = arg.TrimEnd('\\', '/');
            // A path made only of slashes trims to nothing and finds no game.
            if (t.Length == 0) return null;
            try {
                // A nested _forever_ is tried before the folder itself. Picking the parent client
                // folder therefore still lands on the right copy.
                string nested = Path.Combine(t, "_forever_");       // picked a client's folder: take its forever copy
                if (IsForever(nested)) return Path.GetFullPath(nested);
                // why is set only when the folder is a game. For a folder that is not a game, null
                // is returned with why still null.
                if (LooksLikeGame(t)) { why = NotForeverWhy(t); if (why == null) return Path.GetFullPath(t); }
            } catch (Exception) { }
            return null;
        }
        // Both registry views are read. Each install path adds itself and its parent, because
        // _forever_ sits beside the other clients.
        var bases = new List<string>();
        foreach (string key in new string[] {
                    @"SOFTWARE\WOW6432Node\Blizzard Entertainment\World of Warcraft",
                    @"SOFTWARE\Blizzard Entertainment\World of Warcraft" }) {
            try {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key)) {
                    if (k == null) continue;
                    string ip = k.GetValue("InstallPath") as string;
                    if (string.IsNullOrEmpty(ip)) continue;
                    ip = ip.TrimEnd('\\', '/');
                    bases.Add(ip);                                   // a client's folder
                    string parent = Path.GetDirectoryName(ip);
                    if (parent != null) bases.Add(parent);           // its folder: where _forever_ sits beside _retail_
                }
            } catch (Exception) { }
        }
        bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "World of Warcraft"));
        bases.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "World of Warcraft"));
        foreach (DriveInfo d in DriveInfo.GetDrives())
            if (d.DriveType == DriveType.Fixed) {
                bases.Add(Path.Combine(d.Name, "World of Warcraft"));
                bases.Add(Path.Combine(d.Name, "Games", "World of Warcraft"));
            }
        // The first candidate that passes IsForever wins, so registry entries take precedence over
        // the fixed-drive guesses.
        foreach (string b in bases) {
            string cand = Path.Combine(b, "_forever_");
            if (IsForever(cand)) return Path.GetFullPath(cand);
        }
        return null;
    }

    /// <summary>The full path of a WoW program running out of the game's own folder,
    /// or a short note naming it when its path cannot be read; null when no game is running.</summary>
    public static string RunningGame(string game) {
        // The trailing separator keeps a folder such as "_forever_2" from matching "_forever_".
        string prefix = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        foreach (Process p in Process.GetProcesses()) {
            using (p) {
                string name;
                try { name = p.ProcessName; } catch (Exception) { continue; }
                if (!name.StartsWith("Wow", StringComparison.OrdinalIgnoreCase)) continue;
                string path = null;
                try { path = p.MainModule.FileName; } catch (Exception) { }
                // A Wow process whose path cannot be read counts as running here. The run stops at
                // the first such process even if it may belong to another client.
                if (path == null) return name + ".exe, folder unknown";
                if (Path.GetFullPath(path).StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return path;
            }
        }
        return null;
    }

    /// <summary>Whether the game's AddOns folder can be written here — this user,
    /// no elevation asked.</summary>
    public static bool CanWrite(string game) {
        try {
            string dir = Path.Combine(game, "Interface", "AddOns");
            // Unlike CanWriteProbe, this creates Interface\AddOns when it is missing.
            Directory.CreateDirectory(dir);
            string test = Path.Combine(dir, ".xpedition-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(test, "x");
            File.Delete(test);
            return true;
        } catch (Exception) {
            return false;
        }
    }

    /// <summary>Whether the game can be written here — this user, no elevation asked.
    /// Creates nothing: when Interface/AddOns is missing the probe falls back to Interface
    /// and then to the client folder itself.</summary>
    public static bool CanWriteProbe(string game) {
        string dir = Path.Combine(game, "Interface", "AddOns");
        // Each fallback is one level up, so the probe always writes into a folder that already
        // exists.
        if (!Directory.Exists(dir)) dir = Path.Combine(game, "Interface");
        if (!Directory.Exists(dir)) dir = game;
        try {
            string test = Path.Combine(dir, ".xpedition-write-test-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(test, "x");
            File.Delete(test);
            return true;
        } catch (Exception) {
            return false;
        }
    }

    public static bool IsElevated() {
        using (WindowsIdentity id = WindowsIdentity.GetCurrent())
            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public static Facts Gather(string game, bool probeWrite) {
        var f = new Facts();
        f.Game = game;
        // With no game, every other field keeps its default.
        if (game == null) return f;                 // no folder yet: nothing more can be asked
        string addons = Path.Combine(Path.Combine(game, "Interface"), "AddOns");
        f.Running   = RunningGame(game);
        f.HaveOld   = Directory.Exists(Path.Combine(addons, OldAddonName));
        // Both list passes run with write false. They only count, write no file, and never use the
        // null backup.
        var guides = new InstallResult();         // throwaway counts: only the lists below are asked of it
        UpdateAddonLists(game, null, FoundGuides(addons), guides, false);
        f.GuidesOff = guides.GuidesOffKinds;
        var left = new RemoveResult();
        RemoveLists(game, null, left, false);
        f.GuidesOn  = left.GuidesOnKinds;
        f.OtherTitle = GuideTitle(addons, guides.OffNames);
        f.AhInstalled = Ah.InstalledVersion(addons);
        f.AhRemovable = Ah.Removable(game);
        f.AhRemovesAddon = Ah.RemovesAddon(game);
        f.AhKey       = Ah.KeySaved();
        f.Installed = InstalledVersion(addons);
        // Elevation counts only when the probe fails. Without probeWrite, NeedsAdmin is always
        // false.
        f.NeedsAdmin = probeWrite && !CanWriteProbe(game) && !IsElevated();
        f.UpdMode   = Upd.ReadMode(game);
        // An old-name copy is offered back only while no old-name folder is already in the game.
        if (!f.HaveOld)
            try {
                foreach (string s in Directory.GetDirectories(game, "AddOns-replaced-*")) {
                    if (Directory.Exists(Path.Combine(s, OldAddonName))) { f.CanPutBackOld = true; break; }
                }
            } catch (Exception) { }
        f.Earlier = FindEarlier(game, f.Installed);
        return f;
    }

    /// <summary>The newest earlier copy of XPedition the backups hold that is not the one in the
    /// game; null when there is none.</summary>
    public static EarlierCopy FindEarlier(string game, string installed) {
        if (installed == null) return null;
        try {
            var dirs = new List<string>(Directory.GetDirectories(game, "AddOns-replaced-*"));
            // The names carry a yyyyMMdd-HHmmss stamp, so ordinal order is time order. A "-2"
            // suffix sorts after its unsuffixed twin.
            dirs.Sort(string.CompareOrdinal); dirs.Reverse();                   // the newest backup first: the names hold its time
            bool oldInGame = Directory.Exists(
                Path.Combine(Path.Combine(Path.Combine(game, "Interface"), "AddOns"), OldAddonName));
            foreach (string d in dirs) {
                string x = Path.Combine(d, AddonName);
                if (Directory.Exists(x)) {
                    string v = TocVersion(Path.Combine(x, AddonName + ".toc"));
                    // A copy whose .toc names no version is passed over, as is one of the
                    // installed version.
                    if (v.Length > 0 && v != installed) return new EarlierCopy { Backup = d, Name = AddonName, Version = v };
                }
                string o = Path.Combine(d, OldAddonName);
                // The old-name copy is accepted even when its version reads "".
                if (!oldInGame && Directory.Exists(o))
                    return new EarlierCopy { Backup = d, Name = OldAddonName, Version = TocVersion(Path.Combine(o, OldAddonName + ".toc")) };
            }
        } catch (Exception) { }
        return null;
    }

    /// <summary>The version of the XPedition already in the game: null when there is none,
    /// "" when its .toc names no version.</summary>
    public static string InstalledVersion(string addons) {
        string path = Path.Combine(addons, AddonName, "XPedition.toc");
        // The folder's existence decides null versus "". A missing or unreadable .toc inside an
        // existing folder gives "".
        if (!Directory.Exists(Path.Combine(addons, AddonName))) return null;
        try {
            foreach (string line in File.ReadAllLines(path))
                if (line.StartsWith("## Version:")) return line.Substring(11).Trim();
        } catch (Exception) { }
        return "";
    }

    // ------------------------------------------------------------------ install
    public static InstallResult Install(string game, Payload p, string temp, Action<string> say, Progress prog, bool withAh) {
        return Install(game, p, temp, say, prog, withAh, new InstallResult());
    }

    public static InstallResult Install(string game, Payload p, string temp,
                                        Action<string> say, Progress prog, bool withAh, InstallResult res) {
        string addons = Path.Combine(game, "Interface", "AddOns");
        var guides = FoundGuides(addons);
        Directory.CreateDirectory(addons);

        // This only picks a name. The folder is created later, and only if something is moved or
        // backed up into it.
        string backup = FreshFolder(game, "AddOns-replaced-");        // made only when there is an old folder to put in it
        res.Changed = true;
        // Both the current and the old-name folder go into the same backup. An old-name folder is
        // therefore never left active beside the new copy.
        foreach (string f in new string[] { AddonName, OldAddonName }) {
            string old = Path.Combine(addons, f);
            if (Directory.Exists(old)) {
                Directory.CreateDirectory(backup);                    // only once there is something to put in it
                Directory.Move(old, Path.Combine(backup, f));
                res.MovedOld = true;
                say(f == AddonName
                      ? "Older XPedition moved to: " + Path.Combine(backup, f)
                      : "The earlier XPedition moved to: " + backup);
            }
        }
        if (res.MovedOld) res.Backup = backup;
        // Stopping here leaves the old copies moved aside with nothing yet copied in.
        Point("install-moved");
        res.Copied = CopyTree(Path.Combine(temp, AddonName), Path.Combine(addons, AddonName), prog, p.Manifest.Count);
        say("Copied XPedition: " + res.Copied + " files");

        int idx = 0;
        foreach (KeyValuePair<string, string> kv in p.Manifest) {
            // Manifest keys all begin with "XPedition/", so joining them to AddOns points at the
            // installed files.
            string f = Path.Combine(addons, kv.Key.Replace('/', Path.DirectorySeparatorChar));
            if (!File.Exists(f) || Sha256(f) != kv.Value) {
                res.Bad++;
                res.BadFiles.Add(kv.Key);
                // Only the first 5 mismatches are spelled out; BadFiles keeps them all.
                if (res.Bad <= 5) say("  does not match: " + kv.Key);
            }
            if (prog != null) prog("check", ++idx, p.Manifest.Count);
        }
        if (Directory.Exists(backup)) res.Backup = backup;            // before the early return, so a failed install says where the old copy sits
        // The early return also skips MarkBackup, so the backup of a failed install is never
        // pruned by a later run.
        if (res.Bad > 0) {                                             // nothing that failed the copy is turned on in the lists
            say("");
            say(res.Bad + " of " + p.Manifest.Count + " files did not copy correctly." +
                (res.MovedOld ? " The older copy is in " + backup : ""));
            return res;
        }
        res.Checked = p.Manifest.Count;
        say("Checked: " + p.Manifest.Count + " files match.");

        if (prog != null) prog("lists", 0, 1);
        // This must be read before CarrySettings, which may create XPedition.lua itself.
        res.HadSettings = HasSavedSettings(game);
        res.Settings = CarrySettings(game);
        if (res.Settings > 0) say("Settings carried over from the addons XPedition replaces: " + res.Settings + " account(s)");

        UpdateAddonLists(game, backup, guides, res, true);
        if (res.Added > 0) say("Added XPedition to the addon list of " + res.Added + " character(s)");
        if (res.ReplacedOff > 0) {
            string title = GuideTitle(addons, res.OffNames);
            bool many    = res.GuidesOffKinds > 1;
            say((title ?? "The " + Guides(res.GuidesOffKinds)) +
                " switched off for " + res.ReplacedOff +
                " character(s): " + (many ? "they cannot run with XPedition." : "the two cannot run together."));
            say((title != null ? title + "'s folder was" : (many ? "Their folders were" : "Its folder was")) +
                " not touched. To go back: run this file with /uninstall.");
        }

        if (withAh && p.AhVersion != null) {
            res.Ah = Ah.Install(game, p, temp, backup, res, say, prog);
            // AHTip's failures are added in before the updater test below, so a failed AHTip
            // install also skips the updater.
            res.Bad += res.Ah.Bad;
        }
        if (p.HasUpdates && !Upd.Off && res.Bad == 0) {
            res.Upd = Upd.Install(game, p, temp,
                                  !withAh || p.AhVersion == null, say);
            res.Bad += res.Upd.Bad;
        } else if (p.HasUpdates && Upd.Off && res.Bad == 0) {
            res.UpdOff = true;
            Upd.NoticeOff(game, say);
        }

        // The backup can exist even when no addon folder was moved. Backed-up AddOns.txt files or
        // AHTip files also create it.
        if (Directory.Exists(backup)) {
            res.Backup = backup;
            // The setup's own backups are marked, so a later run can prune them
            // without ever counting a folder of the client's as one of them.
            MarkBackup(backup);
        }
        // Pruning happens only on a fully clean run, after the new backup has its mark.
        if (res.Bad == 0) res.Pruned = PruneBackups(game, backup, KeepBackupsNow, say);
        if (prog != null) prog("lists", 1, 1);
        return res;
    }

    /// <summary>Put the backup mark on a new backup folder. Never overwrites a mark that
    /// is already there.</summary>
    static void MarkBackup(string backup) {
        try {
            string mark = Path.Combine(backup, BackupMark);
            if (!File.Exists(mark))
                File.WriteAllText(mark, "Made by XPedition Setup on " +
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") +
                    ". Setup may delete this folder when it is not one of the newest backups it keeps.\r\n",
                    new UTF8Encoding(false));
        } catch (Exception) { }      // a mark that could not be written only means the backup is not deleted
    }

    // The same folder, however the path is written.
    static bool SameFolder(string a, string b) {
        return a != null && b != null &&
               string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The backup folders a prune would delete: keeps the newest keep among the setup's own
    /// backups (named AddOns-replaced-* and marked, see MarkBackup), and never the one protect names.</summary>
    public static List<string> PruneList(string game, string current, bool newBackup, int keep, string protect) {
        var found = new List<string>();
        if (keep <= 0 || !newBackup) return found;                          // nothing added, nothing older to count
        var marked = new List<string>();
        try {
            foreach (string d in Directory.GetDirectories(game, "AddOns-replaced-*"))
                if (File.Exists(Path.Combine(d, BackupMark)) && !SameFolder(d, current)) marked.Add(d);
        } catch (Exception) { return found; }
        marked.Sort(string.CompareOrdinal);                                 // the timestamps sort oldest first, so count from the newest
        marked.Reverse();
        // Example: keep 3, marked backups newest first A, B, C, D, and protect is C. A and B are
        // kept, then C is protected, and D is deleted. If protect is A instead, C and D are both
        // deleted. A protected copy always takes a slot, even past keep.
        int keptNow = 1;                                                    // the backup this very run made
        foreach (string d in marked) {
            if (SameFolder(d, protect)) { keptNow++; continue; }            // the copy that may be gone back to is kept
            if (keptNow < keep) { keptNow++; continue; }
            found.Add(d);
        }
        return found;
    }

    /// <summary>How many backups the next run would delete, given how it would be run.</summary>
    public static int PruneCount(string game, bool willBackUp, string installed, string version, int keep) {
        if (game == null || keep <= 0 || !willBackUp) return 0;
        string guard = null;
        // The install has not happened yet. The earlier copy is therefore looked up against the
        // version about to be installed, as PruneBackups will do after installing.
        if (string.IsNullOrEmpty(installed) || installed == version) {
            EarlierCopy earlier = FindEarlier(game, version);
            if (earlier != null) guard = earlier.Backup;
        }
        // current is null because the new backup does not exist yet. SameFolder is false for null,
        // so no marked folder is excluded.
        return PruneList(game, null, true, keep, guard).Count;
    }

    /// <summary>Delete the setup's own backup folders, keeping the newest keep of them (and the earlier
    /// copy that may be gone back to). say(line) reports each line.
    /// Returns how many were deleted.</summary>
    public static int PruneBackups(string game, string current, int keep, Action<string> say) {
        // A run that made no backup deletes nothing, whatever keep is.
        if (keep <= 0 || current == null || !Directory.Exists(current)) return 0;
        string guard = null;
        try {
            // This reads the version just installed, so the guarded copy is one that differs from
            // it.
            string installed = TocVersion(Path.Combine(Path.Combine(Path.Combine(Path.Combine(game, "Interface"), "AddOns"), AddonName), AddonName + ".toc"));
            EarlierCopy earlier = FindEarlier(game, installed);
            if (earlier != null) guard = earlier.Backup;
        } catch (Exception) { }
        int deleted = 0;
        foreach (string d in PruneList(game, current, true, keep, guard)) {
            try { Directory.Delete(d, true); deleted++; }
            catch (Exception e) { say("An older backup could not be deleted (" + e.GetType().Name + "): " + d); }
        }
        if (deleted > 0)
            say("Deleted " + deleted + " older backup folder" + (deleted == 1 ? "" : "s") +
                "; the newest " + keep + " stay.");
        return deleted;
    }

    // ------------------------------------------------------------------ remove
    public static RemoveResult Uninstall(string game, Action<string> say) {
        return Uninstall(game, say, true, new RemoveResult());
    }

    public static RemoveResult Uninstall(string game, Action<string> say, bool putBackOld, RemoveResult res) {
        return Uninstall(game, say, putBackOld, res, true);
    }

    public static RemoveResult Uninstall(string game, Action<string> say, bool putBackOld, RemoveResult res, bool removeAh) {
        string addons = Path.Combine(game, "Interface", "AddOns");
        res.Changed = true;
        Directory.CreateDirectory(addons);
        string removed = FreshFolder(game, "AddOns-removed-");        // made only when there is something to move aside
        string mine = Path.Combine(addons, AddonName);
        if (Directory.Exists(mine)) {
            Directory.CreateDirectory(removed);                       // only once there is something to put in it
            Directory.Move(mine, Path.Combine(removed, AddonName));
            res.WasInstalled = true;
            res.Removed = removed;
            say("XPedition moved to: " + Path.Combine(removed, AddonName));
            Point("remove-moved");                                    // the stop point a test of an interrupted run stops at
        } else {
            say("XPedition is not installed in this folder.");
        }
        // Only the newest backup holding an old-name copy is used, and it is copied, not moved, so
        // the backup stays whole.
        if (putBackOld && !Directory.Exists(Path.Combine(addons, OldAddonName))) {
            string best = null;
            foreach (string d in Directory.GetDirectories(game, "AddOns-replaced-*"))
                if (Directory.Exists(Path.Combine(d, OldAddonName)))
                    if (best == null || string.CompareOrdinal(d, best) > 0) best = d;
            if (best != null) {
                CopyTree(Path.Combine(best, OldAddonName), Path.Combine(addons, OldAddonName), null, 0);
                res.PutBackOld = true;
                say("The earlier XPedition put back from: " + best);
            }
        }
        // removed may still not exist; BackupFile creates it the first time a list file is saved.
        var guides = RemoveLists(game, removed, res, true);
        if (res.ReplacedOn > 0) {
            string title = GuideTitle(addons, guides);
            say((title ?? "The " + Guides(res.GuidesOnKinds)) +
                " switched back on for " + res.ReplacedOn + " character(s).");
        }
        if (removeAh)
            res.Ah = Ah.Uninstall(game, removed, say);
        else {
            res.AhKept = Ah.Removable(game);
            if (res.AhKept)
                say("AHTip, its hourly price update and the price updater were kept.");
        }
        res.Upd = Upd.Uninstall(game, say);
        if (Directory.Exists(removed)) res.Removed = removed;
        return res;
    }

    /// <summary>Put an earlier copy back. A copy named XPedition replaces the installed one
    /// directly; a copy under the old name goes back through Uninstall.</summary>
    public static RemoveResult GoBack(string game, EarlierCopy earlier, Action<string> say, RemoveResult res) {
        return GoBack(game, earlier, say, res, true);
    }

    public static RemoveResult GoBack(string game, EarlierCopy earlier, Action<string> say, RemoveResult res, bool removeAh) {
        string addons = Path.Combine(Path.Combine(game, "Interface"), "AddOns");
        string was = InstalledVersion(addons);         // what leaves
        res.SavedVersion = was;
        // Uninstall moves XPedition away and restores the newest old-name copy. That copy need not
        // be the one earlier named, and WentBackTo is set only if something was restored.
        if (earlier.Name != AddonName) {                // the old-name copy: the uninstall's restore is the whole of it
            Uninstall(game, say, true, res, removeAh);
            if (res.PutBackOld) res.WentBackTo = earlier.Version;
            return res;
        }
        string removed = FreshFolder(game, "AddOns-removed-");
        res.Changed = true;
        string mine = Path.Combine(addons, AddonName);
        if (Directory.Exists(mine)) {
            Directory.CreateDirectory(removed);
            Directory.Move(mine, Path.Combine(removed, AddonName));
            res.WasInstalled = true;
            res.Removed = removed;
            say("XPedition " + was + " moved to: " + Path.Combine(removed, AddonName));
        }
        // Stopping here leaves the current copy moved aside and nothing put back in its place.
        Point("goback-moved");                          // where an interrupted go-back stops its test
        // The copy is made even when no XPedition was installed. The backup keeps its own copy.
        CopyTree(Path.Combine(earlier.Backup, AddonName), mine, null, 0);
        say("XPedition " + earlier.Version + " put back from: " + earlier.Backup);
        res.WentBackTo = earlier.Version;
        if (Upd.Hold(game, was, say)) res.Held = was;
        return res;
    }

    // ------------------------------------------------------------------ shared machinery
    static string JoinLines(List<string> lines, string nl) {
        var sb = new StringBuilder();
        for (int i = 0; i < lines.Count; i++) {
            // Example: "a\nb\n" splits into a, b and "". The output is "a\nb\n" again; a file
            // without a final break gains one.
            if (i == lines.Count - 1 && lines[i].Length == 0) break;          // the split's last empty entry is not a line
            sb.Append(lines[i]).Append(nl);
        }
        return sb.ToString();
    }

    // every file and folder under src copied to dst; prog null for no reporting
    static int CopyTree(string src, string dst, Progress prog, int total) {
        int count = 0;
        Directory.CreateDirectory(dst);
        foreach (string dir in Directory.GetDirectories(src, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(dst, dir.Substring(src.Length).TrimStart('\\', '/')));   // slash trimmed: never rooted outside dst
        foreach (string file in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) {
            // Files already in dst are overwritten.
            File.Copy(file, Path.Combine(dst, file.Substring(src.Length).TrimStart('\\', '/')), true);
            count++;
            if (prog != null) prog("copy", Math.Min(count, total), total);
        }
        return count;
    }

    public static string Sha256(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream fs = File.OpenRead(path)) {
            byte[] bytes = sha.ComputeHash(fs);
            var sb = new StringBuilder(64);
            // The output is lowercase hex, and the manifest comparison is exact, so manifest
            // digests must be lowercase too.
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    /// <summary>A timestamped folder name that does not exist yet; a number is added when
    /// one of that time is already there.</summary>
    static string FreshFolder(string game, string prefix) {
        string name = Path.Combine(game, prefix + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
        string chosen = name;
        // A folder from the same second gets "-2", "-3" and so on.
        for (int n = 2; Directory.Exists(chosen); n++) chosen = name + "-" + n;
        return chosen;
    }

    /// <summary>Copies a client file to the run's backup folder (mirroring its place under the game)
    /// before the run rewrites it.</summary>
    internal static void BackupFile(string game, string backup, string file) {
        string rel = file.Substring(Path.GetFullPath(game).TrimEnd('\\').Length);   // "\WTF\Account\..."
        string tail = rel.TrimStart('\\', '/');
        string dest = Path.Combine(backup, tail);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // The first copy in a run is the state before the run, so later rewrites of the same file
        // never replace it.
        if (!File.Exists(dest)) File.Copy(file, dest);
    }

    public static bool HasSavedSettings(string game) {
        try {
            string acct = Path.Combine(Path.Combine(game, "WTF"), "Account");
            if (!Directory.Exists(acct)) return false;
            foreach (string d in Directory.GetDirectories(acct)) {
                string v = Path.Combine(Path.Combine(d, "SavedVariables"), "XPedition.lua");
                if (File.Exists(v)) return true;
            }
        } catch (Exception) { }
        return false;
    }

    /// <summary>Copy each account's settings of the two addons XPedition replaces into
    /// XPedition.lua. Never overwrites: an account that already has XPedition's own settings
    /// keeps them. Both files are joined, with a line break wherever one does not end.</summary>
    static int CarrySettings(string game) {
        int made = 0;
        string acct = Path.Combine(game, "WTF", "Account");
        if (!Directory.Exists(acct)) return 0;
        foreach (string d in Directory.GetDirectories(acct)) {
            string sv  = Path.Combine(d, "SavedVariables");
            string xpe = Path.Combine(sv, AddonName + ".lua");
            // An account with XPedition's own settings is left alone, even if it is empty.
            if (File.Exists(xpe)) continue;
            using (MemoryStream ms = new MemoryStream()) {
                // The replaced guide's file comes first, then the old-name file, in one
                // byte-for-byte stream.
                foreach (string from in new string[] { ReplacedName, OldAddonName }) {
                    string theirs = Path.Combine(sv, from + ".lua");
                    if (File.Exists(theirs)) {
                        byte[] body = File.ReadAllBytes(theirs);
                        ms.Write(body, 0, body.Length);
                        // An empty file adds nothing and no line break.
                        if (body.Length > 0 && body[body.Length - 1] != (byte)'\n')
                            ms.Write(new byte[] { 13, 10 }, 0, 2);        // a file not ending in a line break, joined to the next
                    }
                }
                if (ms.Length == 0) continue;                             // neither addon saved anything here
                File.WriteAllBytes(xpe, ms.ToArray());
                made++;
            }
        }
        return made;
    }

    /// <summary>Rewrites a record that still names guides by name in the coded form.
    /// True when it was rewritten.</summary>
    static bool UpgradeRecord(string game) {
        string path = Path.Combine(game, TurnedOffRecord);
        try {
            if (!File.Exists(path)) return false;
            string text = File.ReadAllText(path, Encoding.UTF8);
            bool named = false;
            foreach (string g in GuideNames)
                if (text.IndexOf("|" + g, StringComparison.OrdinalIgnoreCase) >= 0) named = true;
            if (!named) return false;
            WriteRecord(game, ReadRecord(game));
            return true;
        } catch (Exception) { return false; }    // a record that cannot be rewritten stays
    }

    /// <summary>The rows of the turned-off record, each as relative path, a |, and the guide's name;
    /// a number after the | is read as a position in GuideNames.</summary>
    static List<string> ReadRecord(string game) {
        var rows = new List<string>();
        string path = Path.Combine(game, TurnedOffRecord);
        try {
            if (!File.Exists(path)) return rows;
            foreach (string raw in File.ReadAllLines(path, Encoding.UTF8)) {
                string line = raw.Trim();
                // A row without a "|" past the first character is skipped. A row with an unknown
                // name or a number outside 1..GuideNames.Length is kept as written.
                int cut = line.LastIndexOf('|');
                if (line.Length == 0 || line.StartsWith("#") || cut <= 0) continue;
                int idx;
                // Example: "WTF\Account\A\AddOns.txt|2" reads back as
                // "WTF\Account\A\AddOns.txt|RXPGuides".
                if (int.TryParse(line.Substring(cut + 1), out idx) && idx >= 1 && idx <= GuideNames.Length)
                    rows.Add(Entry(line.Substring(0, cut), GuideNames[idx - 1]));
                else rows.Add(line);
            }
        } catch (Exception) { }
        return rows;
    }

    // A name's code in the turned-off file: its position in GuideNames plus one.
    static string Coded(string entry) {
        int cut = entry.LastIndexOf('|');
        if (cut <= 0) return entry;
        string name = entry.Substring(cut + 1);
        for (int i = 0; i < GuideNames.Length; i++)
            if (string.Equals(name, GuideNames[i], StringComparison.OrdinalIgnoreCase))
                return entry.Substring(0, cut + 1) + (i + 1);
        return entry;
    }

    static void WriteRecord(string game, List<string> record) {
        var sb = new StringBuilder("# what XPedition Setup switched off (by code); a remove switches back on only these\r\n");
        foreach (string e in record) sb.Append(Coded(e)).Append("\r\n");
        File.WriteAllText(Path.Combine(game, TurnedOffRecord), sb.ToString(), new UTF8Encoding(false));
    }

    static int Find(List<string> lines, string name) {
        for (int i = 0; i < lines.Count; i++)
            if (lines[i].StartsWith(name + ":", StringComparison.OrdinalIgnoreCase)) return i;
        return -1;
    }

    static string Entry(string rel, string name) { return rel + "|" + name; }
    /// <summary>
    /// Any line with "disabled" anywhere in it counts as off.
    /// </summary>
    static bool IsOff(string line) { return line.ToLowerInvariant().Contains("disabled"); }

    static string Rel(string game, string file) {
        string gameDir = Path.GetFullPath(game).TrimEnd('\\');
        string rel = file.Substring(gameDir.Length);     // starts with '\' whether the game path carries a trailing backslash or not
        return rel.TrimStart('\\');
    }

    /// <summary>Adds XPedition to every character's addon list under WTF\Account (on unless the
    /// replaced guide is listed off), and where XPedition is on, switches every found guide off and
    /// records it in the turned-off file. write == true changes the lists, backing up every file;
    /// otherwise only the counts in res are filled.</summary>
    static void UpdateAddonLists(string game, string backup, List<string> guides, InstallResult res, bool write) {
        string acct = Path.Combine(Path.Combine(game, "WTF"), "Account");
        if (!Directory.Exists(acct)) return;

        // The record is upgraded before it is read, so named and coded rows never mix in one
        // write.
        if (write) UpgradeRecord(game);
        var record = write ? ReadRecord(game) : new List<string>();
        bool changed = false;
        // With no record yet, a replaced guide already off beside an enabled XPedition is recorded too.
        bool recorded = write && !File.Exists(Path.Combine(game, TurnedOffRecord));
        foreach (string file in Directory.GetFiles(acct, "AddOns.txt", SearchOption.AllDirectories)) {
            // Code page 28591 maps each byte to one character and back. Bytes outside ASCII
            // therefore survive the rewrite unchanged.
            string text = Engine.Latin.GetString(File.ReadAllBytes(file));   // byte-faithful
            // The file's own line ending is kept. One CRLF anywhere makes every line CRLF.
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            var lines = new List<string>();
            foreach (string raw in text.Split('\n')) lines.Add(raw.TrimEnd('\r'));
            // The trailing empty entry from the split is dropped, because every line is written
            // back with a line ending.
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);

            int i = Find(lines, AddonName);               // XPedition's own line
            int j = Find(lines, ReplacedName);
            bool jOff = j >= 0 && IsOff(lines[j]);
            bool touch = false;
            bool on;
            if (i < 0) {                                  // absent: XPedition is added
                // A newly added XPedition line follows the replaced guide. It is off where that
                // guide was off, and then no guide is switched off for it.
                on = !jOff;
                lines.Add("XPedition: " + (on ? "enabled" : "disabled"));
                res.Added++;
                if (on) res.TurnedOn++;
                touch = true;
            } else {
                on = !IsOff(lines[i]);
                if (recorded && on && jOff) {
                    string entry = Entry(Rel(game, file), ReplacedName);
                    if (!record.Contains(entry)) { record.Add(entry); changed = true; }
                }
            }
            if (on) res.OnFor++;
            if (on) {                                     // every listed guide switched off
                bool any = false;
                foreach (string g in guides) {
                    int gi = Find(lines, g);
                    // A guide missing from the list is added as disabled and recorded too, so a
                    // later remove can find it.
                    if (gi < 0 || !IsOff(lines[gi])) {
                        if (gi >= 0) lines[gi] = g + ": disabled"; else lines.Add(g + ": disabled");
                        any = true; touch = true;
                        if (!res.OffNames.Contains(g)) res.OffNames.Add(g);
                        string entry = Entry(Rel(game, file), g);
                        if (!record.Contains(entry)) { record.Add(entry); changed = true; }
                    }
                }
                // This counts files with at least one guide switched off, not guides.
                if (any) res.ReplacedOff++;
            }
            if (touch && write) {
                // The file is backed up before it is overwritten. With write false this call is
                // never reached.
                BackupFile(game, backup, file);
                var sb = new StringBuilder();
                foreach (string l in lines) sb.Append(l).Append(nl);
                File.WriteAllBytes(file, Engine.Latin.GetBytes(sb.ToString()));
            }
        }
        res.GuidesOffKinds = res.OffNames.Count;
        // The record is written only when a row was added. With nothing new, the file stays as it
        // was.
        if (write && changed) WriteRecord(game, record);
    }

    /// <summary>Takes XPedition out of every character's addon list and switches back on the guides
    /// the turned-off record names for that file; with no record, the replaced guide is switched back
    /// on wherever XPedition was on. Never adds a guide where it is absent. write == true applies,
    /// backing up every file, and deletes the record; otherwise only the counts are filled.
    /// Returns the guides switched back on.</summary>
    static List<string> RemoveLists(string game, string removed, RemoveResult res, bool write) {
        var turnedOnAgain = new List<string>();
        string acct = Path.Combine(Path.Combine(game, "WTF"), "Account");
        string record = Path.Combine(game, TurnedOffRecord);
        if (write) UpgradeRecord(game);
        // have is read before any deletion below. Without a record, only the replaced guide is
        // switched back on, and only where XPedition was on.
        bool have = File.Exists(record);
        var rows = ReadRecord(game);
        if (Directory.Exists(acct)) {
            foreach (string file in Directory.GetFiles(acct, "AddOns.txt", SearchOption.AllDirectories)) {
                string text = Engine.Latin.GetString(File.ReadAllBytes(file));
                string nl = text.Contains("\r\n") ? "\r\n" : "\n";
                bool hadXpedition = false, xpeOn = false;   // XPedition's own line
                var lines = new List<string>();
                foreach (string raw in text.Split('\n')) {
                    string line = raw.TrimEnd('\r');
                    // Every XPedition line is dropped, however many there are; xpeOn follows the
                    // last of them.
                    if (line.StartsWith("XPedition:", StringComparison.OrdinalIgnoreCase)) {
                        xpeOn = !IsOff(line); hadXpedition = true;   // dropped either way
                    }
                    else lines.Add(line);
                }
                var on = new List<string>();   // the guides to switch back on in this file
                if (have) { string me = Rel(game, file);
                    foreach (string g in GuideNames) if (rows.Contains(Entry(me, g))) on.Add(g); }
                else if (xpeOn) on.Add(ReplacedName);
                bool touch = false;
                foreach (string g in on) {
                    int ri = Find(lines, g);
                    // Only a guide that is present and off is switched on. One absent from the
                    // list is never added.
                    if (ri >= 0 && IsOff(lines[ri])) {
                        // Setting hadXpedition makes sure a file changed only by the switch-on is
                        // still written.
                        lines[ri] = g + ": enabled"; touch = true; hadXpedition = true;
                        if (!turnedOnAgain.Contains(g)) turnedOnAgain.Add(g);
                    }
                }
                if (touch) res.ReplacedOn++;
                // A file with no XPedition line and no guide switched on is left untouched and is
                // not backed up.
                if (hadXpedition) {
                    if (write) {
                        BackupFile(game, removed, file);
                        File.WriteAllBytes(file, Engine.Latin.GetBytes(JoinLines(lines, nl)));
                    }
                }
            }
        }
        res.GuidesOnKinds = turnedOnAgain.Count;
        if (write && have) {
            // The record is backed up into the removed folder before deletion. A second run then
            // finds no record and takes the no-record path.
            BackupFile(game, removed, record);      // copied beside the addon folder before it goes
            File.Delete(record);
        }
        return turnedOnAgain;
    }

    static string TocVersion(string toc) {                 // the .toc's ## Version: line, "" when none
        try {
            if (File.Exists(toc))
                foreach (string line in File.ReadAllLines(toc))
                    if (line.StartsWith("## Version:")) return line.Substring(11).Trim();
        } catch (Exception) { }
        return "";
    }
}
