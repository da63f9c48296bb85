using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

/// <summary>The text commands, each run as setup is started.</summary>
public class QuietTests
{
    [Fact]
    public void HelpListsTheSwitchesAndTheExitCodes()
    {
        using (var g = new GameFolder())
        {
            string said;
            Assert.Equal(0, g.Run(out said, "/help"));
            Assert.Contains("/uninstall", said);
            Assert.Contains("Exit codes: 0 done, 1 failed, 2 the game is running, 3 no game folder.", said);
        }
    }

    [Fact]
    public void CheckOnlySaysWhatAnInstallOrARemoveWouldDoAndChangesNothing()
    {
        using (var g = new GameFolder())
        {
            string said;
            Assert.Equal(0, g.Run(out said, "/checkonly"));
            Assert.Contains("  copy XPedition (", said);
            Assert.Contains("switch them off for each character that gets XPedition", said);
            Assert.Contains("  copy AHTip 2.0.0", said);
            Assert.Contains("  register the task \"XPedition Updates\"", said);
            Assert.False(Directory.Exists(g.AddOns("XPedition")));
            Assert.False(Directory.Exists(g.Home));

            g.Run(out said, "/quiet");
            string lists = g.Text(g.Lists);
            Assert.Equal(0, g.Run(out said, "/checkonly", "/uninstall"));
            Assert.Contains("  move XPedition out of the AddOns folder", said);
            Assert.Contains("  switch the old guide addons that setup switched off back on", said);
            Assert.Contains("  move AHTip to the same folder and remove its hourly price update", said);
            Assert.True(Directory.Exists(g.AddOns("XPedition")));
            Assert.Equal(lists, g.Text(g.Lists));
        }
    }

    [Fact]
    public void AQuietInstallPutsInXPeditionAHTipAndTheUpdateChecker()
    {
        using (var g = new GameFolder())
        {
            string said;
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("th-TH");     // a Buddhist-era calendar
            try { Assert.Equal(0, g.Run(out said, "/quiet")); }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Contains("Checked: 2 files match.", said);
            Assert.Contains("## Version: 1.0.0", g.Text(Path.Combine(g.AddOns("XPedition"), "XPedition.toc")));
            Assert.True(File.Exists(Path.Combine(g.AddOns("XPedition"), "XP", "UpdateNotice.lua")));
            Assert.Equal("ZygorGuidesViewerForever: disabled\r\nRXPGuides: disabled\r\nXPedition: enabled\r\nAHTip: enabled\r\n", g.Text(g.Lists));
            string record = g.Text(Path.Combine(g.Game, Engine.TurnedOffRecord));
            Assert.Contains("AddOns.txt|1", record);
            Assert.Contains("AddOns.txt|2", record);
            Assert.Equal(g.Text(Path.Combine(g.Saved, "ZygorGuidesViewerForever.lua")), g.Text(Path.Combine(g.Saved, "XPedition.lua")));

            Assert.True(File.Exists(Path.Combine(g.AddOns("AHTip"), "Data.lua")));
            Assert.True(File.Exists(Path.Combine(g.Home, "app", "Run-Hidden.vbs")));
            Assert.Equal(g.Game, g.Text(Path.Combine(g.Home, "app", "game-folder.txt")));
            Assert.Contains("sample-client-id-made-up", File.ReadAllText(Path.Combine(g.Home, "blizzard-client.xml"), System.Text.Encoding.Unicode));
            string marker = g.Text(Path.Combine(g.Home, "rentefen-setup.txt"));
            foreach (string entry in new[] { "key=", "config=yes", "app=yes", "task=yes", "addon=" + g.Game })
                Assert.Contains(entry, marker);

            Assert.Contains("\"game\": \"" + g.Game + "\"", g.Text(Path.Combine(g.Home, "updates", "install.json")));
            Assert.Contains("\"seen\":{\"stable\":", g.Text(Path.Combine(g.Home, "updates", "state.json")));
            foreach (string task in new[] { Path.Combine(g.Home, "app", "AHTip-task.xml"), Path.Combine(g.Home, "updates", "XPedition-Updates-task.xml") })
                Assert.Contains("<StartBoundary>" + DateTime.Now.Year + "-", g.Text(task));
        }
    }

    [Fact]
    public void AFolderOnlyAnAdministratorCanWriteIsHandedWithItsSwitchesToAnElevatedCopy()
    {
        using (var g = new GameFolder())
        {
            string exe = Path.Combine(g.Root, "XPedition-Setup.exe"), addons = Path.Combine(g.Game, "Interface", "AddOns");
            File.Copy(typeof(Program).Assembly.Location, exe);
            Process.Start("chmod", "a-w " + addons).WaitForExit();
            bool root = Engine.IsElevated();                                  // root writes anyway: setup then runs as nobody
            string given = " /quiet /noah /notask /game:" + g.Game + "\\\\";   // the folder with a backslash at its end
            var run = new ProcessStartInfo(root ? "runuser" : "mono", (root ? "-u nobody -- mono " : "") + exe + given);
            run.UseShellExecute = false;
            run.RedirectStandardOutput = true;
            using (Process setup = Process.Start(run))
            {
                string said = setup.StandardOutput.ReadToEnd();
                setup.WaitForExit();
                Process.Start("chmod", "u+w " + addons).WaitForExit();
                Assert.Contains("This folder needs administrator rights. Asking Windows for them...", said);
                Assert.Contains("This folder cannot be written to, even as administrator: " + g.Game, said);
                Assert.Equal(1, setup.ExitCode);
            }
        }
    }

    [Fact]
    public void AQuietUninstallUndoesTheInstall()
    {
        using (var g = new GameFolder())
        {
            string said;
            g.Run(out said, "/quiet");
            Assert.Equal(0, g.Run(out said, "/uninstall"));
            string lists = g.Text(g.Lists);
            Assert.Contains("ZygorGuidesViewerForever: enabled\r\nRXPGuides: enabled\r\n", lists);
            Assert.DoesNotContain("XPedition", lists);
            string removed = Directory.GetDirectories(g.Game, "AddOns-removed-*").Single();
            Assert.True(Directory.Exists(Path.Combine(removed, "XPedition")));
            Assert.True(Directory.Exists(Path.Combine(removed, "AHTip")));
            Assert.False(Directory.Exists(g.AddOns("XPedition")));
            Assert.False(Directory.Exists(g.AddOns("AHTip")));
            Assert.False(File.Exists(Path.Combine(g.Game, Engine.TurnedOffRecord)));
            Assert.False(Directory.Exists(Path.Combine(g.Home, "app")));
            Assert.False(File.Exists(Path.Combine(g.Home, "blizzard-client.xml")));
            Assert.False(File.Exists(Path.Combine(g.Home, "rentefen-setup.txt")));
            Assert.False(Directory.Exists(Path.Combine(g.Home, "updates")));
            Assert.False(File.Exists(Path.Combine(g.Home, "xpedition-updates.txt")));
        }
    }

    [Fact]
    public void AMissingFolderOrAnotherWowGameExitsThreeWithTheReason()
    {
        using (var g = new GameFolder())
        {
            string said;
            Assert.Equal(3, g.Run(out said, "/quiet", "/game:" + Path.Combine(g.Root, "nothing")));
            Assert.Contains("The WoW Forever folder was not found.", said);

            string classic = Path.Combine(g.Root, "_classic_");
            Directory.CreateDirectory(Path.Combine(classic, "Interface"));
            File.WriteAllText(Path.Combine(classic, ".flavor.info"), "x\nwow_classic\n");
            Assert.Equal(3, g.Run(out said, "/quiet", "/game:" + classic));
            Assert.Contains("That folder is World of Warcraft Classic.", said);
        }
    }

    [Fact]
    public void AGameRunningFromTheFolderExitsTwoAndChangesNothing()
    {
        using (var g = new GameFolder())
        {
            string wow = Path.Combine(g.Game, "Wow");
            File.Copy("/bin/sleep", wow);
            using (Process game = Process.Start(wow, "60"))
                try
                {
                    string said;
                    Assert.Equal(2, g.Run(out said, "/quiet"));
                    Assert.Contains("World of Warcraft is running (" + wow + ").", said);
                    Assert.False(Directory.Exists(g.AddOns("XPedition")));
                }
                finally { game.Kill(); }
        }
    }

    [Fact]
    public void TheTestBuildSwitchesAreRefusedByAReleaseBuild()
    {
        using (var g = new GameFolder())
        {
            string said;
            Assert.Equal(1, g.Run(out said, "/remove"));
            Assert.Contains("/remove, /goback and /failat are for test builds only.", said);
            Assert.Equal(1, g.Run(out said, "/quiet", "/keepbackups:1"));
            Assert.Contains("/keepbackups is for test builds only.", said);
            Assert.False(Directory.Exists(g.AddOns("XPedition")));
        }
    }
}
