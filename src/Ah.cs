/*
 * Installs an auction-price addon into a game folder, copies a price updater into a per-user home
 * folder, saves a bundled API key as a DPAPI-protected credential file and registers an hourly
 * scheduled task. Install drives this in order: it backs up and replaces the addon folder while
 * keeping newer price files, adds the addon to each character's list, copies the updater, calls
 * EnsureUserState, sets up the task through schtasks and may wait for a first run. Each change is
 * recorded as key=value lines in a marker file under the home folder. Uninstall, Removable and
 * UndoUserState read that marker and undo only what it lists. The static flags NoTask,
 * HomeOverride, UserOverride and ShotMode are read by the members on every call, so they must be
 * set before any of them run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

/// <summary>Installs and removes the auction price addon, its price updater, its key and its hourly task.</summary>
static class Ah
{
    public const string Folder = "AHTip";                     // the addons own folder under Interface/AddOns
    public const string TaskName = "QuadeVel AH Prices";    // the hourly task; exactly this one
    public const string SampleHome = @"C:\Users\Player\AppData\Local\QuadeVelAH";  // what the screenshot commands show
    /// <summary>
    /// ReadKey looks up this zip entry in the payload and checks the whole entry against the
    /// payload's KeyHash before it unmasks anything.
    /// </summary>
    public const string KeyEntry = "AHKey/key.dat";           // the Blizzard API key this setup may carry
    /// <summary>
    /// These three texts are used by NextSteps, which adds a period to the first two and prints the
    /// third as a heading above the folder path.
    /// </summary>
    public const string KeyNotSaved = "The API key that came with setup wasn't saved";
    public const string RunAgain = "Run setup again to turn on prices";
    public const string RunInFolder = "Run Save-BlizzardApiKey in this folder:";

    /// <summary>
    /// When set, ExistingTask reads an environment variable instead of querying schtasks, and
    /// Install, FirstRun and Uninstall print their schtasks commands instead of running them.
    /// </summary>
    public static bool NoTask;                                // leave the hourly task untouched (tests)
    public static string HomeOverride;                        // /ahhome:, wins over the environment
    public static string UserOverride;                        // /ahuser:, who setup is running as
    /// <summary>
    /// Only HomePrinted reads this, and through it HomeShown and AppFull. Home and App still return
    /// the real folder, so files are still written there.
    /// </summary>
    public static bool ShotMode;                              // screenshots: HomePrinted shows SampleHome

    /// <summary>
    /// Every other path is built from this on each call, so a change to HomeOverride takes effect
    /// at once. GetFullPath makes a relative override or variable absolute against the current
    /// directory.
    /// </summary>
    public static string Home()
    {
        // The override first, then RENTEFEN_AH_HOME, then %LOCALAPPDATA%\QuadeVelAH.
        if (!string.IsNullOrEmpty(HomeOverride)) return Path.GetFullPath(HomeOverride);
        string env = Environment.GetEnvironmentVariable("RENTEFEN_AH_HOME");
        if (!string.IsNullOrEmpty(env)) return Path.GetFullPath(env);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuadeVelAH");
    }

    /// <summary>
    /// The updater folder. Install copies into it and records each name it writes, and Uninstall
    /// deletes only the recorded names from it.
    /// </summary>
    public static string App()
    {
        return Path.Combine(Home(), "app");
    }

    /// <summary>The home folder as printed: with /shots: this is the sample path.</summary>
    public static string HomePrinted() { return ShotMode ? SampleHome : Home(); }

    /// <summary>What the folder line prints: the home folder, shortened.</summary>
    public static string HomeShown() { return ShortPath(HomePrinted()); }

    /// <summary>What a printed command runs from: the app folder, in full.</summary>
    public static string AppFull() { return HomePrinted() + @"\app"; }

    /// <summary>A path with its first and last two parts kept and everything between them cut out.</summary>
    public static string ShortPath(string p)
    {
        // Trailing backslashes are dropped before splitting, so "C:\a\b\c\d\" gives the parts C:,
        // a, b, c, d and becomes "C:\...\c\d".
        string trimmed = p.TrimEnd('\\');
        string[] parts = trimmed.Split('\\');
        int n = parts.Length;
        // Fewer than four parts, such as "C:\x\y", returns the input unchanged, including any
        // trailing backslash.
        if (n < 4) return p;   // already short
        return parts[0] + "\\...\\" + parts[n - 2] + "\\" + parts[n - 1];
    }

    public static string User()
    {
        if (!string.IsNullOrEmpty(UserOverride)) return UserOverride;
        using (System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent())
            return id.Name;
    }

    /// <summary>
    /// Only checks that the file exists, so a key file saved outside setup also counts as saved and
    /// is never overwritten.
    /// </summary>
    public static bool KeySaved()
    {
        return File.Exists(KeyFile());
    }

    private static string KeyFile() { return Path.Combine(Home(), "blizzard-client.xml"); }

    // The key travels in the payload XOR'd with a SHA-256 stream, so it is not in plain sight.
    // Whoever pulls it out of the setup file still has it: this is no protection.
    internal static byte[] KeyStream(int n)
    {
        byte[] outp = new byte[n];
        byte[] seed = System.Text.Encoding.ASCII.GetBytes("RenteFen AHTip key v1");
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            int block = 0, filled = 0;
            while (filled < n)
            {
                byte[] input = new byte[seed.Length + 4];
                Buffer.BlockCopy(seed, 0, input, 0, seed.Length);
                Buffer.BlockCopy(BitConverter.GetBytes(block), 0, input, seed.Length, 4);
                byte[] hash = sha.ComputeHash(input);
                for (int i = 0; i < hash.Length && filled < n; i++) outp[filled++] = hash[i];
                block++;
            }
        }
        return outp;
    }

    /// <summary>
    /// Four-byte prefix in front of the masked bytes. A blob that lacks it, or holds nothing after
    /// it, is treated as carrying no key.
    /// </summary>
    private static readonly byte[] KeyMagic = System.Text.Encoding.ASCII.GetBytes("XPK1");

    /// <summary>The client id, secret and region stored in this payload, or null when there is none.</summary>
    private static string[] ReadKey(Payload p)
    {
        // A payload without the flag returns null at once, before the payload stream is opened.
        if (!p.HasKey) return null;
        byte[] blob;
        // The payload archive is opened fresh for this read and disposed before the key is
        // unmasked.
        using (Stream payload = Engine.PayloadStream())
        using (ZipArchive zip = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            ZipArchiveEntry e = zip.GetEntry(KeyEntry);
            if (e == null) return null;
            using (Stream s = e.Open())
            using (MemoryStream m = new MemoryStream())
            {
                s.CopyTo(m);
                blob = m.ToArray();
            }
        }
        using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
        {
            // The hash covers the whole entry, prefix included, and is compared as lowercase hex
            // without dashes. A mismatch throws InvalidOperationException, which EnsureUserState
            // passes on so that the install aborts.
            if (BitConverter.ToString(sha.ComputeHash(blob)).Replace("-", "").ToLowerInvariant() != p.KeyHash)
                throw new InvalidOperationException("the setup file is damaged (" + KeyEntry + "). Copy it again.");
        }
        // The hash has already matched here, so a short blob or one without the prefix is taken as
        // "no key", not as damage.
        if (blob.Length <= KeyMagic.Length) return null;
        for (int i = 0; i < KeyMagic.Length; i++) if (blob[i] != KeyMagic[i]) return null;
        int n = blob.Length - KeyMagic.Length;
        byte[] mask = KeyStream(n);
        byte[] plain = new byte[n];
        for (int i = 0; i < n; i++) plain[i] = (byte)(blob[KeyMagic.Length + i] ^ mask[i]);
        // The plain text must be exactly id, secret and region separated by "\n". For example,
        // "abc\nxyz\n1" splits into three fields, while a trailing newline gives four fields and
        // the method returns null.
        string[] f = System.Text.Encoding.UTF8.GetString(plain).Split('\n');
        Array.Clear(plain, 0, plain.Length);   // best effort: strings cannot be wiped
        int region;
        // The region must parse as a non-negative integer for the key to be accepted.
        // EnsureUserState only uses the first two fields.
        if (f.Length != 3 || f[0].Length == 0 || f[1].Length == 0
            || !int.TryParse(f[2], out region) || region < 0) return null;
        return f;
    }

    // The key is written as a PowerShell PSCredential in CliXml, its secret DPAPI-protected for
    // the current user, without running PowerShell.
    private static bool SaveKey(string id, string secret, out string error)
    {
        error = null;
        string path = KeyFile();
        byte[] plain = null, cipher = null;
        try
        {
            Directory.CreateDirectory(Home());
            // The secret is encoded as UTF-16 and then protected with no extra entropy for
            // CurrentUser scope, so only this Windows account can unprotect the hex blob written
            // below.
            plain = System.Text.Encoding.Unicode.GetBytes(secret);
            cipher = System.Security.Cryptography.ProtectedData.Protect(
                plain, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);

            string xml =
                "<Objs Version=\"1.1.0.1\" xmlns=\"http://schemas.microsoft.com/powershell/2004/04\">\r\n" +
                "  <Obj RefId=\"0\">\r\n" +
                "    <TN RefId=\"0\">\r\n" +
                "      <T>System.Management.Automation.PSCredential</T>\r\n" +
                "      <T>System.Object</T>\r\n" +
                "    </TN>\r\n" +
                "    <ToString>System.Management.Automation.PSCredential</ToString>\r\n" +
                "    <Props>\r\n" +
                "      <S N=\"UserName\">" + System.Security.SecurityElement.Escape(id) + "</S>\r\n" +
                "      <SS N=\"Password\">" + BitConverter.ToString(cipher).Replace("-", "").ToLowerInvariant() + "</SS>\r\n" +
                "    </Props>\r\n" +
                "  </Obj>\r\n" +
                "</Objs>";
            // Written as UTF-16 to match how the credential file is encoded when PowerShell
            // exports one.
            File.WriteAllText(path, xml, System.Text.Encoding.Unicode);
            return true;
        }
        catch (Exception e) { error = e.GetType().Name; }
        finally { if (plain != null) Array.Clear(plain, 0, plain.Length); }
        // Reached only after an exception. A partly written file is deleted so that KeySaved does
        // not report a key that cannot be read. Errors during the delete are ignored.
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
        return false;
    }

    /// <summary>True when setup runs as the account whose key it carries: the dpapi blob only ever
    /// opens for the account that saved it, so carrying a key for anyone else is pointless.</summary>
    public static bool SameUser()
    {
        // With no /ahuser: override, the current account is taken to be the intended one.
        // Otherwise the names are compared without regard to case.
        if (string.IsNullOrEmpty(UserOverride)) return true;
        using (System.Security.Principal.WindowsIdentity id = System.Security.Principal.WindowsIdentity.GetCurrent())
            return string.Equals(id.Name, UserOverride, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A missing or unreadable file hashes to the empty string instead of throwing.
    /// </summary>
    private static string FileHash(string f) { try { return Engine.Sha256(f); } catch (Exception) { return ""; } }

    /// <summary>Save the Blizzard key this setup came with; at most the once, and only for the
    /// account it was made for. Uninstall removes what was recorded.</summary>
    public static void EnsureUserState(Payload p, AhResult a, Action<string> say)
    {
        // Only a payload that carries the addon touches user state.
        if (p == null || p.AhVersion == null) return;
        Dictionary<string, string> m = Marker();
        bool changed = false;
        string[] key = null;
        // Only a damaged payload stops the install. Any other error while reading is treated as if
        // the payload held no key.
        try { key = ReadKey(p); }
        catch (InvalidOperationException) { throw; }   // a damaged setup aborts the whole install
        catch (Exception) { key = null; }
        try
        {
            // When running as another account, nothing is saved. The flag lets Install and
            // NextSteps tell the user to run setup again.
            if (!SameUser())
            {
                if (a != null) a.OtherAccount = true;
            }
            else if (key != null && !KeySaved())
            {
                string saveError;
                if (SaveKey(key[0], key[1], out saveError))
                {
                    // recorded with its hash, so uninstall removes the key only while it is
                    // still the one saved here
                    m["key"] = FileHash(KeyFile());
                    changed = true;
                    if (a != null) a.SavedKey = true;
                    say("Saved the Blizzard API key that came with this setup for " + User());
                }
                else say("The Blizzard API key that came with this setup could not be saved (" + saveError + ")");
            }
            // config.json seeded with empty braces once, never overwritten
            string cfg = Path.Combine(Home(), "config.json");
            if (!File.Exists(cfg))
            {
                // The home folder may not exist yet when no key was saved above.
                Directory.CreateDirectory(Home());
                File.WriteAllText(cfg, "{ }", new System.Text.UTF8Encoding(false));
                // Recording "config" lets UndoUserState and Uninstall know that this file came
                // from setup.
                m["config"] = "yes";
                changed = true;
            }
        }
        finally
        {
            if (key != null) { key[1] = null; key = null; }   // best effort: strings cannot be wiped
        }
        // The marker is written only when something was added. A stale addon entry that Marker
        // dropped in memory is therefore saved only together with such a change.
        if (changed) WriteMarker(m);
    }

    /// <summary>Take out what the setup marker lists and nothing else: the key this setup saved,
    /// while it is still that key, and config.json when the marker lists it and no app.</summary>
    public static void UndoUserState()
    {
        // ReadMarker is used here instead of Marker, so the addon entry is kept even when its game
        // folder has moved.
        Dictionary<string, string> m = ReadMarker();
        string hash;
        if (m.TryGetValue("key", out hash))
        {
            // The key is deleted only while its hash still matches the recorded one. The entry is
            // dropped either way, so a replaced key is left alone for good.
            if (FileHash(KeyFile()) == hash)
                try { File.Delete(KeyFile()); } catch (Exception) { }
            m.Remove("key");
        }
        // config.json is removed only when the marker shows the updater was not installed by
        // setup. With "app" present, both the entry and the file are kept.
        if (m.ContainsKey("config") && !m.ContainsKey("app"))
        {
            try { File.Delete(Path.Combine(Home(), "config.json")); } catch (Exception) { }
            m.Remove("config");
        }
        // If nothing else remains in the marker, WriteMarker deletes the marker file instead.
        WriteMarker(m);
    }

    /// <summary>What AHTip.toc in the folder says, or null when the folder is not there,
    /// or "" when the file is missing or has no version line.</summary>
    public static string InstalledVersion(string addons)
    {
        string folder = Path.Combine(addons, Folder);
        // null means no addon folder, and "" means a folder with an unreadable or versionless toc.
        // CheckOnly prints these two cases differently.
        if (!Directory.Exists(folder)) return null;
        try
        {
            foreach (string l in File.ReadAllLines(Path.Combine(folder, "AHTip.toc")))
                if (l.StartsWith("## Version:")) return l.Substring(11).Trim();
        }
        catch (Exception) { }
        return "";
    }

    // The scan stamp found in the first 800 characters of a price file; -1 when there is none.
    private static long Scan(string file)
    {
        try
        {
            if (!File.Exists(file)) return -1;
            using (StreamReader r = new StreamReader(file))
            {
                // Only the first 800 characters are searched, so the stamp must sit near the top
                // of the file.
                char[] b = new char[800];
                int len = r.Read(b, 0, b.Length);
                System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(
                    new string(b, 0, len), @"\bscan\s*=\s*(\d+)");
                long v;
                return m.Success && long.TryParse(m.Groups[1].Value, out v) ? v : -1;
            }
        }
        catch (Exception) { return -1; }
    }

    // The two price files: when the copy in this setup is not newer, the installed files stand instead.
    private static bool IsPriceFile(string rel)
    {
        // rel is relative to the addon folder, so only these two files at its top level match.
        // Paths in subfolders contain a separator and never match.
        return string.Equals(rel, "Data.lua", StringComparison.OrdinalIgnoreCase)
            || string.Equals(rel, "Names.lua", StringComparison.OrdinalIgnoreCase);
    }

    private static string MarkerFile() { return Path.Combine(Home(), "rentefen-setup.txt"); }

    private static Dictionary<string, string> ReadMarker()
    {
        // Keys are compared without regard to case, so "Key" and "key" refer to the same entry.
        Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (File.Exists(MarkerFile()))
                foreach (string l in File.ReadAllLines(MarkerFile()))
                {
                    int eq = l.IndexOf('=');
                    // Splits at the first '=' and trims both sides. Lines without '=' or starting
                    // with it, such as the '#' header, are skipped, and a later duplicate key
                    // overwrites an earlier one.
                    if (eq > 0) m[l.Substring(0, eq).Trim()] = l.Substring(eq + 1).Trim();
                }
        }
        catch (Exception) { }
        return m;
    }

    private static Dictionary<string, string> Marker()
    {
        Dictionary<string, string> m = ReadMarker();
        string a;
        if (m.TryGetValue("addon", out a))
        {
            bool alive;
            try { alive = Directory.Exists(Path.Combine(Path.Combine(a, "Interface", "AddOns"), Folder)); }
            catch (Exception) { alive = false; }
            // The removal is only in memory. It reaches disk only when a caller writes the marker.
            if (!alive) m.Remove("addon");   // the game folder moved: nothing setup left there
        }
        return m;
    }

    private static void WriteMarker(Dictionary<string, string> m)
    {
        // An empty marker deletes the file instead of leaving one that holds only the header.
        if (m.Count == 0) { try { File.Delete(MarkerFile()); } catch (Exception) { } return; }
        System.Text.StringBuilder sb = new System.Text.StringBuilder(
            "# what RenteFen Setup added for AHTip; /uninstall takes out only these\r\n");
        foreach (KeyValuePair<string, string> kv in m) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
        Directory.CreateDirectory(Home());
        File.WriteAllText(MarkerFile(), sb.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>
    /// Both paths are made absolute and their trailing backslashes dropped, so "C:\Game\" and
    /// "c:\game" are equal. A path that cannot be resolved compares as different.
    /// </summary>
    internal static bool Same(string a, string b)
    {
        try { return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase); }
        catch (Exception) { return false; }
    }

    public static bool RemovesAddon(string game)
    {
        if (game == null) return false;
        string a;
        // True only when the marker records this same game folder as the one setup put the addon
        // in.
        return Marker().TryGetValue("addon", out a) && Same(a, game);
    }

    public static bool Removable(string game)
    {
        if (game == null) return false;
        Dictionary<string, string> m = Marker();
        string a;
        bool addon = m.TryGetValue("addon", out a) && Same(a, game);
        // A marker that records the addon under a different game folder blocks removal here, even
        // when task, app or key are recorded. For example, addon=D:\A with game C:\B gives false.
        bool other = m.ContainsKey("addon") && !addon;
        // With no addon entry, any one of task, app or key is enough. A "config" entry alone is
        // not.
        return !other && (addon || m.ContainsKey("task") || m.ContainsKey("app") || m.ContainsKey("key"));
    }

    // The hourly task, as setup registers it: first run two minutes from now, then every hour,
    // running the updater hidden under the current account, only while that account is logged
    // on, and never with highest privilege.
    private static string TaskXml(string app)
    {
        // First run two minutes from now, so the price data appears without waiting
        // for the next full hour.
        DateTime firstRun = DateTime.Now.AddMinutes(2);
        // Local time without an offset, in an invariant format so that culture settings cannot
        // change the digits.
        string first = firstRun.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        // The script path is quoted and then escaped, so the quotes become &quot; in the XML.
        // ExistingTask turns them back before IsOurs compares paths.
        string cmd = System.Security.SecurityElement.Escape("\"" + Path.Combine(app, "Run-Hidden.vbs") + "\"");
        return
            "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
            "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
            "  <RegistrationInfo><Description>Updates the Auction Prices addon's prices every hour (set up by RenteFen Setup).</Description></RegistrationInfo>\r\n" +
            "  <Triggers><TimeTrigger><StartBoundary>" + first + "</StartBoundary><Enabled>true</Enabled><Repetition><Interval>PT1H</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition></TimeTrigger></Triggers>\r\n" +
            "  <Principals><Principal id=\"Author\"><UserId>" + System.Security.SecurityElement.Escape(User()) + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n" +
            "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT10M</ExecutionTimeLimit><Enabled>true</Enabled><Hidden>false</Hidden></Settings>\r\n" +
            "  <Actions Context=\"Author\"><Exec><Command>wscript.exe</Command><Arguments>" + cmd + "</Arguments><WorkingDirectory>" + System.Security.SecurityElement.Escape(app) + "</WorkingDirectory></Exec></Actions>\r\n" +
            "</Task>\r\n";
    }

    /// <summary>
    /// stdout and stderr are joined and trimmed for messages. Success means exit code 0, and a
    /// process that cannot start returns the exception message.
    /// </summary>
    internal static bool Schtasks(string args, out string output)
    {
        output = "";
        try
        {
            ProcessStartInfo psi = new ProcessStartInfo("schtasks.exe", args);
            psi.UseShellExecute = false; psi.CreateNoWindow = true;
            psi.RedirectStandardOutput = true; psi.RedirectStandardError = true;
            using (Process p = Process.Start(psi))
            {
                string o = p.StandardOutput.ReadToEnd(), er = p.StandardError.ReadToEnd();
                p.WaitForExit();
                output = (o + er).Trim();
                return p.ExitCode == 0;
            }
        }
        catch (Exception e) { output = e.Message; return false; }
    }

    public static string ExistingTask()
    {
        return ExistingTask(TaskName, "RENTEFEN_EXISTING_TASK");
    }

    internal static string ExistingTask(string name, string variable)
    {
        if (NoTask)
        {
            string b = Environment.GetEnvironmentVariable(variable);
            return string.IsNullOrEmpty(b) ? null : b;   // test double
        }
        string x;
        // A failed query, such as when no task has this name, gives null, which callers treat as
        // "no task".
        if (!Schtasks("/query /tn \"" + name + "\" /xml", out x)) return null;
        System.Text.RegularExpressions.Match c = System.Text.RegularExpressions.Regex.Match(x,
            "<Command>(.*?)</Command>", System.Text.RegularExpressions.RegexOptions.Singleline);
        System.Text.RegularExpressions.Match a = System.Text.RegularExpressions.Regex.Match(x,
            "<Arguments>(.*?)</Arguments>", System.Text.RegularExpressions.RegexOptions.Singleline);
        // Returns the command and its arguments joined by a space, for example wscript.exe
        // "...\app\Run-Hidden.vbs". Only &quot; and &amp; are unescaped.
        return (c.Success ? c.Groups[1].Value : "") + " " +
               (a.Success ? a.Groups[1].Value.Replace("&quot;", "\"").Replace("&amp;", "&") : "");
    }

    private static bool IsOurs(string existing, string app)
    {
        // A task counts as setup's when its command line contains the app folder path anywhere,
        // without regard to case.
        return existing.IndexOf(app, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    public static AhResult Install(string game, Payload p, string temp, string backup, InstallResult res,
                                   Action<string> say, Progress prog)
    {
        AhResult a = new AhResult();
        a.Version = p.AhVersion;
        a.PayloadKey = p.HasKey;
        string addons = Path.Combine(game, "Interface", "AddOns");
        string addon = Path.Combine(addons, Folder);
        Dictionary<string, string> m = Marker();
        string ours;
        // True when the marker already records the addon in this game folder as put there by
        // setup.
        bool was = m.TryGetValue("addon", out ours) && Same(ours, game);

        // Data.lua changes every hour while the addon stays the same version, so the copy
        // inside this setup is often older than the file the hourly updater already wrote.
        bool hadPrices = Directory.Exists(addon);
        long inst = Scan(Path.Combine(addon, "Data.lua"));
        long incoming = Scan(Path.Combine(Path.Combine(temp, Folder), "Data.lua"));
        // For example, installed 200 and incoming 150 keeps the installed data, and equal stamps
        // keep it as well. An installed file without a stamp (-1) never does.
        a.KeptData = hadPrices && inst > 0 && inst >= incoming;

        string oldDir = null;
        if (hadPrices)
        {
            Directory.CreateDirectory(backup);
            oldDir = Path.Combine(backup, Folder);
            // The old folder is moved into the backup, not deleted. Directory.Move throws if the
            // backup already contains an addon folder.
            Directory.Move(addon, oldDir);
            a.MovedOld = true;
            say("Older Auction Prices moved to: " + oldDir);
        }
        Directory.CreateDirectory(addon);
        foreach (KeyValuePair<string, string> f in p.AhManifest)
            if (f.Key.StartsWith("AHTip/"))
            {
                // "AHTip/sub/x.lua" becomes "sub\x.lua" under the new addon folder.
                string rel = f.Key.Substring(Folder.Length + 1).Replace('/', Path.DirectorySeparatorChar);
                string dst = Path.Combine(addon, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dst));
                // Kept price files are copied back with their original timestamps. They are not
                // counted in Copied and not checked against the manifest hash.
                if (a.KeptData && IsPriceFile(rel) && File.Exists(Path.Combine(oldDir, rel)))
                {
                    string src = Path.Combine(oldDir, rel);   // keep, put back as it was
                    File.Copy(src, dst, true);
                    File.SetLastWriteTimeUtc(dst, File.GetLastWriteTimeUtc(src));
                    continue;
                }
                File.Copy(Path.Combine(temp, f.Key.Replace('/', Path.DirectorySeparatorChar)), dst, true);
                a.Copied++;
                // A mismatch is listed in res.BadFiles and counted, but copying continues so that
                // every bad file is reported.
                if (Engine.Sha256(dst) != f.Value) { a.Bad++; res.BadFiles.Add(f.Key); say("  does not match: " + f.Key); }
            }
        say("Copied AHTip " + a.Version + ": " + a.Copied + " files" + (a.Bad == 0 ? ", all match." : "; " + a.Bad + " do not match."));
        if (a.KeptData) say("Kept the price data that was installed: it is as new as the copy in this setup, or newer.");
        // Any bad addon file stops here, before character lists, the updater, the key, the task or
        // the marker are touched.
        if (a.Bad > 0) return a;

        // AHTip is listed as enabled in each character's addon list that does not have it yet.
        a.Added = AddToLists(game, backup);
        if (a.Added > 0) say("Added AHTip to the addon list of " + a.Added + " character(s)");

        string app = App();
        Directory.CreateDirectory(app);
        List<string> recorded = new List<string>();
        foreach (KeyValuePair<string, string> f in p.AhManifest)
            if (f.Key.StartsWith("AHApp/"))
            {
                string name = f.Key.Substring(6);
                // Only files directly under AHApp/ are copied. Nested entries are skipped, so
                // every recorded name is a plain file name.
                if (name.Contains("/") || name.Contains("\\")) continue;
                string dst = Path.Combine(app, name);
                File.Copy(Path.Combine(temp, f.Key.Replace('/', Path.DirectorySeparatorChar)), dst, true);
                if (Engine.Sha256(dst) != f.Value) { a.Bad++; res.BadFiles.Add(f.Key); say("  does not match: " + f.Key); }
                recorded.Add(name);
            }
        // The updater's game path, written by setup.
        File.WriteAllText(Path.Combine(app, "game-folder.txt"), Path.GetFullPath(game), new System.Text.UTF8Encoding(false));
        // Recorded so that Uninstall deletes this file with the others.
        recorded.Add("game-folder.txt");
        a.App = app;
        say("Price updater put in " + app);

        EnsureUserState(p, a, say);
        // Read again because EnsureUserState may have added key or config entries. Using the older
        // dictionary would lose them in the WriteMarker below.
        m = Marker();
        a.NeedKey = !KeySaved();

        if (a.OtherAccount && a.PayloadKey && a.NeedKey) say("Setup runs as another Windows account than the one that started it, so the API key was not saved for you.");
        else if (a.OtherAccount) say("Setup runs as another Windows account than the one that started it.");

        string existing = ExistingTask();
        // A task with this name whose command does not point at this app folder is left as it is
        // and not recorded.
        if (existing != null && !IsOurs(existing, app))
        {
            a.Task = "kept";
            say("Kept the hourly task \"" + TaskName + "\" that was already there.");
        }
        else
        {
            string xml = Path.Combine(app, "AHTip-task.xml");
            // Saved as UTF-16 to match the encoding the XML declares. It is recorded so that
            // Uninstall deletes it.
            File.WriteAllText(xml, TaskXml(app), System.Text.Encoding.Unicode);
            recorded.Add("AHTip-task.xml");
            // /f replaces a task of the same name, which at this point is either missing or
            // setup's own.
            string cmd = "/create /tn \"" + TaskName + "\" /xml \"" + xml + "\" /f";
            a.TaskCommand = "schtasks " + cmd;
            string o;
            if (NoTask) { a.Task = "shown"; say("Not run (/notask): " + a.TaskCommand); }
            else if (Schtasks(cmd, out o)) { a.Task = "registered"; say("Hourly task \"" + TaskName + "\" registered: every hour while you are logged on."); }
            else { a.Task = "failed"; a.TaskError = o; say("The hourly task could not be set up: " + o); }
        }

        m["app"] = "yes";
        m["files"] = string.Join("|", recorded.ToArray());
        // The task is recorded only when it was registered, or shown under /notask. A failed
        // registration leaves no entry to remove.
        if (a.Task == "registered" || a.Task == "shown") m["task"] = "yes";
        // The addon is claimed only when none was there before or setup already owned it in this
        // game, so an addon the user installed is never recorded for removal.
        if (!hadPrices || was) m["addon"] = Path.GetFullPath(game);
        WriteMarker(m);
        // The first update is started only when a key is saved and the task is in place, since
        // without both it could not fetch prices.
        if (!a.NeedKey && (a.Task == "registered" || a.Task == "shown")) FirstRun(a, prog, say);
        return a;
    }

    private static void FirstRun(AhResult a, Progress prog, Action<string> say)
    {
        string cmd = "/run /tn \"" + TaskName + "\"";
        if (NoTask) { a.FirstRun = "shown"; say("Not run (/notask): schtasks " + cmd); return; }
        if (prog != null) prog.Invoke("prices", 0, 60);
        // The log path has a year-month suffix, so a run in a new month looks at a file that may
        // not exist yet. Its size before is then -1.
        string log = Path.Combine(Path.Combine(Home(), "logs"), "update-" + DateTime.Now.ToString("yyyy-MM") + ".log");
        long before = File.Exists(log) ? new FileInfo(log).Length : -1;
        string o;
        if (!Schtasks(cmd, out o)) { a.FirstRun = "failed"; say("The first price update could not be started: " + o); return; }
        say("First price update started.");
        // Polls once a second for up to 60 seconds, reporting each step to prog. Any change in the
        // log's length counts as the update having finished.
        for (int i = 1; i <= 60; i++)
        {
            System.Threading.Thread.Sleep(1000);
            if (prog != null) prog.Invoke("prices", i, 60);
            long now = File.Exists(log) ? new FileInfo(log).Length : -1;
            if (now != before)
            {
                System.Threading.Thread.Sleep(1000);   // give the log a moment to be written in full
                a.FirstRun = "done";
                say("First price update finished.");
                return;
            }
        }
        // The task keeps running after the wait times out. Only the reported state differs.
        a.FirstRun = "running";
        say("The first price update is still running; it finishes on its own.");
    }

    // Adds "AHTip: enabled" to every AddOns.txt under WTF\Account that does not list AHTip yet.
    private static int AddToLists(string game, string backup)
    {
        int n = 0;
        string acc = Path.Combine(game, "WTF", "Account");
        if (!Directory.Exists(acc)) return 0;
        foreach (string file in Directory.GetFiles(acc, "AddOns.txt", SearchOption.AllDirectories))
        {
            // Read and written through Latin so that every byte comes back unchanged, whatever
            // encoding the file uses.
            string t = Latin.GetString(File.ReadAllBytes(file));
            bool has = false;
            foreach (string l in t.Split('\n'))
                if (l.TrimEnd('\r').StartsWith("AHTip:", StringComparison.OrdinalIgnoreCase)) { has = true; break; }
            if (has) continue;
            // Keeps the file's own line ending. For example, "A: enabled" with LF endings and no
            // final newline becomes "A: enabled\nAHTip: enabled\n".
            string nl = t.Contains("\r\n") ? "\r\n" : "\n";
            if (t.Length > 0 && !t.EndsWith("\n")) t += nl;
            // backed up before it is changed
            Engine.BackupFile(game, backup, file);
            File.WriteAllBytes(file, Latin.GetBytes(t + "AHTip: enabled" + nl));
            n++;
        }
        return n;
    }

    public static AhRemoveResult Uninstall(string game, string removed, Action<string> say)
    {
        AhRemoveResult a = new AhRemoveResult();
        // When Removable is false, nothing is touched and an empty result is returned.
        if (!Removable(game)) return a;
        Dictionary<string, string> m = Marker();
        string dst;

        if (RemovesAddon(game))
        {
            dst = Path.Combine(Path.Combine(game, "Interface", "AddOns"), Folder);
            if (Directory.Exists(dst))
            {
                Directory.CreateDirectory(removed);
                // The addon is moved into the removed folder, not deleted.
                Directory.Move(dst, Path.Combine(removed, Folder));
                a.Addon = true;
                say("AHTip moved to: " + Path.Combine(removed, Folder));
            }
            // The entry is dropped even when the folder was already gone.
            m.Remove("addon");
        }

        if (m.ContainsKey("task"))
        {
            string cmd = "/delete /tn \"" + TaskName + "\" /f";
            a.TaskCommand = "schtasks " + cmd;
            string o;
            string existing = ExistingTask();
            if (existing != null && !IsOurs(existing, App()))
            {
                // A same-named task that points elsewhere is not setup's, so only the entry is
                // dropped and the task stays.
                m.Remove("task");
            }
            else if (NoTask) { a.Task = true; say("Not run (/notask): " + a.TaskCommand); }
            else if (existing == null || Schtasks(cmd, out o)) { a.Task = true; say("Hourly task \"" + TaskName + "\" removed."); }
            else { a.TaskError = o; say("The hourly task could not be removed: " + o); }
            if (a.Task) m.Remove("task");
        }

        if (m.ContainsKey("app"))
        {
            string app = App();
            string files;
            m.TryGetValue("files", out files);
            foreach (string name in (files ?? "").Split('|'))
                if (name.Length > 0 && !name.Contains("\\") && !name.Contains("/") && !name.Contains("..") && !name.Contains(":"))
                    try { File.Delete(Path.Combine(app, name)); } catch (Exception) { }
            // The folder is removed only when empty, so files added later by the user or the
            // updater keep it.
            try { if (Directory.Exists(app) && Directory.GetFileSystemEntries(app).Length == 0) Directory.Delete(app); } catch (Exception) { }
            // Reported as removed even if some deletes failed, since their errors are swallowed
            // above.
            a.App = true;
            say("Price updater removed from " + app);
            m.Remove("app");
            m.Remove("files");
        }

        string saved;
        if (m.TryGetValue("key", out saved))
        {
            // The key is deleted only while it is byte for byte the one setup saved, judged by the
            // recorded hash.
            if (File.Exists(KeyFile()) && FileHash(KeyFile()) == saved)
            {
                try { File.Delete(KeyFile()); a.Key = true; say("Removed the Blizzard API key this setup saved: " + KeyFile()); }
                catch (Exception e) { say("The Blizzard API key this setup saved could not be removed: " + e.Message); }
                // the access token cached from that key goes with it
                string tok = Path.Combine(Home(), "token.xml");
                // The token is removed only when the key itself was deleted.
                if (a.Key && File.Exists(tok))
                    try { File.Delete(tok); a.Token = true; say("Removed the access token cached from that key: " + tok); }
                    catch (Exception e) { say("The cached access token could not be removed: " + e.Message); }
            }
            m.Remove("key");
        }
        // The config entry is dropped but config.json is not deleted. It stays in the home folder
        // with the other data the closing message names.
        m.Remove("config");
        WriteMarker(m);
        a.Any = a.Addon || a.Task || a.App || a.Key;
        if (a.Any) say((a.Key ? "Price history and settings stay in " : "Price history, settings and any saved Blizzard API key stay in ") + Home());
        return a;
    }

    // ---------------------------------------------------------------- report

    public static List<string> NextSteps(AhResult a)
    {
        List<string> n = new List<string>();
        // This line is printed whenever the task is in place and a key is saved, ahead of any
        // other step.
        if (!a.NeedKey && (a.Task == "registered" || a.Task == "shown"))
            n.Add("Auction prices update every hour.");
        // The bundled key cannot be saved for the starting account from here, so the only step
        // offered is to run setup as that account.
        if (a.OtherAccount && a.NeedKey && a.PayloadKey)
        {
            n.Add(Ah.KeyNotSaved + ".");
            n.Add(Ah.RunAgain + ".");
            return n;   // nothing else can be done from here
        }
        // With no bundled key, the starting account has to save one itself from the app folder.
        if (a.OtherAccount && a.NeedKey)
        {
            n.Add("Prices will not refresh until a Blizzard API key is saved.");
            n.Add(Ah.RunInFolder);
            n.Add("  " + Ah.AppFull());
            n.Add("  (a free key from develop.battle.net: API Access, Create Client)");
            return n;
        }
        // Same account but no key saved, for example because the payload had none or saving
        // failed.
        if (a.NeedKey)
        {
            n.Add("Prices will not refresh until a Blizzard API key is saved. Run:");
            n.Add("  " + Ah.AppFull() + @"\Save-BlizzardApiKey.cmd");
            n.Add("  (a free key from develop.battle.net: API Access, Create Client)");
        }
        return n;
    }

    // ---------------------------------------------------------------- /checkonly

    /// <summary>What a real setup would do, and not what it does (checks never write).</summary>
    public static void CheckOnly(string game, Payload p, bool noAh, Action<string> say)
    {
        // Only reads and prints. The schtasks query in ExistingTask is its only outside call.
        if (p.AhVersion == null) return;
        if (noAh) { say("  leave AHTip out (/noah)"); return; }
        string installed = Ah.InstalledVersion(Path.Combine(game, "Interface", "AddOns"));
        int n = 0;
        // Counts only addon files. Updater entries under AHApp/ are not included.
        foreach (string k in p.AhManifest.Keys) if (k.StartsWith("AHTip/")) n++;
        // null means no addon folder, so a fresh copy. "" means a folder whose version is unknown,
        // so no version is printed.
        if (installed == null)
            say("  copy AHTip " + p.AhVersion + " (" + n + " files) and add it to each character's addon list where it is not listed");
        else
            say("  move the installed AHTip " + (installed.Length > 0 ? installed + " " : "") +
                "to a backup folder and copy AHTip " + p.AhVersion + ", keeping the installed price data if it is newer");
        say("  put the price updater in " + Ah.App());
        string existing = Ah.ExistingTask();
        if (existing != null && !Ah.IsOurs(existing, Ah.App()))
            say("  keep the hourly task \"" + Ah.TaskName + "\" that is already there");
        else
            say("  register the hourly task \"" + Ah.TaskName + "\" (every hour while you are logged on)");
        if (p.HasKey)
        {
            say(Ah.KeySaved()
                ? "  keep the Blizzard API key this PC has"
                : "  save the Blizzard API key that comes with this setup for " + Ah.User());
            say("  the auction house follows the character you play");
            // Matches Install, which starts the first update only when the task would be setup's
            // own.
            if (existing == null || Ah.IsOurs(existing, Ah.App())) say("  start the first price update (hidden, up to a minute)");
        }
        else
        {
            // Without a bundled key, this warns only when this PC has no key saved yet.
            if (!Ah.KeySaved()) say("  no Blizzard API key is saved yet: prices will not refresh until one is");
            say("  the auction house follows the character you play");
        }
    }

    /// <summary>
    /// ISO-8859-1 maps each byte from 0 to 255 to exactly one char, which AddToLists relies on to
    /// rewrite account files byte for byte.
    /// </summary>
    private static readonly System.Text.Encoding Latin = System.Text.Encoding.GetEncoding(28591);
}
