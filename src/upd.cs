using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;

// The update checker. Nothing of it lands in the game's folder; the scheduled
// task runs it and the game only ever reads what it wrote. This file holds the
// pieces both sides of that contract have to agree on, and the wording of
// everything setup says about it.
internal static class Upd {
    /// <summary>
    /// Prefix of the manifest keys that Install strips off.
    /// </summary>
    public const string PayloadDir = "XPUpdate";
    public const string TaskName = "XPedition Updates";
    public const string AppId = "XPedition.Updates";
    /// <summary>
    /// Opened under HKCU only.
    /// </summary>
    const string AppIdKey = @"Software\Classes\AppUserModelId\" + AppId;

    public const string DoneLine = "New versions install when WoW is closed";
    public const string OffLine = "Updates off on this PC";
    public const string OffSub = "Run setup again to turn them on";
    public const string CantLine = "New versions won't install by themselves";
    public const string AdminSub = "Windows protects the game folder";
    public const string TaskSub = "The hourly check couldn't be added";
    public const string TaskAgainSub = "Run setup again to add it";
    public const string FileOffSub = "Turned off in settings.json";
    public const string RemovedLine = "The hourly check for new versions";
    public const string WentBackLine = "Hourly check for new versions removed";
    public const string HeldLine = "{0} won't install again by itself";
    // Used when the check can notify but not install (elevated, or the game is
    // in a protected folder).
    public const string NotifyLine = "A chat line says when a new version is out";
    // Said when only the game's Settings, Updates turned updates off.
    public const string GameOffLine = "Updates off in XPedition's Settings";
    public const string PlanLine = "Checks for new versions once an hour";
    public const string PlanOffSub = "Settings, Updates in the game turns it off";

    // Set by Program from /noupdates.
    public static bool Off;
    // Set once the game folder turns out to need elevation, so everything said
    // before the first write agrees with what happened.
    public static bool NeedAdmin;

    public static string Dir() { return Path.Combine(Ah.Home(), "updates"); }
    static string MarkerFile() { return Path.Combine(Ah.Home(), "xpedition-updates.txt"); }
    static string HeldFile() { return Path.Combine(Dir(), "held.txt"); }

    static Dictionary<string, string> ReadMarker() {
        Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try {
            if (File.Exists(MarkerFile()))
                foreach (string line in File.ReadAllLines(MarkerFile())) {
                    int i = line.IndexOf('=');
                    // Lines without "=", or starting with it, are skipped; this covers the "#"
                    // header. A later "=" stays part of the value.
                    if (i > 0) m[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
                }
        } catch (Exception) { }
        return m;
    }

    static void WriteMarker(Dictionary<string, string> m) {
        // An empty map means nothing to remember, so the file itself goes.
        if (m.Count == 0) { try { File.Delete(MarkerFile()); } catch (Exception) { } return; }
        StringBuilder sb = new StringBuilder("# what XPedition Setup added for its updates; Remove takes out only these\r\n");
        foreach (KeyValuePair<string, string> kv in m) sb.Append(kv.Key).Append('=').Append(kv.Value).Append("\r\n");
        Directory.CreateDirectory(Ah.Home());
        File.WriteAllText(MarkerFile(), sb.ToString(), new UTF8Encoding(false));
    }

    public static bool InstalledFor(string game) {
        string g;
        return game != null && ReadMarker().TryGetValue("game", out g) && Ah.Same(g, game);
    }

    static string Json(string s) {
        StringBuilder b = new StringBuilder("\"");
        foreach (char c in s) {
            if (c == '"' || c == '\\') b.Append('\\').Append(c);
            else if (c < ' ') b.Append("\\u").Append(((int)c).ToString("x4"));
            else b.Append(c);
        }
        return b.Append('"').ToString();
    }

    // A logon trigger with a short delay, so the check stays off the game's
    // startup time, plus an hourly trigger that starts five minutes from now.
    static string TaskXml(string dir) {
        DateTime now = DateTime.Now;
        // No offset is written, so the task treats the boundary as local time. For example,
        // 14:03:20 now gives T14:08:20.
        string boundary = now.AddMinutes(5).ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        string user = SecurityElement.Escape(Ah.User());
        // The quotes keep a dir with spaces as one wscript argument. Escape turns the quotes into
        // XML entities.
        string runner = SecurityElement.Escape("\"" + Path.Combine(dir, "Run-Update.vbs") + "\"");
        return
  "<?xml version=\"1.0\" encoding=\"UTF-16\"?>\r\n" +
  "<Task version=\"1.2\" xmlns=\"http://schemas.microsoft.com/windows/2004/02/mit/task\">\r\n" +
  "  <RegistrationInfo><Description>Checks for a new XPedition every hour and installs it while WoW is closed (set up by XPedition Setup).</Description></RegistrationInfo>\r\n" +
  "  <Triggers><LogonTrigger><Enabled>true</Enabled><UserId>" + user + "</UserId><Delay>PT2M</Delay></LogonTrigger><TimeTrigger><StartBoundary>" + boundary + "</StartBoundary><Enabled>true</Enabled><Repetition><Interval>PT1H</Interval><StopAtDurationEnd>false</StopAtDurationEnd></Repetition></TimeTrigger></Triggers>\r\n" +
  "  <Principals><Principal id=\"Author\"><UserId>" + user + "</UserId><LogonType>InteractiveToken</LogonType><RunLevel>LeastPrivilege</RunLevel></Principal></Principals>\r\n" +
  "  <Settings><MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy><DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries><StopIfGoingOnBatteries>false</StopIfGoingOnBatteries><StartWhenAvailable>true</StartWhenAvailable><ExecutionTimeLimit>PT30M</ExecutionTimeLimit><Enabled>true</Enabled><Hidden>false</Hidden></Settings>\r\n" +
  "  <Actions Context=\"Author\"><Exec><Command>wscript.exe</Command><Arguments>" + runner + "</Arguments><WorkingDirectory>" + SecurityElement.Escape(dir) + "</WorkingDirectory></Exec></Actions>\r\n" +
  "</Task>\r\n";
    }

    // A task of that name that is not ours belongs to someone else; it is never
    // replaced and never removed, and setup still says what is running.
    static bool IsOurs(string existing, string dir) { return existing.IndexOf(dir, StringComparison.OrdinalIgnoreCase) >= 0; }

    // Copies the runner, records the game folder, seeds the notice and puts the
    // schedule in. Notification failures are said but never fail the install.
    public static UpdResult Install(string game, Payload p, string temp, bool noah, Action<string> say) {
        UpdResult r = new UpdResult();
        string dir = Dir();
        r.Dir = dir;
        r.NotifyOnly = NeedAdmin;
        Directory.CreateDirectory(dir);
        Dictionary<string, string> m = ReadMarker();
        List<string> files = new List<string>();
        foreach (KeyValuePair<string, string> e in p.UpdManifest) {
            // Manifest keys start with PayloadDir and one separator. For example,
            // "XPUpdate/Run-Update.vbs" becomes "Run-Update.vbs".
            string sub = e.Key.Substring(PayloadDir.Length + 1);
            // Only files at the top level of the payload folder are copied. Entries in subfolders
            // are skipped.
            if (sub.Contains("/") || sub.Contains("\\")) continue;
            string dst = Path.Combine(dir, sub);
            File.Copy(Path.Combine(temp, e.Key.Replace('/', Path.DirectorySeparatorChar)), dst, true);
            // Copying continues after a mismatch so that every bad file is named, not just the
            // first.
            if (Engine.Sha256(dst) != e.Value) { r.Bad++; say("  does not match: " + e.Key); }
            files.Add(sub);
        }
        // Returning before install.json, the task and the marker means InstalledFor stays false
        // for this game after a bad payload.
        if (r.Bad > 0) return r;
        File.WriteAllText(Path.Combine(dir, "install.json"),
            "{ \"schema\": 1, \"game\": " + Json(Path.GetFullPath(game)) +
            ", \"noah\": " + (noah ? "true" : "false") +
            ", \"canInstall\": " + (NeedAdmin ? "false" : "true") + " }\r\n", new UTF8Encoding(false));
        files.Add("install.json");
        // SeedFloor reads update.json from dir, so it has to run after the copy.
        SeedFloor(dir, p);
        // A fresh install drops any hold from before; asking for an update again
        // means it is wanted again.
        try { if (File.Exists(HeldFile())) { File.Delete(HeldFile()); say("Updates are no longer held back."); } } catch (Exception) { }
        say("Update checker put in " + dir);
        if (NeedAdmin) {
            say("This folder needed administrator rights, so the update check only says when one is out.");
            NoticeAdmin(game, say);
        }
        string existing = Ah.ExistingTask(TaskName, "XPEDITION_EXISTING_UPDATE_TASK");
        // Ownership is judged by whether the task XML mentions dir, compared without case.
        if (existing != null && !IsOurs(existing, dir)) { r.Task = "kept"; say("Kept the task \"" + TaskName + "\" that was already there."); }
        else {
            string xml = Path.Combine(dir, "XPedition-Updates-task.xml");
            // Encoding.Unicode matches the encoding="UTF-16" in the XML declaration.
            File.WriteAllText(xml, TaskXml(dir), Encoding.Unicode);
            files.Add("XPedition-Updates-task.xml");
            string args = "/create /tn \"" + TaskName + "\" /xml \"" + xml + "\" /f";
            r.TaskCommand = "schtasks " + args;
            string err;
            // Under /notask the marker still records the task, so Remove prints the matching
            // delete.
            if (Ah.NoTask) { r.Task = "shown"; say("Not run (/notask): " + r.TaskCommand); }
            else if (Ah.Schtasks(args, out err)) { r.Task = "registered"; say("Task \"" + TaskName + "\" registered: at logon and every hour while you are logged on."); }
            else { r.Task = "failed"; r.TaskError = err; say("The update task could not be set up: " + err); }
        }
        // NotifyName returns the previous ownership when it fails, so an id key setup already owns
        // stays recorded. The "aumid" entry is only ever added here, never dropped.
        if (NotifyName(dir, files, m.ContainsKey("aumid"), say)) m["aumid"] = "yes";
        r.Mode = ReadMode(game);
        m["game"] = Path.GetFullPath(game);
        // Windows file names cannot contain "|", so the split in Uninstall is unambiguous.
        m["files"] = String.Join("|", files.ToArray());
        // A kept task is never recorded, so Uninstall never deletes a task that is not ours.
        if (r.Task == "registered" || r.Task == "shown") m["task"] = "yes";
        WriteMarker(m);
        return r;
    }

    // Teach the update floor that this exact build is already beyond its date;
    // never lowers a floor that is already past it.
    public static void SeedFloor(string dir, Payload p) {
        try {
            if (String.IsNullOrEmpty(p.Built)) return;
            DateTimeOffset b;
            // A build time with no offset is taken as UTC.
            if (!DateTimeOffset.TryParse(p.Built, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out b)) return;
            JavaScriptSerializer ser = new JavaScriptSerializer();
            Dictionary<string, object> ch = ser.DeserializeObject(File.ReadAllText(Path.Combine(dir, "update.json"), Encoding.UTF8)) as Dictionary<string, object>;
            object o;
            // Without a string "channel" there is nothing to key the mark by, so nothing is
            // written.
            if (ch == null || !ch.TryGetValue("channel", out o) || !(o is string)) return;
            string c = (string)o;
            string file = Path.Combine(dir, "state.json");
            Dictionary<string, object> st = null;
            if (File.Exists(file)) {
                // An unreadable state.json, or one whose "seen" is not an object, is started
                // afresh.
                try { st = ser.DeserializeObject(File.ReadAllText(file, Encoding.UTF8)) as Dictionary<string, object>; } catch (Exception) { st = null; }
                if (st != null && st.TryGetValue("seen", out o) && !(o is Dictionary<string, object>)) st = null;
            }
            if (st == null) { st = new Dictionary<string, object>(); st["schema"] = 1; }
            Dictionary<string, object> seen;
            if (st.TryGetValue("seen", out o)) seen = (Dictionary<string, object>)o;
            else { seen = new Dictionary<string, object>(); st["seen"] = seen; }
            long t = b.UtcTicks;
            if (seen.TryGetValue(c, out o)) {
                Dictionary<string, object> f = o as Dictionary<string, object>;
                long prev;
                // Only a plain run of 1 to 19 digits counts as an earlier mark; a sign, spaces, or
                // a value too big for a long falls through and is overwritten. When the stored
                // ticks are equal to or later than this build, the floor is left as it is and
                // nothing is written.
                if (f != null && f.TryGetValue("ticks", out o) && o is string && Regex.IsMatch((string)o, @"^[0-9]{1,19}$") && long.TryParse((string)o, out prev) && prev >= t)
                    return;
            }
            Dictionary<string, object> rec = new Dictionary<string, object>();
            // "released" is UTC as "YYYY-MM-DDTHH:MM:SSZ", "ticks" the same moment
            // as a number string; this mark has no hash.
            rec["released"] = b.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
            rec["ticks"] = t.ToString(CultureInfo.InvariantCulture);
            rec["sha256"] = "";
            rec["from"] = "setup";
            seen[c] = rec;
            // Written to a temporary file first, then replaced or moved into place.
            string tmp = file + ".tmp";
            File.WriteAllText(tmp, ser.Serialize(st) + "\r\n", new UTF8Encoding(false));
            // File.Replace needs the destination to exist and File.Move needs it not to, hence the
            // branch.
            if (File.Exists(file)) File.Replace(tmp, file, null);
            else File.Move(tmp, file);
        } catch (Exception) { }
    }

    // The runner reads the app id and a toast image from this folder; the name
    // it shows is ours only while this exact id key is ours.
    static bool NotifyName(string dir, List<string> files, bool ours, Action<string> say) {
        string png = Path.Combine(dir, "xpedition.png");
        try {
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("mark.png"))
            using (FileStream f = File.Create(png)) s.CopyTo(f);
            files.Add("xpedition.png");
        } catch (Exception ex) { say("The mark for notifications could not be written (" + ex.GetType().Name + ")."); return ours; }
        // Under /notask nothing is written, but true is returned, so the marker still lists the id
        // key.
        if (Ah.NoTask) { say("Not run (/notask): add HKCU\\Software\\Classes\\AppUserModelId\\" + AppId + " (DisplayName XPedition, IconUri " + png + ")"); return true; }
        try {
            // An id key that exists and is not ours is left alone and not recorded.
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(AppIdKey)) { if (k != null && !ours) { say("Kept the notification name " + AppId + " that was already there."); return false; } }
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(AppIdKey)) {
                k.SetValue("DisplayName", "XPedition");
                k.SetValue("IconUri", png);
            }
            say("Notifications show as XPedition."); return true;
        } catch (Exception ex) { say("The notification name could not be set (" + ex.GetType().Name + ")."); return ours; }
    }

    // Removes what setup added, from the marker and nothing else, so running it
    // twice, or with nothing there, removes nothing and says the same.
    public static bool Uninstall(string game, Action<string> say) {
        // A marker recorded for another game folder is left untouched.
        if (!InstalledFor(game)) return false;
        Dictionary<string, string> m = ReadMarker();
        string dir = Dir();
        bool did = false;
        if (m.ContainsKey("task")) {
            string t = Ah.ExistingTask(TaskName, "XPEDITION_EXISTING_UPDATE_TASK");
            string args = "/delete /tn \"" + TaskName + "\" /f";
            // A task that is already gone counts as removed without running schtasks.
            if (t == null || IsOurs(t, dir)) {
                string err;
                if (Ah.NoTask) { did = true; say("Not run (/notask): schtasks " + args); }
                else if (t == null || Ah.Schtasks(args, out err)) { did = true; say("Task \"" + TaskName + "\" removed."); }
                else { say("The update task could not be removed: " + err); return false; }
            }
        }
        if (m.ContainsKey("aumid")) {
            if (Ah.NoTask) { did = true; say("Not run (/notask): delete HKCU\\Software\\Classes\\AppUserModelId\\" + AppId); }
            else {
                try { Registry.CurrentUser.DeleteSubKeyTree(AppIdKey, false); did = true; }
                catch (Exception ex) { say("The notification name could not be removed (" + ex.GetType().Name + ")."); }
            }
        }
        string recorded;
        m.TryGetValue("files", out recorded);
        // Splitting an empty or missing list yields one empty name, which the length check skips.
        List<string> listed = new List<string>((recorded ?? "").Split('|'));
        // These three are written by the runner rather than listed by Install, so they are always
        // tried.
        listed.Add("state.json");
        listed.Add("settings.json");
        listed.Add("held.txt");
        foreach (string f in listed) {
            // Only bare names inside dir are deleted. Separators, "..", and ":" for a drive or
            // stream are refused.
            if (f.Length == 0 || f.Contains("\\") || f.Contains("/") || f.Contains("..") || f.Contains(":")) continue;
            try {
                string t = Path.Combine(dir, f);
                if (File.Exists(t)) { File.Delete(t); did = true; }
            } catch (Exception) { }
        }
        try {
            string dl = Path.Combine(dir, "download");
            if (Directory.Exists(dl)) { Directory.Delete(dl, true); did = true; }
        } catch (Exception) { }
        // The folder goes only when nothing is left in it, so anything not listed keeps it.
        try { if (Directory.Exists(dir) && Directory.GetFileSystemEntries(dir).Length == 0) Directory.Delete(dir); } catch (Exception) { }
        // An empty map deletes the marker file, so a second run finds nothing and returns false.
        WriteMarker(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
        if (did) say("Update checker removed from " + dir);
        return did;
    }

    // Holds back the one version the user has said no to, without turning
    // updates off, so a newer release still arrives.
    public static bool Hold(string game, string version, Action<string> say) {
        // An empty version would hold nothing back, so it is refused.
        if (!InstalledFor(game) || String.IsNullOrEmpty(version)) return false;
        try { File.WriteAllText(HeldFile(), version + "\r\n", new UTF8Encoding(false)); say("Updates to " + version + " are held back; a newer version still installs."); return true; }
        catch (Exception ex) { say("Updates could not be held back (" + ex.GetType().Name + ")."); return false; }
    }

    // How updates are handled here: the settings.json the runner reads and the
    // setting the game saves per account; whichever says the least wins.
    // "off-pc" is off in settings.json, "off-game" off in the game's Settings,
    // "notify" only says when a new version is out, and "install" is the task
    // doing what it normally does. In the game's saved variables only the
    // top-level "updates" value of RXPOnZygorDB counts; any value other than
    // "off" or "notify" means install.
    public static string ReadMode(string game) {
        // min ranks the modes from least to most: 0 off, 1 notify, 2 install.
        int min = 2; string result = "install";
        try { string f = Path.Combine(Dir(), "settings.json"); if (File.Exists(f)) {
            string t = File.ReadAllText(f, Encoding.UTF8);
            Match mm = Regex.Match(t, "\"mode\"\\s*:\\s*\"([a-z]+)\"");
            // A "mode" key whose value is not a lowercase word string, such as "Off" or a number,
            // counts as notify. No "mode" key at all counts as install.
            string raw = mm.Success ? mm.Groups[1].Value : (t.Contains("\"mode\"") ? "notify" : "install");
            // Any matched word other than off or install, "auto" for example, means notify.
            if (raw == "off") { min = 0; result = "off-pc"; } else if (raw != "install") { min = 1; result = "notify"; }
        } } catch (Exception) { }
        try {
            string accounts = Path.Combine(game, "WTF", "Account");
            // Once settings.json says off, the accounts are not read, so off-pc wins over
            // off-game.
            if (min > 0 && Directory.Exists(accounts))
                foreach (string acct in Directory.GetDirectories(accounts)) {
                    string f = Path.Combine(Path.Combine(acct, "SavedVariables"), "XPedition.lua");
                    if (!File.Exists(f)) continue;
                    string raw = LuaTopLevelString(File.ReadAllText(f, Encoding.UTF8), "RXPOnZygorDB", "updates");
                    int o = raw == "off" ? 0 : (raw == "notify" ? 1 : 2);
                    // Strictly lower only, so the first account with the lowest setting decides.
                    // For example, settings notify (1) and one account at off (0) gives off-game.
                    if (o < min) { min = o; result = o == 0 ? "off-game" : "notify"; }
                }
        } catch (Exception) { }
        return result;
    }

    // The value saved at the top level of a named Lua table, by the statement
    // rules: assignment only, brackets and strings inert, nested tables not
    // examined, first match wins.
    static readonly Regex LuaToken = new Regex(
        @"--\[(?<c>=*)\[[\s\S]*?\]\k<c>\]|--[^\n]*" +
        @"|\[(?<l>=*)\[(?<lv>[\s\S]*?)\]\k<l>\]" +
        @"|""(?<dq>(?:\\[\s\S]|[^""\\\n])*)""" +
        @"|'(?<sq>(?:\\[\s\S]|[^'\\\n])*)'" +
        @"|(?<id>[A-Za-z_][A-Za-z0-9_]*)" +
        @"|(?<ws>\s+)" +
        @"|(?<p>[\s\S])");
    public static string LuaTopLevelString(string text, string table, string key) {
        List<string> kind = new List<string>(), val = new List<string>();
        foreach (Match m in LuaToken.Matches(text)) {
            if (m.Groups["ws"].Success) continue;
            if (m.Groups["dq"].Success) { kind.Add("s"); val.Add(m.Groups["dq"].Value); }
            else if (m.Groups["sq"].Success) { kind.Add("s"); val.Add(m.Groups["sq"].Value); }
            else if (m.Groups["lv"].Success) { kind.Add("s"); val.Add(m.Groups["lv"].Value); }
            else if (m.Groups["id"].Success) { kind.Add("i"); val.Add(m.Groups["id"].Value); }
            else if (m.Groups["p"].Success) { kind.Add(m.Groups["p"].Value); val.Add(null); }
        }
        int n = kind.Count, start = -1, depth = 0;
        for (int i = 0; i < n; i++) {
            string k = kind[i];
            if (k == "{") depth++;
            else if (k == "}") depth--;
            else if (depth == 0 && k == "i" && val[i] == table && i + 2 < n && kind[i + 1] == "=" && kind[i + 2] == "{") { start = i + 2; break; }
        }
        if (start < 0) return null;
        int j = start + 1; depth = 1;
        bool fieldFirst = true;
        while (j < n && depth > 0) {
            string k = kind[j];
            if (depth == 1 && fieldFirst) {
                fieldFirst = false;
                string keyName = null; int valStart = -1;
                // Only `["key"] =` and `key =` name a field. Positional entries are stepped over.
                if (k == "[" && j + 3 < n && kind[j + 1] == "s" && kind[j + 2] == "]" && kind[j + 3] == "=") { keyName = val[j + 1]; valStart = j + 4; }
                else if (k == "i" && j + 1 < n && kind[j + 1] == "=") { keyName = val[j]; valStart = j + 2; }
                if (valStart >= 0 && valStart < n) {
                    if (keyName == key) {
                        // A value that is not a string, such as true, a number or a table, gives
                        // null, which ReadMode treats as install.
                        if (kind[valStart] != "s") return null;
                        return val[valStart];
                    }
                    // Jumps to the value so that a name inside it is not read as a key. fieldFirst
                    // stays false until the next separator.
                    j = valStart; continue;
                }
            }
            if (k == "{") depth++;
            else if (k == "}") depth--;
            else if (depth == 1 && (k == "," || k == ";")) fieldFirst = true;
            j++;
        }
        return null;
    }

    // The screen's lines for one plan, roughly what it will come to.
    public static List<string> PlanSubs(string mode, bool admin) {
        List<string> o = new List<string>();
        // Admin comes first, whatever the mode says.
        if (admin) { o.Add(AdminSub); o.Add(NotifyLine); }
        else if (mode == "off-pc") o.Add(FileOffSub);
        else if (mode == "off-game") o.Add(GameOffLine);
        else if (mode == "notify") o.Add(NotifyLine);
        else { o.Add(DoneLine); o.Add(PlanOffSub); }
        return o;
    }

    // What the summary says for the update part of the result, one short fact
    // per line.
    public static List<string> NextSteps(InstallResult r) {
        List<string> o = new List<string>();
        Mark mk;
        // The mark only matters on the screen, so it is dropped here.
        foreach (string t in Lines(r, out mk)) o.Add(t + ".");
        return o;
    }

    // The same facts for the screen's tick list, with the mark that goes beside
    // each line; lines after the first sit under it as quiet detail.
    public static List<string> Lines(InstallResult r, out Mark mark) {
        List<string> o = new List<string>();
        mark = Mark.Warn;
        UpdResult u = r.Upd;
        // /noupdates wins over everything. With no Upd result at all, the list stays empty.
        if (r.UpdOff) { o.Add(OffLine); o.Add(OffSub); return o; }
        if (u == null) return o;
        // A failed task is said before the admin case. Both leave the Warn mark.
        if (u.Task == "failed") { o.Add(CantLine); o.Add(TaskSub); o.Add(TaskAgainSub); }
        else if (u.NotifyOnly) { o.Add(CantLine); o.Add(AdminSub); o.Add(NotifyLine); }
        else if (u.Mode == "off-pc") { o.Add(OffLine); o.Add(FileOffSub); }
        else if (u.Mode == "off-game") { o.Add(GameOffLine); mark = Mark.Dot; }
        else if (u.Mode == "notify") { o.Add(NotifyLine); mark = Mark.Tick; }
        else { o.Add(DoneLine); mark = Mark.Tick; }
        return o;
    }

    // The way of turning updates off that lives in the game's own folder: the
    // notice says "off" and names setup as the one who turned it off.
    public static void NoticeOff(string game, Action<string> say) {
        try {
            string f = Path.Combine(Path.Combine(Path.Combine(game, "Interface", "AddOns"), "XPedition"), Path.Combine("XP", "UpdateNotice.lua"));
            // An existing notice is only rewritten, never created, so a game without the addon
            // gets nothing.
            if (!File.Exists(f)) return;
            File.WriteAllText(f, "-- XPedition update notice. Written by XPedition Setup (/noupdates); data only.\r\nXPeditionUpdate = { state = \"off\", offBy = \"setup\" }\r\n", new UTF8Encoding(false));
            say("Updates are off on this PC (/noupdates).");
        } catch (Exception ex) { say("The update notice could not be written (" + ex.GetType().Name + ")."); }
    }

    // The notice says none, and why, when an install found it could not
    // write into this folder without administrator rights.
    public static void NoticeAdmin(string game, Action<string> say) {
        try {
            string f = Path.Combine(Path.Combine(Path.Combine(game, "Interface", "AddOns"), "XPedition"), Path.Combine("XP", "UpdateNotice.lua"));
            // Same rule: no notice file, nothing written.
            if (!File.Exists(f)) return;
            File.WriteAllText(f, "-- XPedition update notice. Written by XPedition Setup (administrator rights); data only.\r\nXPeditionUpdate = { state = \"none\", noInstall = \"admin\" }\r\n", new UTF8Encoding(false));
        } catch (Exception ex) { say("The update notice could not be written (" + ex.GetType().Name + ")."); }
    }

    // For /checkonly: what an install of this folder would add, said in one
    // place, including whether a task of that name is already there.
    public static void CheckOnly(Payload p, Action<string> say) {
        // A payload without the update checker says nothing about it.
        if (!p.HasUpdates) return;
        if (Off) { say("  leave the update task out (/noupdates)"); return; }
        say("  put the update checker in " + Dir());
        string t = Ah.ExistingTask(TaskName, "XPEDITION_EXISTING_UPDATE_TASK");
        if (t != null && !IsOurs(t, Dir())) say("  keep the task \"" + TaskName + "\" that is already there");
        else say("  register the task \"" + TaskName + "\" (at logon and every hour while you are logged on)");
    }
}

// What Upd.Install produces, for the screen and the summary.
internal sealed class UpdResult {
    public string Task;      // registered / kept / failed / shown
    public string TaskCommand; // the schtasks command, for /notask
    public string TaskError;
    /// <summary>
    /// Count of files whose hash did not match. Above zero, Install stopped before install.json and
    /// the task.
    /// </summary>
    public int Bad;
    public bool NotifyOnly;  // the game folder needed administrator rights
    public string Dir;
    /// <summary>
    /// Stays "install" when Install returned early on a bad payload.
    /// </summary>
    public string Mode = "install"; // install / notify / off-pc / off-game
}

// The mark beside a line of the done screen's list.
internal enum Mark { Warn, Dot, Tick }
