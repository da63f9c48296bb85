using System;
using System.Collections.Generic;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>A WoW Forever folder of the test's own under a temp folder: both guides there and listed on
/// for one character, the replaced guide's settings saved, and an AH home beside it.</summary>
sealed class GameFolder : IDisposable
{
    public readonly string Root, Game, Home, Lists, Saved;

    public GameFolder()
    {
        Root = Path.Combine(Path.GetTempPath(), "xpedition-test-" + Guid.NewGuid().ToString("N"));
        Game = Path.Combine(Root, "_forever_");
        Home = Path.Combine(Root, "ahhome");
        foreach (string guide in Engine.GuideNames) Directory.CreateDirectory(AddOns(guide));
        string account = Path.Combine(Game, "WTF", "Account", "ACCT");
        Lists = Path.Combine(account, "Realm", "Char", "AddOns.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(Lists));
        File.WriteAllText(Lists, "ZygorGuidesViewerForever: enabled\r\nRXPGuides: enabled\r\n");
        Saved = Path.Combine(account, "SavedVariables");
        Directory.CreateDirectory(Saved);
        File.WriteAllText(Path.Combine(Saved, "ZygorGuidesViewerForever.lua"), "ZygorGuidesViewerForeverSettings = { a = 1 }\n");
    }

    public string AddOns(string name) { return Path.Combine(Game, "Interface", "AddOns", name); }

    public string Text(string path) { return File.ReadAllText(path); }

    /// <summary>The switches given, the AH home here, /notask, and this game unless one is given.</summary>
    public string[] Args(params string[] args)
    {
        var all = new List<string>(args) { "/ahhome:" + Home, "/notask" };
        if (!all.Exists(a => a.StartsWith("/game:"))) all.Add("/game:" + Game);
        return all.ToArray();
    }

    /// <summary>Runs setup as it is started: its exit code, and what it said.</summary>
    public int Run(out string said, params string[] args)
    {
        TextWriter console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { return Program.Main(Args(args)); }
        finally
        {
            Console.SetOut(console);
            said = output.ToString();
        }
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (Exception) { }
    }
}
