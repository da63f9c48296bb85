using System.IO;
using System.Linq;
using Xunit;

/// <summary>The rules the jobs rest on: backups, going back, price data, the turned-off record, and how
/// updates are set.</summary>
public class RuleTests
{
    [Fact]
    public void TheNewestThreeBackupsStayAndAFolderSetupDidNotMarkIsNeverPruned()
    {
        using (var g = new GameFolder())
        {
            string said;
            // Named like a backup but holds no BackupMark file, so pruning must leave it even
            // though it is the oldest by name.
            string players = Path.Combine(g.Game, "AddOns-replaced-19990101-000000");
            Directory.CreateDirectory(players);
            for (int i = 0; i < 3; i++) Assert.Equal(0, g.Run(out said, "/quiet"));
            // PruneCount foretells what the next run deletes, so it has to agree with the message
            // that run prints.
            Assert.Equal(1, Engine.PruneCount(g.Game, true, "1.0.0", "1.0.0", Engine.KeepBackups));
            Assert.Equal(0, g.Run(out said, "/quiet"));
            Assert.Contains("Deleted 1 older backup folder; the newest 3 stay.", said);
            // Only folders carrying the mark count as backups; the unmarked one is checked apart
            // below.
            Assert.Equal(3, Directory.GetDirectories(g.Game, "AddOns-replaced-*").Count(d => File.Exists(Path.Combine(d, Engine.BackupMark))));
            Assert.True(Directory.Exists(players));
        }
    }

    [Fact]
    public void GoingBackPutsTheEarlierCopyInHoldsTheVersionThatLeftAndTheCopyIsNeverPruned()
    {
        using (var g = new GameFolder())
        {
            string said;
            string backup = Path.Combine(g.Game, "AddOns-replaced-20200101-000000");
            Directory.CreateDirectory(Path.Combine(backup, "XPedition"));
            File.WriteAllText(Path.Combine(backup, "XPedition", "XPedition.toc"), "## Version: 0.9.0\r\n");
            // The mark makes this folder a real backup, and its older toc version makes it the
            // earlier copy to go back to.
            File.WriteAllText(Path.Combine(backup, Engine.BackupMark), "");
            g.Run(out said, "/quiet");
            EarlierCopy earlier = Engine.Gather(g.Game, false).Earlier;
            Assert.Equal(backup, earlier.Backup);
            Assert.Contains(backup, Engine.PruneList(g.Game, null, true, 1, null));
            // The last argument spares one folder, so the earlier copy is never pruned while it is
            // offered.
            Assert.DoesNotContain(backup, Engine.PruneList(g.Game, null, true, 1, backup));

            RemoveResult res = Engine.GoBack(g.Game, earlier, s => { }, new RemoveResult());
            Assert.Equal("0.9.0", res.WentBackTo);
            Assert.Equal("1.0.0", res.Held);
            Assert.Equal("0.9.0", Engine.InstalledVersion(Path.Combine(g.Game, "Interface", "AddOns")));
            // held.txt keeps the version that left, so it is not taken up again.
            Assert.Equal("1.0.0\r\n", g.Text(Path.Combine(g.Home, "updates", "held.txt")));
            // Once put back, the copy is no longer offered as an earlier one.
            Assert.Null(Engine.Gather(g.Game, false).Earlier);
        }
    }

    [Fact]
    public void InstalledPriceDataStaysWhenNewerAndIsReplacedWhenOlder()
    {
        using (var g = new GameFolder())
        {
            string said, data = Path.Combine(g.AddOns("AHTip"), "Data.lua");
            Directory.CreateDirectory(g.AddOns("AHTip"));
            // A scan value above the shipped one counts as newer, so the installed file stays.
            File.WriteAllText(data, "AHTipData = { scan = 9999999999 }\n");
            g.Run(out said, "/quiet");
            Assert.Contains("Kept the price data that was installed", said);
            Assert.Equal("AHTipData = { scan = 9999999999 }\n", g.Text(data));

            File.WriteAllText(data, "AHTipData = { scan = 1 }\n");
            g.Run(out said, "/quiet");
            Assert.DoesNotContain("Kept the price data", said);
            Assert.Contains("scan = 1765400000", g.Text(data));
        }
    }

    [Fact]
    public void RemoveSwitchesBackOnOnlyWhatTheRecordNamesOrWithoutOneTheReplacedGuide()
    {
        using (var g = new GameFolder())
        {
            string said, record = Path.Combine(g.Game, Engine.TurnedOffRecord);
            File.WriteAllText(g.Lists, "ZygorGuidesViewerForever: enabled\r\nRXPGuides: disabled\r\n");
            g.Run(out said, "/quiet");
            // The record names only what this run turned off, so remove restores the list exactly
            // as the player had it.
            Assert.Contains("AddOns.txt|1", g.Text(record));
            Assert.DoesNotContain("|2", g.Text(record));
            g.Run(out said, "/uninstall");
            Assert.StartsWith("ZygorGuidesViewerForever: enabled\r\nRXPGuides: disabled\r\n", g.Text(g.Lists));

            File.WriteAllText(g.Lists, "ZygorGuidesViewerForever: enabled\r\nRXPGuides: enabled\r\n");
            g.Run(out said, "/quiet");
            // Without the record, remove does not switch RXPGuides back on, though it was enabled
            // before this run.
            File.Delete(record);
            g.Run(out said, "/uninstall");
            Assert.StartsWith("ZygorGuidesViewerForever: enabled\r\nRXPGuides: disabled\r\n", g.Text(g.Lists));
        }
    }

    [Fact]
    public void ReadModeTakesWhicheverOfSettingsJsonAndTheGameSaysTheLeast()
    {
        using (var g = new GameFolder())
        {
            Program.Read(g.Args());
            Assert.Equal("install", Upd.ReadMode(g.Game));
            // The nested "off" is ignored; only the top-level value counts.
            File.WriteAllText(Path.Combine(g.Saved, "XPedition.lua"), "RXPOnZygorDB = { inner = { updates = \"off\" }, updates = \"notify\" }\n");
            Assert.Equal("notify", Upd.ReadMode(g.Game));
            Directory.CreateDirectory(Upd.Dir());
            File.WriteAllText(Path.Combine(Upd.Dir(), "settings.json"), "{ \"mode\": \"off\" }");
            // The lowest of the two wins; "off-pc" tells that it came from settings.json.
            Assert.Equal("off-pc", Upd.ReadMode(g.Game));
        }
    }

    [Fact]
    public void TheLuaReaderTakesOnlyATopLevelStringOfTheNamedTable()
    {
        const string T = "RXPOnZygorDB", K = "updates";
        // Commented-out lines are skipped; bracketed keys and single-quoted values are read.
        Assert.Equal("off", Upd.LuaTopLevelString("-- RXPOnZygorDB = { updates = \"on\" }\nRXPOnZygorDB = { [\"updates\"] = 'off' }", T, K));
        // A brace inside a string does not close the table, and a long-bracket string counts.
        Assert.Equal("notify", Upd.LuaTopLevelString("RXPOnZygorDB = { s = \"} updates = 'off'\", updates = [[notify]] }", T, K));
        Assert.Null(Upd.LuaTopLevelString("RXPOnZygorDB = { nested = { updates = \"off\" } }", T, K));
        Assert.Null(Upd.LuaTopLevelString("RXPOnZygorDB = { updates = 1 }", T, K));
        Assert.Null(Upd.LuaTopLevelString("OtherDB = { updates = \"off\" }", T, K));
    }
}
