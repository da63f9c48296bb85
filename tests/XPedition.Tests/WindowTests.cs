using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>The window, as setup opens it, driven through its own buttons (needs a display: xvfb-run).</summary>
public class WindowTests
{
    /// <summary>
    /// Built from the same arguments as a command-line run, so both paths share one setup.
    /// </summary>
    static SetupForm Open(GameFolder g)
    {
        var f = new SetupForm(Program.Read(g.Args()));
        f.Show();
        return f;
    }

    static void Click(SetupForm f, string button)
    {
        // Single fails if the label is missing or appears twice.
        f.Controls.OfType<Btn>().Single(b => b.Text == button).PerformClick();
        DateTime until = DateTime.Now.AddMinutes(1);
        // The job runs while Busy; pumping messages lets it finish, and the one-minute cap makes a
        // stuck job fail instead of hanging.
        while (f.Busy && DateTime.Now < until)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Assert.False(f.Busy);
    }

    [Fact]
    public void InstallAndRemoveThroughTheWindow()
    {
        using (var g = new GameFolder())
        {
            using (SetupForm f = Open(g))
            {
                Click(f, "Install");
                Assert.Equal(4, f.Controls.OfType<TilePart>().Count());
                Assert.True(File.Exists(Path.Combine(g.AddOns("XPedition"), "XPedition.toc")));
                Assert.Contains("RXPGuides: disabled", g.Text(g.Lists));
                Assert.True(Directory.Exists(Path.Combine(g.Home, "updates")));
            }
            // A fresh window, so Remove works from what the disk now holds.
            using (SetupForm f = Open(g))
            {
                Click(f, "Remove");
                Assert.False(Directory.Exists(g.AddOns("XPedition")));
                Assert.Contains("RXPGuides: enabled", g.Text(g.Lists));
                Assert.False(Directory.Exists(Path.Combine(g.Home, "updates")));
            }
        }
    }

    [Fact]
    public void TheWindowsFaceDrawsItsText()
    {
        Faces.Load();
        using (var bmp = new Bitmap(300, 40))
        using (Graphics g = Graphics.FromImage(bmp))
        using (var f = new Font(Faces.Family, 14, GraphicsUnit.Pixel))
        {
            g.Clear(Color.Black);
            Draw.Str(g, "Install XPedition", f, Color.White, 4, 0, 40, 292);
            int black = Color.Black.ToArgb();
            // Any pixel that is not black proves some text was drawn, though not which glyphs.
            Assert.True(Enumerable.Range(0, bmp.Width * bmp.Height).Any(i => bmp.GetPixel(i % bmp.Width, i / bmp.Width).ToArgb() != black));
        }
    }

    [Fact]
    public void ShotsWriteAPictureOfEachPageAndChangeNothing()
    {
        using (var g = new GameFolder())
        {
            string said, shots = Path.Combine(g.Root, "shots");
            // Taken before the run so the listing can prove shots wrote nothing into the game
            // folder.
            string[] before = Directory.GetFileSystemEntries(g.Game, "*", SearchOption.AllDirectories);
            Assert.Equal(0, g.Run(out said, "/shots:" + shots));
            Assert.Equal(4, Directory.GetFiles(shots, "*.png").Length);
            Assert.Equal(before, Directory.GetFileSystemEntries(g.Game, "*", SearchOption.AllDirectories));
            Assert.False(Directory.Exists(g.Home));
        }
    }
}
