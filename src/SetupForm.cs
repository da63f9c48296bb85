/*
 * Builds the borderless setup window, which paints its own title rail, heading, rows of text with
 * marks, and progress bar, with the buttons, checks and tiles added as child parts. Plan gathers
 * facts about the game folder and lays out a page of what installing would do. Each action either
 * restarts setup with administrator rights through Elevate, or runs Engine work on a background
 * thread through Work; progress arrives through Step and the result pages are built by Installed
 * or Removed. Page must run before rows and controls are added, because it clears both and resets
 * the button position. Shots paints the same pages into PNG files from made-up results.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

/// <summary>The setup window: the plan for the game folder, the work with its progress, and what was done.</summary>
internal sealed class SetupForm : Form
{
    /// <summary>
    /// The window's size in 96-dpi units; every position in this class uses these units and goes
    /// through Px to become device pixels.
    /// </summary>
    const float W = 600, H = 470;
    /// <summary>
    /// S is the DPI scale, LW and Sh are that scale rounded to whole pixels with a floor of 1, and
    /// CellRatio is the font family's line spacing over its em height.
    /// </summary>
    public float S, LW, Sh, CellRatio;
    public bool Busy;
    readonly Options o;
    readonly Payload p;
    readonly CloseBox close;
    /// <summary>
    /// Keyed by the unscaled size given to FontAt, so each size is created once and reused on every
    /// paint.
    /// </summary>
    readonly Dictionary<float, Font> fonts = new Dictionary<float, Font>();
    Icon shield;
    Image mark;
    string game, note, heading = "";
    Facts facts;
    CheckPart ah, upd;
    float bx;                                                 // where the next button ends, right to left
    readonly List<string> rows = new List<string>();          // the page's lines; "  " starts a quiet detail
    /// <summary>
    /// Kept parallel to rows, index for index, by Add; a null entry draws no mark.
    /// </summary>
    readonly List<Mark?> marks = new List<Mark?>();
    string stage;
    /// <summary>
    /// done/total sets how much of the progress bar is filled; total 0 leaves it empty.
    /// </summary>
    int done, total;
    /// <summary>
    /// An argument is matched on the part before ':' in lower case, so "/game:D:\x" is dropped as
    /// "/game".
    /// </summary>
    static readonly string[] Decided = { "/game", "/noah", "/keepah", "/noupdates", "/needadmin", "/ahhome", "/ahuser" };   // Elevate gives the copy these afresh

    /// <summary>
    /// The DPI scale is read before ClientSize is set, because the size, the close box and every
    /// later layout depend on S.
    /// </summary>
    public SetupForm(Options o)
    {
        this.o = o;
        Faces.Load();
        // At 144 dpi S is 1.5, so the 600 by 470 design becomes 900 by 705 pixels.
        using (Graphics g = CreateGraphics()) S = g.DpiX / 96f;
        // Rounding keeps lines on whole pixels: at S=1.25 LW is 1, and at S=1.75 it is 2.
        LW = Sh = Math.Max(1, (float)Math.Round(S));
        CellRatio = Faces.Family.GetLineSpacing(FontStyle.Regular) / (float)Faces.Family.GetEmHeight(FontStyle.Regular);
        Text = "XPedition Setup";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size((int)Px(W), (int)Px(H));
        BackColor = Pal.Body;
        DoubleBuffered = true;
        close = new CloseBox(this);
        close.Bounds = new Rectangle((int)Px(W - 38), (int)Px(7), (int)Px(28), (int)Px(28));
        Controls.Add(close);
        // While work runs on the background thread the window refuses to close, so that thread's
        // callback never reaches a closed form.
        FormClosing += (s, e) => { if (Busy) e.Cancel = true; };
        // The manifest and the game folder are read once here; Plan then reuses p and game.
        p = Engine.ReadManifest();
        string why;
        game = Engine.FindGame(o.Game, out why);
        note = why;
        Plan();
    }

    /// <summary>
    /// Rounds after scaling, so at S=1.25 Px(38) gives 48 rather than 47.5.
    /// </summary>
    public float Px(float v) { return (float)Math.Round(v * S); }

    public Font FontAt(float px)
    {
        Font f;
        // The font is sized in pixels as px*S, so FontAt(14) at S=1.5 is 21 pixels tall.
        if (!fonts.TryGetValue(px, out f)) fonts[px] = f = new Font(Faces.Family, px * S, GraphicsUnit.Pixel);
        return f;
    }

    public Icon ShieldIcon(int size)
    {
        try
        {
            // A new icon is made only when the requested size changes; if creating it throws, null
            // is returned and the cached icon stays as it was.
            if (shield == null || shield.Width != size) shield = new Icon(SystemIcons.Shield, size, size);
        }
        catch (Exception) { return null; }
        return shield;
    }

    public Image MarkImage(int size)
    {
        // The size is given in design units and scaled here; the bitmap is rebuilt from the
        // embedded "mark.png" only when the scaled size differs from the cached one.
        int px = (int)Px(size);
        if (mark == null || mark.Width != px)
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("mark.png"))
            using (Image full = Image.FromStream(s))
                mark = new Bitmap(full, px, px);
        return mark;
    }

    public void GroupBox(Graphics g, RectangleF r)
    {
        Draw.Fill(g, Pal.BoxFill, r, 3 * S);
        Draw.Ring(g, Pal.BoxLine, r, 3 * S, LW);
    }

    // ------------------------------------------------------------------ pages
    void Page(string title)
    {
        // Walks backwards because Dispose takes a control out of Controls, which would make a
        // forward loop skip controls; the close box stays on every page.
        for (int i = Controls.Count - 1; i >= 0; i--)
            if (Controls[i] != close) Controls[i].Dispose();
        heading = title;
        rows.Clear();
        marks.Clear();
        ah = upd = null;
        // Buttons are placed right to left from here, 24 units inside the right edge.
        bx = W - 24;
        Invalidate();
    }

    void Add(string line, Mark? m = null)
    {
        // A null line is skipped, so callers can pass lookups that may have nothing to say.
        if (line == null) return;
        rows.Add(line);
        marks.Add(m);
    }

    /// <summary>
    /// Rows start 96 units down and take 20 each, so three rows end at 156.
    /// </summary>
    float RowsEnd() { return 96 + rows.Count * 20; }

    Btn Button(string text, EventHandler click)
    {
        var b = new Btn(this) { Text = text };
        b.Click += click;
        // Each button is 136 wide with an 8 unit gap: the first spans 440 to 576, the next 296 to
        // 432.
        b.Bounds = new Rectangle((int)Px(bx - 136), (int)Px(H - 58), (int)Px(136), (int)Px(42));
        bx -= 144;
        Controls.Add(b);
        return b;
    }

    CheckPart Check(string text, string sub, bool on)
    {
        var c = new CheckPart(this) { Checked = on };
        c.Set(text, sub);
        // A check sits 8 units below the rows, and below the AHTip check when there is one; while
        // the AHTip check itself is being made, ah is still null from Page.
        float y = RowsEnd() + 8 + (ah != null ? ah.H + 8 : 0);
        c.Bounds = new Rectangle((int)Px(24), (int)Px(y), (int)Px(W - 48), (int)Px(c.H));
        c.Fit(W - 48);
        Controls.Add(c);
        return c;
    }

    /// <summary>What installing into the folder found would do, and the choices around it.</summary>
    void Plan()
    {
        // Facts are gathered anew on every plan, so a newly chosen folder or a refused elevation
        // shows the folder as it is now.
        facts = Engine.Gather(game, true);
        Page("Install XPedition " + p.Version);
        if (game == null) Add("The WoW Forever folder was not found. Choose it below.", Mark.Warn);
        else
        {
            Add("Game folder: " + game);
            if (facts.Running != null) Add("World of Warcraft is running. Close the game first.", Mark.Warn);
            if (facts.Installed == null) Add("Copy XPedition (" + p.Manifest.Count + " files)", Mark.Dot);
            else if (facts.Installed == p.Version) Add("XPedition " + p.Version + " is installed already: reinstall it", Mark.Dot);
            else Add("Move XPedition " + facts.Installed + " to a backup folder and copy " + p.Version, Mark.Dot);
            if (facts.HaveOld) Add("Move the earlier XPedition to a backup folder", Mark.Dot);
            if (facts.GuidesOff > 0)
                Add("Switch " + (facts.OtherTitle ?? "the " + Engine.Guides(facts.GuidesOff)) + " off for each character that gets XPedition", Mark.Dot);
            // Anything that will be moved aside means a backup folder is made, and that changes
            // how many older backups PruneCount counts for deletion.
            bool backUp = facts.Installed != null || facts.HaveOld || facts.GuidesOff > 0 || facts.AhInstalled != null;
            int pruned = Engine.PruneCount(game, backUp, facts.Installed, p.Version, Engine.KeepBackupsNow);
            if (pruned > 0) Add("Delete " + pruned + " older backup folder(s); the newest " + Engine.KeepBackupsNow + " stay", Mark.Dot);
        }
        // A note can hold several lines joined by '\n'; each becomes its own warning row.
        if (note != null) foreach (string s in note.Split('\n')) Add(s, Mark.Warn);
        if (p.AhVersion != null)
            ah = Check("Auction prices: AHTip " + p.AhVersion, "Price updater and hourly task in " + Ah.HomeShown(), !o.NoAh);
        if (p.HasUpdates)
            upd = Check(Upd.PlanLine, string.Join(". ", Upd.PlanSubs(facts.UpdMode, facts.NeedsAdmin || Upd.NeedAdmin)), !Upd.Off);
        var writes = new List<Btn> { Button("Install", Install) };
        if (facts.Installed != null || facts.AhRemovable) writes.Add(Button("Remove", Remove));
        if (facts.Earlier != null) writes.Add(Button("Go back to " + facts.Earlier.Version, GoBack));
        Button("Choose folder", Choose);
        // Only the buttons that change the folder are held back when no folder was found or the
        // game is running; Choose folder stays usable.
        foreach (Btn b in writes)
        {
            b.Enabled = game != null && facts.Running == null;
            b.Shield = facts.NeedsAdmin;
        }
    }

    void Choose(object sender, EventArgs e)
    {
        string dir;
        // If the folder picker throws, the plain WinForms dialog is used instead; a cancelled
        // choice gives null and leaves the page as it is.
        try { dir = FolderPicker.Pick(this, game); }
        catch (Exception)                                     // no COM here (Mono): the plain folder dialog chooses
        {
            using (var d = new FolderBrowserDialog { SelectedPath = game ?? "" })
                dir = d.ShowDialog(this) == DialogResult.OK ? d.SelectedPath : null;
        }
        if (dir == null) return;
        string why, found = Engine.FindGame(dir, out why);
        // A folder that is not the game keeps the previous game folder and only sets the note,
        // with Engine.NotForever when FindGame gave no reason.
        if (found != null) game = found;
        note = found == null ? why ?? Engine.NotForever : null;
        Plan();
    }

    /// <summary>The work off the window's thread, the window busy meanwhile; then is called back on it.</summary>
    void Work(string title, Action work, Action<Exception> then)
    {
        // Page runs first and clears the buttons, so no second action can start while this one
        // runs.
        Page(title);
        Busy = true;
        stage = null;
        close.Invalidate();
        new Thread(() =>
        {
            Exception error = null;
            // Any exception from the work is caught on the worker thread and handed to then, which
            // runs on the window's thread.
            try { work(); }
            catch (Exception ex) { error = ex; }
            // BeginInvoke posts the finish to the window's thread, where Busy clears before then
            // builds the result page.
            BeginInvoke((Action)(() =>
            {
                Busy = false;
                stage = null;
                close.Invalidate();
                then(error);
            }));
        }) { IsBackground = true }.Start();
    }

    void Step(string stage, int done, int total)
    {
        // Called from the worker thread, so the progress values are set and repainted on the
        // window's thread.
        BeginInvoke((Action)(() =>
        {
            this.stage = stage;
            this.done = done;
            this.total = total;
            Invalidate();
        }));
    }

    void Install(object sender, EventArgs e)
    {
        bool withAh = ah != null && ah.Checked;
        // The update choice is stored before either path, so an elevated run and the in-process
        // install both see it.
        if (upd != null) Upd.Off = !upd.Checked;
        // When AHTip is chosen, the payload is passed so its key is saved for this account before
        // elevating; otherwise " /noah" goes to the new copy.
        if (facts.NeedsAdmin) { Elevate(withAh ? p : null, withAh ? "" : " /noah"); return; }
        var res = new InstallResult();
        Work("Installing XPedition " + p.Version, () =>
        {
            // The payload is unpacked into a staging folder that is deleted afterwards whether the
            // install succeeds or not; a failed delete is ignored.
            string staged = Engine.Extract(p, Step);
            try { Engine.Install(game, p, staged, Con.Say, Step, withAh, res); }
            finally { try { Directory.Delete(staged, true); } catch (Exception) { } }
        }, error => Installed(res, error));
    }

    void Installed(InstallResult res, Exception error)
    {
        Page(error == null && res.Bad == 0 ? "XPedition " + p.Version + " is installed" : "Setup failed");
        if (error != null || res.Bad > 0)
        {
            Failed(error != null ? error.Message : res.Bad + " files did not copy correctly.", res.Changed);
            if (res.MovedOld) Add("The older copy is in " + res.Backup);
        }
        else
        {
            Add(res.BackupLine(false), Mark.Dot);
            // Next-step lines that begin with a space get no mark, and those that begin with two
            // spaces are drawn as quiet details.
            if (res.Ah != null) foreach (string line in Ah.NextSteps(res.Ah)) Add(line, line.StartsWith(" ") ? (Mark?)null : Mark.Tick);
            Mark m;
            List<string> lines = Upd.Lines(res, out m);
            // The first update line carries the mark Upd.Lines chose; the rest are prefixed with
            // two spaces to draw as quiet details.
            for (int i = 0; i < lines.Count; i++)
                if (i == 0) Add(lines[i], m); else Add("  " + lines[i]);
            string[] captions = { "Start the game", "Log in with a character", "A welcome opens the first time", "/xpd shows the commands" };
            for (int i = 0; i < captions.Length; i++)
            {
                var t = new TilePart(this, i);
                t.Set(captions[i]);
                t.Fit();
                // The four tiles fill a two by two grid: i%2 picks x 24 or 304, i/2 picks y H-206
                // or H-138, so tile 3 sits at (304, 332).
                t.Bounds = new Rectangle((int)Px(24 + i % 2 * 280), (int)Px(H - 206 + i / 2 * 68), (int)Px(185), (int)Px(62));
                Controls.Add(t);
            }
        }
        Button("Close", (s, e) => Close());
    }

    void Failed(string why, bool changed)
    {
        Add(why, Mark.Warn);
        Add(changed ? "It stopped partway: the game folder is part done. Run setup again to finish." : "Nothing was changed.");
    }

    /// <summary>
    /// With no AHTip check on the page, the /keepah option decides; otherwise the check does.
    /// </summary>
    bool RemoveAh() { return ah == null ? !o.KeepAh : ah.Checked; }

    void Remove(object sender, EventArgs e)
    {
        bool withAh = RemoveAh();
        // Removal elevates without a payload, because no key needs saving.
        if (facts.NeedsAdmin) { Elevate(null, withAh ? "" : " /keepah"); return; }
        var res = new RemoveResult();
        Work("Removing XPedition", () => Engine.Uninstall(game, Con.Say, false, res, withAh), error => Removed(res, error));
    }

    void GoBack(object sender, EventArgs e)
    {
        bool withAh = RemoveAh();
        if (facts.NeedsAdmin) { Elevate(null, withAh ? "" : " /keepah"); return; }
        // Taken from the facts before the thread starts, so the work uses the copy this page
        // offered.
        EarlierCopy earlier = facts.Earlier;
        var res = new RemoveResult();
        Work("Going back to XPedition " + earlier.Version, () => Engine.GoBack(game, earlier, Con.Say, res, withAh), error => Removed(res, error));
    }

    /// <summary>Setup again with administrator rights, on this page's folder and choices; this window closes once it
    /// has started. With ahState the key is saved first for the account that started setup, as the text mode does.</summary>
    void Elevate(Payload ahState, string choice)
    {
        if (ahState != null) Ah.EnsureUserState(ahState, null, Con.Say);
        var args = new StringBuilder();
        // The original arguments are passed again except the decided ones; embedded quotes are
        // stripped and each is wrapped in quotes.
        foreach (string r in o.Raw)
            if (Array.IndexOf(Decided, r.Split(':')[0].ToLowerInvariant()) < 0) args.Append('"').Append(r.Replace("\"", "")).Append("\" ");
        // The new copy gets the chosen folder, /needadmin, and this account's AHTip home and user,
        // followed by the /noah or /keepah choice.
        args.Append("\"/game:").Append(game).Append("\" /needadmin ").Append(Quiet.Arg("/ahhome:" + Ah.Home())).Append(" \"/ahuser:").Append(Ah.User()).Append('"').Append(choice);
        // Without an update check on the page, the stored Upd.Off decides.
        if (upd != null ? !upd.Checked : Upd.Off) args.Append(" /noupdates");
        try
        {
            // The "runas" verb with UseShellExecute asks for administrator rights; refusing the
            // prompt throws Win32Exception, which is handled below.
            Process.Start(new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, args.ToString()) { Verb = "runas", UseShellExecute = true });
            Close();
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // The key saved for this account before elevating is taken back, since the elevated
            // copy never ran.
            if (ahState != null) Ah.UndoUserState();
            bool ahOn = ah != null && ah.Checked, updOn = upd != null && upd.Checked;   // the plan again keeps the page's choices
            note = "Administrator rights were not given. Nothing was changed.";
            Plan();
            if (ah != null) ah.Checked = ahOn;
            if (upd != null) upd.Checked = updOn;
        }
    }

    void Removed(RemoveResult res, Exception error)
    {
        if (error != null)
        {
            Page("Setup failed");
            Failed(error.Message, res.Changed);
        }
        else if (res.WentBackTo != null)
        {
            Page("Back on XPedition " + res.WentBackTo);
            if (res.Upd) Add(Upd.WentBackLine, Mark.Tick);
            if (res.Held != null) Add(string.Format(Upd.HeldLine, res.Held), Mark.Tick);
        }
        else
        {
            Page(res.WasInstalled ? "XPedition is removed" : "XPedition was not installed here");
            if ((res.Ah != null && res.Ah.Any) || res.Upd) Add("Removed with it:");
            if (res.Ah != null && res.Ah.Any) Add("AHTip and its hourly price update", Mark.Tick);
            if (res.Upd) Add(Upd.RemovedLine, Mark.Tick);
            if (res.AhKept) Add("AHTip and its hourly price update were kept", Mark.Dot);
        }
        // Shown after whichever page was built above, the error page included.
        if (res.ReplacedOn > 0) Add("The " + Engine.Guides(res.GuidesOnKinds) + " switched back on for " + res.ReplacedOn + " character(s)", Mark.Tick);
        if (res.Removed != null) Add("Moved aside to: " + res.Removed, Mark.Dot);
        Button("Close", (s, e) => Close());
    }

    // ------------------------------------------------------------------ drawing
    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Pal.Body);
        // The title rail is 42 units tall with a one-line rule under it and a ring around the
        // whole window, standing in for the missing border.
        Draw.Fill(g, Pal.Rail, new RectangleF(0, 0, Px(W), Px(42)), 0);
        Draw.Fill(g, Pal.Line, new RectangleF(0, Px(42), Px(W), LW), 0);
        Draw.Ring(g, Pal.Line, new RectangleF(0, 0, Px(W), Px(H)), 0, LW);
        Draw.Str(g, "XPedition Setup", FontAt(15), Pal.Gold, Px(18), 0, Px(42), Px(300), Sh);
        Draw.Str(g, heading, FontAt(20), Pal.Gold, Px(24), Px(56), 0, Px(W - 48), Sh);
        for (int i = 0; i < rows.Count; i++)
        {
            float y = Px(96 + i * 20);
            bool quiet = rows[i].StartsWith("  ");
            // The mark is a 12 unit square at x 26, 3 units below the top of its row.
            if (marks[i] != null) DrawMark(g, marks[i].Value, new RectangleF(Px(26), y + Px(3), Px(12), Px(12)));
            // Quiet rows are drawn smaller, in grey and further in (60 against 46); Trim removes
            // the leading spaces that mark them.
            Draw.Str(g, rows[i].Trim(), FontAt(quiet ? 12 : 14), quiet ? Pal.Grey : Pal.White, Px(quiet ? 60 : 46), y, Px(18), Px(W - 70), Sh);
        }
        if (Busy)
        {
            // The bar sits 10 units below the last row, so it follows the page's text.
            var bar = new RectangleF(Px(24), Px(RowsEnd() + 10), Px(W - 48), Px(14));
            Draw.Fill(g, Pal.Trough, bar, 3 * S);
            // With done 1 of total 2 the gold fill covers half the bar's width.
            if (total > 0) Draw.Fill(g, Pal.Gold, new RectangleF(bar.X, bar.Y, bar.Width * done / total, bar.Height), 3 * S);
            Draw.Str(g, StageName(stage), FontAt(12), Pal.Grey, bar.X, bar.Bottom + Px(6), 0, bar.Width);
        }
    }

    static string StageName(string stage)
    {
        // A null or unknown stage shows "Working".
        switch (stage)
        {
            case "prepare": return "Unpacking the setup file";
            case "copy": return "Copying XPedition";
            case "check": return "Checking the copied files";
            case "lists": return "Updating the addon lists";
            case "prices": return "First price update";
            default: return "Working";
        }
    }

    void DrawMark(Graphics g, Mark m, RectangleF r)
    {
        // Dot draws a small rounded square, Warn an amber "!", and any other mark a green tick
        // made of two line segments.
        if (m == Mark.Dot) Draw.Fill(g, Pal.Off, RectangleF.Inflate(r, -3 * S, -3 * S), 3 * S);
        else if (m == Mark.Warn) Draw.Str(g, "!", FontAt(15), Pal.Amber, r.X, r.Y - Px(2), r.Height, r.Width, Sh, 1);
        else
            using (var pen = new Pen(Pal.Green, 2 * LW))
                g.DrawLines(pen, new[] { new PointF(r.X + Px(1), r.Y + Px(6)), new PointF(r.X + Px(5), r.Bottom - Px(1)), new PointF(r.Right, r.Y) });
    }

    // ------------------------------------------------------------------ /shots
    /// <summary>A picture of every page into dir, from made-up results: nothing is installed or removed.</summary>
    public int Shots(string dir)
    {
        // Each Shot captures the page as it stands, so the pages are built in order before each
        // capture.
        Directory.CreateDirectory(dir);
        Shot(dir, "1-plan");
        Page("Installing XPedition " + p.Version);
        // Busy is set by hand so OnPaint draws the progress bar, here half full at the "copy"
        // stage.
        Busy = true;
        stage = "copy";
        done = 1;
        total = 2;
        Shot(dir, "2-installing");
        Busy = false;
        // Invented counts and task states fill the installed page; no Engine work runs.
        var res = new InstallResult { Copied = p.Manifest.Count, Checked = p.Manifest.Count, Upd = new UpdResult { Task = "registered" } };
        if (p.AhVersion != null) res.Ah = new AhResult { Version = p.AhVersion, Task = "registered", NeedKey = !p.HasKey, PayloadKey = p.HasKey };
        Installed(res, null);
        Shot(dir, "3-installed");
        Removed(new RemoveResult { WasInstalled = true, Upd = true, ReplacedOn = 1, GuidesOnKinds = 2, Ah = new AhRemoveResult { Any = true } }, null);
        Shot(dir, "4-removed");
        return 0;
    }

    void Shot(string dir, string name)
    {
        using (var bmp = new Bitmap(ClientSize.Width, ClientSize.Height))
        {
            using (Graphics g = Graphics.FromImage(bmp))
            {
                // OnPaint is called straight into the bitmap, and each child is then painted at
                // its own offset through Render, which needs every control on the form to be a
                // Part.
                OnPaint(new PaintEventArgs(g, ClientRectangle));
                foreach (Control c in Controls)
                {
                    g.TranslateTransform(c.Left, c.Top);
                    ((Part)c).Render(g);
                    g.ResetTransform();
                }
            }
            bmp.Save(Path.Combine(dir, name + ".png"), ImageFormat.Png);
        }
    }
}
