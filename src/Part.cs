/*
 * Owner-drawn WinForms controls for a setup window: a base class that sends painting to an
 * abstract Render and can draw a dotted focus outline, plus a pushbutton, a close box, a checkbox
 * row with explanation text, and a numbered picture tile. The interactive controls keep pointer
 * and keyboard flags (hover, down, keyDown) that their event handlers set before calling
 * Invalidate, and the next Render reads those flags to pick colours and offsets. Their clicks fire
 * on a left mouse-up inside the control, not from the framework's click events. The text controls
 * draw only the Shown strings that their Fit methods build from the full text. All sizes are
 * scaled through values read from the owning form F.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>A drawn part of the window: paints through Render, double-buffered, over the window's background.</summary>
internal abstract class Part : Control
{
    /// <summary>
    /// The owning form, which supplies scale values, fonts and icons; CloseBox also reads its Busy
    /// flag and closes it.
    /// </summary>
    public readonly SetupForm F;

    protected Part(SetupForm f)
    {
        F = f;
        // SupportsTransparentBackColor must be set before the Transparent BackColor below, because
        // WinForms rejects a transparent back colour on a control without that style.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
            | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        SetStyle(ControlStyles.StandardClick, false);         // a part clicks from its own OnMouseUp, not twice
        BackColor = Color.Transparent;
    }

    public abstract void Render(Graphics g);

    /// <summary>
    /// Base OnPaint is not called, so Paint event handlers attached to a part never run; Render
    /// does all the drawing.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e) { Render(e.Graphics); }

    /// <summary>A dotted ring around r while the part has the keyboard focus.</summary>
    public void FocusRing(Graphics g, RectangleF r, float cut)
    {
        // Callers can call this on every paint; it draws nothing unless this control holds focus.
        if (!Focused) return;
        using (var p = Draw.CutPath(r, cut))
        using (var pen = new Pen(Pal.Gold, F.LW))
        {
            pen.DashStyle = DashStyle.Dot;
            g.DrawPath(pen, p);
        }
    }
}

/// <summary>Custom-drawn buttons: XP-style 3D pushbutton with keyboard and accessibility behavior.</summary>
internal sealed class Btn : Part, IButtonControl
{
    /// <summary>
    /// Body inset in unscaled units, passed through F.Px in Render, leaving room around the body
    /// for the focus ring.
    /// </summary>
    public const float M = 3f;
    /// <summary>
    /// When true, Render reserves an icon slot left of the text and draws F.ShieldIcon there.
    /// </summary>
    public bool Shield;
    public float FontPx = 12f;
    /// <summary>
    /// hover is true while the pointer is over the button; down is true from a left press here
    /// until release or leave; keyDown is true while Space is held after being pressed here.
    /// </summary>
    bool hover, down, keyDown;
    DialogResult result;

    public Btn(SetupForm f) : base(f)
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.PushButton;
        Cursor = Cursors.Hand;
    }

    public DialogResult DialogResult { get { return result; } set { result = value; } }
    public void NotifyDefault(bool value)
    {
    }
    /// <summary>
    /// The single click path for mouse-up, Enter and Space; a disabled or hidden button raises
    /// nothing.
    /// </summary>
    public void PerformClick()
    {
        if (Enabled && Visible) OnClick(EventArgs.Empty);
    }

    protected override void OnTextChanged(EventArgs e)
    {
        base.OnTextChanged(e);
        // Keeps the accessible name in step with the caption shown on screen.
        AccessibleName = Text;
        Invalidate();
    }
    protected override void OnEnabledChanged(EventArgs e)
    {
        base.OnEnabledChanged(e);
        // Clearing the mouse flags stops a re-enabled button from showing a stale hover or pressed
        // face; keyDown is left alone, but Render ignores it while disabled.
        if (!Enabled)
        {
            hover = false;
            down = false;
        }
        Invalidate();
    }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    /// <summary>
    /// Clearing down here means a press that leaves the button cannot click, even if the pointer
    /// comes back before release.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Right and middle presses neither arm the button nor take focus.
        if (e.Button != MouseButtons.Left) return;
        down = true;
        Focus();
        Invalidate();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Read before resetting so the click needs all three: a press that started here, the left
        // button, and a release point inside. Example: press inside, drag out, release at (-5,
        // 10): Contains fails and nothing fires.
        bool wasDown = down;
        down = false;
        Invalidate();
        if (wasDown && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) PerformClick();
    }
    protected override void OnClick(EventArgs e)
    {
        // Second guard so a direct OnClick call on a disabled button also raises no Click.
        if (Enabled) base.OnClick(e);
    }
    /// <summary>
    /// Base is not called, so the MouseClick event is never raised for this button.
    /// </summary>
    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Clicks are handled in OnMouseUp.
    }
    protected override bool IsInputKey(Keys k)
    {
        // Reporting Return and Space as input keys sends them to OnKeyDown here instead of letting
        // the form treat them as dialog keys.
        switch (k)
        {
            case Keys.Return:
            case Keys.Space:
                return true;
        }
        return base.IsInputKey(k);
    }
    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // Space only arms the button and shows it pressed; the click waits for key-up. Return
        // clicks at once on key-down.
        if (e.KeyCode == Keys.Space) { keyDown = true; Invalidate(); e.Handled = true; }
        else if (e.KeyCode == Keys.Return) { e.Handled = true; PerformClick(); }
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        // Needs keyDown, so a Space pressed on another control and released here does not click.
        if (e.KeyCode == Keys.Space && keyDown) { keyDown = false; Invalidate(); PerformClick(); }
    }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e)
    {
        base.OnLostFocus(e);
        // Disarms Space so the pressed face does not stay drawn after focus moves away.
        keyDown = false;
        Invalidate();
    }

    /// <summary>
    /// Draws concentric chamfered layers inside r, each inset by cyb with its cut reduced by the
    /// same amount so the corners stay parallel: black outline, border, bevel, a dark bottom strip,
    /// black inner outline, then the gradient face.
    /// </summary>
    public override void Render(Graphics g)
    {
        bool en = Enabled;
        // Mouse press and held Space draw the same pressed face, but only while enabled.
        bool dwn = en && (down || keyDown);
        float S = F.S, LW = F.LW, margin = F.Px(M);
        var r = new RectangleF(margin, margin, Width - 2 * margin, Height - 2 * margin);
        float cut = 4 * S;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // One layer step in whole pixels, never below 1. Example: S = 1.75 rounds to 2; S = 0.4
        // rounds to 0 and is lifted to 1.
        float cyb = Math.Max(1, (float)Math.Round(S));
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        Draw.Cut(g, Color.Black, r, 3 * S);
        RectangleF border = RectangleF.Inflate(r, -cyb, -cyb);
        // Math.Max keeps each cut non-negative as insets grow. Example with S = 1, cyb = 1: cuts
        // are 2, 1 and 0, and the face cut 3 - 4 = -1 becomes 0.
        Draw.Cut(g, en ? Pal.SteelHi : Pal.Hex(0x4A4744), border, Math.Max(0, 3 * S - cyb));
        RectangleF bevel = RectangleF.Inflate(border, -cyb, -cyb);
        Draw.Cut(g, en ? Pal.Steel : Pal.Hex(0x403E3B), bevel, Math.Max(0, 3 * S - 2 * cyb));
        using (var darkEdge = Draw.CutPath(border, Math.Max(0, 3 * S - cyb)))
        {
            // The strip, 2*cyb high along the border's bottom, is clipped to the border outline so
            // the chamfered corners stay cut; the old clip is restored before the face is drawn so
            // it does not clip later layers.
            Region oldClip = g.Clip;
            g.SetClip(darkEdge, CombineMode.Intersect);
            using (var bottom = new SolidBrush(en ? Pal.SteelLo : Pal.Hex(0x2F2D2B)))
                g.FillRectangle(bottom, border.X, border.Bottom - 2 * cyb, border.Width, 2 * cyb);
            g.Clip = oldClip;
            oldClip.Dispose();
        }
        var inner = RectangleF.Inflate(border, -2 * cyb, -2 * cyb);
        Draw.Cut(g, Color.Black, inner, Math.Max(0, 3 * S - 3 * cyb));
        var face = RectangleF.Inflate(inner, -cyb, -cyb);
        // Order of tests gives disabled priority over pressed, and pressed over hover.
        Color[] fill = !en ? new[] { Pal.Hex(0x4A4744), Pal.Hex(0x3C3A37), Pal.Hex(0x2F2D2B) }
                     : dwn ? new[] { Pal.Hex(0x5E0000), Pal.Hex(0x500000), Pal.Hex(0x300000) }
                     : hover ? new[] { Pal.Hex(0x8C0A06), Pal.Hex(0x7A0402), Pal.Hex(0x4E0000) }
                     : Pal.BtnFace;
        Draw.CutGrad(g, face, Math.Max(0, 3 * S - 4 * cyb), fill);
        g.PixelOffsetMode = PixelOffsetMode.Default;
        g.SmoothingMode = SmoothingMode.None;
        // The ring sits 2*LW + 0.5 outside r, and its cut grows by 2*LW to follow the body's
        // chamfer.
        FocusRing(g, RectangleF.Inflate(r, 2 * LW + 0.5f, 2 * LW + 0.5f), cut + 2 * LW);

        var f = F.FontAt(FontPx);
        float iconPx = Shield ? F.Px(16) : 0;
        float gap = Shield ? F.Px(6) : 0;
        float tw = Draw.Width(Text, f);
        // Centres the icon, gap and text as one group in r. Example: r.Width 100, tw 40, icon 16,
        // gap 6 gives x = r.X + (100 - 62) / 2 = r.X + 19.
        float x = r.X + (r.Width - (tw + iconPx + gap)) / 2f;
        // Pressed state shifts icon and text down by LW.
        float dy = dwn ? LW : 0f;
        if (Shield)
        {
            Icon ic = F.ShieldIcon((int)iconPx);
            if (ic != null) g.DrawIcon(ic, new Rectangle((int)Math.Round(x), (int)Math.Round(r.Y + (r.Height - iconPx) / 2f + dy), (int)iconPx, (int)iconPx));
            // Advances past the icon slot even when no icon was returned, so the text position
            // does not depend on the icon loading.
            x += iconPx + gap;
        }
        Draw.Str(g, Text, f, en ? Pal.Gold : Pal.BtnText, x, r.Y + dy, r.Height - S, tw + 1, F.Sh);
        // Drawing still goes ahead; this only reports content wider than r less 8*S.
        if (tw + iconPx + gap > r.Width - 8 * S) Draw.Note("too wide: button " + Text);
    }
}

/// <summary>The chamfered close box: XP-style hover/down/disabled state.</summary>
internal sealed class CloseBox : Part
{
    /// <summary>
    /// Same hover and down flags as Btn; this part has no keyboard handling.
    /// </summary>
    bool hover, down;

    public CloseBox(SetupForm f) : base(f)
    {
        AccessibleRole = AccessibleRole.PushButton;
        AccessibleName = "Close";
    }

    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = down = false; Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        if (e.Button == MouseButtons.Left) { down = true; Invalidate(); }
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        bool wasDown = down;
        down = false;
        Invalidate();
        // A completed left click inside closes the owning form.
        if (wasDown && e.Button == MouseButtons.Left && ClientRectangle.Contains(e.Location)) F.Close();
    }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Closing is handled in OnMouseUp.
    }

    public override void Render(Graphics g)
    {
        float S = F.S, LW = F.LW;
        // Busy takes priority in the face colours and greys the cross.
        bool busy = F.Busy;
        var r = new RectangleF(0, 0, Width, Height);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Draw.Cut(g, Color.Black, r, 5 * S);
        Draw.CutGrad(g, RectangleF.Inflate(r, -LW, -LW), 4 * S, new[] { Pal.Hex(0xD9BC78), Pal.Hex(0x9C7A3C), Pal.Hex(0x5E4318) });
        var inner = RectangleF.Inflate(r, -3 * S, -3 * S);
        Draw.Cut(g, Color.Black, inner, 2.5f * S);
        Color[] face = busy ? new[] { Pal.Hex(0x5A3A36), Pal.Hex(0x4A2E2A), Pal.Hex(0x3A2422) }
            : down ? new[] { Pal.Hex(0x9A1C12), Pal.Hex(0x700C07), Pal.Hex(0x4E0604) }
            : hover ? new[] { Pal.Hex(0xEE3422), Pal.Hex(0xC0180C), Pal.Hex(0x860A06) }
            : new[] { Pal.Hex(0xD42816), Pal.Hex(0xA8140A), Pal.Hex(0x6C0805) };
        Draw.CutGrad(g, RectangleF.Inflate(inner, -LW, -LW), 2 * S, face);

        Color fg = busy ? Pal.Grey : Pal.Gold;
        // Half the width is used for both axes, so the cross is centred at (c, c).
        float c = Width / 2f;
        // Each stroke runs from c - d to c + d; with S = 1 the arms span 10.4 px before the square
        // caps add half a pen width at each end.
        float d = 5.2f * S;
        // The wider dark pen is drawn first and the gold pen over it, leaving (4.6 - 3) / 2 =
        // 0.8*S of outline on each side.
        using (var halo = new Pen(Color.FromArgb(220, 40, 20, 0), 4.6f * S))
        using (var p = new Pen(fg, 3f * S))
        {
            halo.StartCap = halo.EndCap = p.StartCap = p.EndCap = LineCap.Square;
            g.DrawLine(halo, c - d, c - d, c + d, c + d);
            g.DrawLine(halo, c + d, c - d, c - d, c + d);
            g.DrawLine(p, c - d, c - d, c + d, c + d);
            g.DrawLine(p, c + d, c - d, c - d, c + d);
        }
        g.SmoothingMode = SmoothingMode.None;
    }
}

/// <summary>A checkbox plus its explanation text.</summary>
internal sealed class CheckPart : Part
{
    bool hover;
    /// <summary>
    /// Starts checked.
    /// </summary>
    public bool Checked = true;
    /// <summary>
    /// Value and Sub are the full strings; Render draws only ShownValue and ShownSub, so Fit must
    /// run after Set or a width change.
    /// </summary>
    public string Value = "";
    public string Sub = "";
    public string ShownValue = "";
    public string ShownSub = "";

    public CheckPart(SetupForm f) : base(f)
    {
        SetStyle(ControlStyles.Selectable, true);
        TabStop = true;
        AccessibleRole = AccessibleRole.CheckButton;
        Cursor = Cursors.Hand;
    }

    public void Set(string text, string sub) { Value = text ?? ""; Sub = sub ?? ""; AccessibleName = Value; AccessibleDescription = Sub; Invalidate(); }
    /// <summary>
    /// Row height in unscaled units: 38 without a sub line, 48 with one.
    /// </summary>
    public float H { get { return string.IsNullOrEmpty(Sub) ? 38 : 48; } }
    public void Fit(float w)
    {
        // w is unscaled like H; the 38-unit text indent plus 10 of right margin are removed before
        // scaling. Example: w = 300 gives 252 * F.S.
        float TW = (w - 38 - 10) * F.S;
        ShownValue = Draw.Wrap(Value, F.FontAt(13), TW, 1)[0];
        // Each string is cut to the first line of a one-line wrap, so anything longer is not
        // shown.
        ShownSub = Draw.Wrap(Sub, F.FontAt(11), TW, 1)[0];
    }
    /// <summary>
    /// Shared by mouse-up, Space and the accessibility default action, so all three flip the value
    /// and notify clients the same way.
    /// </summary>
    public void Toggle()
    {
        Checked = !Checked;
        Invalidate();
        AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
    }
    protected override AccessibleObject CreateAccessibilityInstance() { return new Acc(this); }
    protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Left press only takes focus; the value changes on release.
        if (e.Button == MouseButtons.Left) Focus();
    }
    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        // Toggles on a left release inside while enabled.
        if (e.Button == MouseButtons.Left && Enabled && ClientRectangle.Contains(e.Location)) Toggle();
    }
    protected override void OnMouseClick(MouseEventArgs e)
    {
        // Toggle from OnMouseUp to match the pushbutton chrome. This also keeps
        // a cancelled mouse sequence from changing the option.
    }
    protected override bool IsInputKey(Keys k)
    {
        // Space must count as an input key to reach OnKeyUp; Space toggles on key-up only.
        return k == Keys.Space || base.IsInputKey(k);
    }
    protected override void OnKeyUp(KeyEventArgs e)
    {
        base.OnKeyUp(e);
        if (e.KeyCode == Keys.Space && Enabled) { e.Handled = true; Toggle(); }
    }

    public override void Render(Graphics g)
    {
        float S = F.S, LW = F.LW;
        F.GroupBox(g, new RectangleF(0, 0, Width, Height));
        // Box origin and size go through F.Px; the tick, ring and text below are placed relative
        // to it or to S.
        var r = new RectangleF(F.Px(10), F.Px(9), F.Px(19), F.Px(19));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Draw.Fill(g, Color.Black, r, 3 * S);
        Draw.Fill(g, hover ? Pal.Hex(0xB0ADA4) : Pal.Hex(0x7E7B73), RectangleF.Inflate(r, -LW, -LW), 3 * S - LW);
        Draw.VGrad(g, RectangleF.Inflate(r, -2 * LW, -2 * LW), Math.Max(0, 3 * S - 2 * LW), new[] { Pal.Hex(0x060505), Pal.Hex(0x1C1A18) }, new[] { 0f, 1f });
        if (Checked)
        {
            // Draw the tick only when selected.
            var tick = new[] { new PointF(r.X + 3.5f * S, r.Y + 10 * S), new PointF(r.X + 8.5f * S, r.Y + 15.5f * S), new PointF(r.X + 23 * S, r.Y - 5 * S) };
            using (var halo = new Pen(Color.FromArgb(230, 30, 18, 0), 5.4f * S))
            using (var p = new Pen(Pal.Gold, 3.4f * S))
            {
                halo.LineJoin = p.LineJoin = LineJoin.Round;
                halo.StartCap = halo.EndCap = p.StartCap = p.EndCap = LineCap.Round;
                g.DrawLines(halo, tick);
                g.DrawLines(p, tick);
            }
        }
        g.SmoothingMode = SmoothingMode.None;
        FocusRing(g, RectangleF.Inflate(r, 2 * LW + 0.5f, 2 * LW + 0.5f), 3 * S);
        // Without a sub line the value is centred on the row. Example: if Math.Ceiling(13 *
        // F.CellRatio) is 17, vy = 18.5 - 8.5 + 1 = 11; with a sub line it is fixed at 7 and the
        // sub line sits at 25.
        float vy = string.IsNullOrEmpty(ShownSub) ? 18.5f - (float)Math.Ceiling(13f * F.CellRatio) / 2 + 1 : 7;
        Draw.Str(g, ShownValue, F.FontAt(13), Pal.White, 38 * S, vy * S, 0, Width - 48 * S, F.Sh);
        Draw.Str(g, ShownSub, F.FontAt(11), Pal.Grey, 38 * S, 25 * S, 0, Width - 48 * S);
    }

    /// <summary>
    /// Reports role, checked and focused state from the live control, and exposes Toggle as the
    /// default action so assistive tools can change the option.
    /// </summary>
    sealed class Acc : ControlAccessibleObject
    {
        readonly CheckPart c;
        public Acc(CheckPart owner) : base(owner) { c = owner; }
        public override AccessibleRole Role { get { return AccessibleRole.CheckButton; } }
        public override AccessibleStates State
        {
            get
            {
                var state = AccessibleStates.Focusable;
                if (c.Checked) state |= AccessibleStates.Checked;
                if (c.Focused) state |= AccessibleStates.Focused;
                return state;
            }
        }
        /// <summary>
        /// Names the action the next toggle performs, not the current state.
        /// </summary>
        public override string DefaultAction { get { return c.Checked ? "Uncheck" : "Check"; } }
        public override void DoDefaultAction() { c.Toggle(); }
    }
}

/// <summary>A numbered tile with a small picture and a caption.</summary>
internal sealed class TilePart : Part
{
    /// <summary>
    /// Selects one of four drawings, 0 to 3; the badge shows Pic + 1 for any value.
    /// </summary>
    public int Pic;
    public string Caption = "";
    /// <summary>
    /// Caption wrapped to at most three lines and joined with newlines by Fit; Render splits it
    /// again.
    /// </summary>
    public string Shown = "";
    /// <summary>
    /// Rewritten on each Render with the tile rectangle in control pixels.
    /// </summary>
    public RectangleF Frame;
    /// <summary>
    /// Per-paint state set at the start of Render so Q, Bx and Ln need no extra arguments; it is
    /// only current while Render runs.
    /// </summary>
    float s, ox, oy, lw;
    Graphics gfx;

    public TilePart(SetupForm f, int pic) : base(f) { Pic = pic; AccessibleRole = AccessibleRole.StaticText; }
    /// <summary>
    /// Does not call Fit, so the drawn caption stays the same until Fit runs.
    /// </summary>
    public void Set(string caption) { Caption = caption; AccessibleName = caption; Invalidate(); }
    public void Fit()
    {
        Shown = string.Join("\n", Draw.Wrap(Caption, F.FontAt(13), 95 * F.S, 3));
    }

    /// <summary>
    /// Maps design units to pixels. Example: s = 1.5 and ox = oy = 3 turn (6, 6, 70, 46) into (12,
    /// 12, 105, 69).
    /// </summary>
    RectangleF Q(float x, float y, float w, float h)
    {
        return new RectangleF(ox + x * s, oy + y * s, w * s, h * s);
    }
    public override void Render(Graphics g)
    {
        s = F.S; lw = F.LW; gfx = g;
        // Normally 2*s, but pulled left when the control is narrower than the frame plus that
        // inset, so the frame's right edge lands on Width. Example: Width 180, s = 1 gives ox = -1
        // and a frame from -1 to 180.
        ox = Math.Min(2 * s, Width - 181 * s);
        oy = Math.Min(2 * s, Height - 58 * s);
        var frame = Q(0, 0, 181, 58);
        Frame = frame;
        Draw.Fill(g, Pal.TileFill, frame, 0);
        Draw.Ring(g, Pal.TileLine, frame, 0, lw);
        var pic = Q(6, 6, 70, 46);
        Draw.Fill(g, Pal.PicFill, pic, 0);
        Draw.Ring(g, Pal.PicLine, pic, 0, lw);
        Region old = g.Clip;
        // Clips the drawings to the picture box; the old clip is restored and disposed after the
        // switch.
        g.SetClip(pic, CombineMode.Intersect);
        // Picture coordinates below are given relative to the picture box's offset inside the
        // frame.
        float px = 6, py = 6;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        switch (Pic)
        {
            case 0:
                Bx(px + 8, py + 7, 54, 32, Pal.Line, 1f, 1f);
                Ln(px + 13, py + 13, 22, 2, Pal.Line, 0.6f);
                Ln(px + 32, py + 24, 25, 10, Pal.Gold, 1f);
                break;
            case 1:
                Bx(px + 38, py + 6, 26, 8, Pal.Line, 1f, 0.5f);
                Bx(px + 38, py + 17, 26, 8, Pal.Gold, 1.5f, 1f);
                Bx(px + 38, py + 28, 26, 8, Pal.Line, 1f, 0.5f);
                using (var p = new Pen(Pal.Line, lw))
                {
                    // Inset by half the pen width so the stroke stays inside the 10 by 10 unit
                    // box.
                    g.DrawEllipse(p, ox + (px + 14) * s + lw / 2, oy + (py + 8) * s + lw / 2, 10 * s - lw, 10 * s - lw);
                    var rc = Q(px + 10, py + 20, 18, 16);
                    rc = new RectangleF(rc.X + lw / 2, rc.Y + lw / 2, rc.Width - lw, rc.Height - lw);
                    using (var path = new GraphicsPath())
                    {
                        // Up the left side, two quarter arcs of diameter a form a rounded top,
                        // then down the right side; CloseFigure adds the bottom edge.
                        float a = 14 * s - lw;
                        path.AddLine(rc.X, rc.Bottom, rc.X, rc.Y + a / 2);
                        path.AddArc(rc.X, rc.Y, a, a, 180, 90);
                        path.AddArc(rc.Right - a, rc.Y, a, a, 270, 90);
                        path.AddLine(rc.Right, rc.Y + a / 2, rc.Right, rc.Bottom);
                        path.CloseFigure();
                        g.DrawPath(p, path);
                    }
                }
                break;
            case 2:
                Bx(px + 5, py + 5, 60, 36, Pal.Line, 1f, 0.55f);
                using (var m = new Matrix())
                using (var b = new SolidBrush(Pal.Arrow))
                {
                    var pts = new[] { new PointF(px + 31, py + 8), new PointF(px + 36, py + 18), new PointF(px + 26, py + 18) };
                    // The triangle is rotated 38 degrees about (px + 31, py + 13) in design units,
                    // then each point is scaled and offset the same way Q maps rectangles.
                    m.RotateAt(38, new PointF(px + 31, py + 13));
                    m.TransformPoints(pts);
                    for (int i = 0; i < 3; i++) pts[i] = new PointF(ox + pts[i].X * s, oy + pts[i].Y * s);
                    g.FillPolygon(b, pts);
                }
                Bx(px + 36, py + 16, 25, 21, Pal.Line, 1f, 1f);
                Ln(px + 39, py + 19, 13, 2, Pal.Gold, 1);
                Ln(px + 39, py + 24, 18, 2, Pal.Line, 0.7f);
                Ln(px + 39, py + 29, 15, 2, Pal.Line, 0.5f);
                break;
            case 3:
                Bx(px + 5, py + 5, 60, 36, Pal.Line, 1f, 0.55f);
                Bx(px + 17, py + 10, 36, 26, Pal.Gold, 1.5f, 1f);
                var icon = F.MarkImage(8);
                if (icon != null)
                    g.DrawImage(icon, Q(px + 20, py + 13, 8, 8));
                Ln(px + 31, py + 15, 18, 2, Pal.Line, 1f);
                Ln(px + 21, py + 24, 28, 2, Pal.Line, 0.5f);
                Ln(px + 37, py + 29, 13, 5, Pal.Gold, 1f);
                break;
        }
        g.Clip = old;
        old.Dispose();
        // picture-number badge at the frame's corner
        var badge = Q(-1, -1, 16, 16);
        using (var brBack = new SolidBrush(Pal.DGold))
            g.FillEllipse(brBack, RectangleF.Inflate(badge, lw, lw));
        using (var brPin = new SolidBrush(Pal.PinFill))
            g.FillEllipse(brPin, badge);
        g.SmoothingMode = SmoothingMode.None;
        Draw.Str(g, (Pic + 1).ToString(), F.FontAt(11), Pal.Gold, badge.X, badge.Y, badge.Height, badge.Width, 0, 1);

        var lines = Shown.Split('\n');
        float lh = 16 * s;
        // Centres the caption lines in the frame. Example: three lines of 16*s in a 58*s frame
        // start at frame.Y + 5*s.
        float ty = frame.Y + (frame.Height - lines.Length * lh) / 2;
        foreach (string ln in lines)
        {
            Draw.Str(g, ln, F.FontAt(13), Pal.White, frame.X + 82 * s, ty, lh, frame.Width - 86 * s, F.Sh);
            ty += lh;
        }
    }
    void Bx(float x, float y, float w, float h, Color c, float width, float a)
    {
        // Stroke width is width*s rounded to the nearest half pixel, never thinner than lw.
        // Example: s = 1.25, width 1.5 gives 3.75, rounded to 4, halved to 2.
        float lwItem = Math.Max(lw, (float)Math.Round(width * s * 2) / 2);
        Draw.Ring(gfx, Pal.Alpha(c, a), Q(x, y, w, h), 0, lwItem);
    }
    void Ln(float x, float y, float w, float h, Color c, float a)
    {
        // Draws a filled bar, not a stroked line, in colour c with alpha factor a.
        Draw.Fill(gfx, Pal.Alpha(c, a), Q(x, y, w, h), 0);
    }
}
