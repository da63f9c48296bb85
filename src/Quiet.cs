/*
 * Runs setup from the command line without the window, printing through Con.Say and returning 0
 * done, 1 failed, 2 game running or 3 no game folder. Run checks the switches, finds the game
 * folder and stops while the game runs. It then reports a check-only plan, relaunches elevated
 * when the folder cannot be written, uninstalls, hands /remove and /goback to WindowChoice, or
 * extracts and installs. Once something has changed, an exception is reported through Stopped as a
 * part-done folder instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;

static class Quiet
{
	/// <summary>
	/// Takes the same single string as the callbacks Engine, Ah and Upd accept, so the method group
	/// is passed straight to them.
	/// </summary>
	static void Say(string s) { Con.Say(s); }

	// Runs setup as text only, without the window. Writes what setup would do
	// and, unless it is only a check, does it.
	public static int Run(Options o)
	{
		if (o.Help)
		{
			Say("XPedition Setup");
			Say("  /game:\"<path>\"   the WoW Forever folder (the one named _forever_)");
			Say("  /uninstall        remove XPedition and switch back on the guide addons setup switched off");
			Say("  /checkonly        say what would be done, change nothing");
			Say("  /quiet            no window: write what happens as text (same as /nopause)");
			Say("  /noah             leave the auction price addon (AHTip) out");
			Say("  /notask           show the scheduled task commands instead of running them");
			Say("  /noupdates        no hourly update check");
			Say("  /nopause          the older name of /quiet");
			Say("  /shots:\"<dir>\"    write a picture of every page of the window, change nothing");
			Say("Exit codes: 0 done, 1 failed, 2 the game is running, 3 no game folder.");
			return 0;
		}
		Payload manifest = Engine.ReadManifest();
		// Test-only switches on a build whose manifest is not a test kind end the run with 1
		// before the game folder is even looked up.
		if ((o.Remove || o.GoBack || o.FailAt != null) && !manifest.TestKind)
		{
			Say("/remove, /goback and /failat are for test builds only.");
			return 1;
		}
		Engine.FailAt = o.FailAt;
		if (o.KeepBackups >= 0)
		{
			if (!manifest.TestKind) { Say("/keepbackups is for test builds only."); return 1; }
			Engine.KeepBackupsNow = o.KeepBackups;
		}

		Say("XPedition Setup " + manifest.Version + (o.CheckOnly && manifest.TestKind ? " (test build)" : ""));
		Say("");

		// Find the game folder.
		string note;
		string game = Engine.FindGame(o.Game, out note);
		if (game == null)
		{
			Say("The WoW Forever folder was not found.");
			if (note != null) foreach (string s in note.Split('\n')) Say(s);
			Say("Run this again and give the folder, for example:");
			Say("  XPedition-Setup.exe /game:\"C:\\Program Files (x86)\\World of Warcraft\\_forever_\"");
			return 3;
		}
		Say("Game folder: " + game);

		// This runs ahead of the check-only branch, so even /checkonly exits with 2 while the game
		// is running.
		string running = Engine.RunningGame(game);
		if (running != null)
		{
			Say("");
			Say("World of Warcraft is running (" + running + ").");
			Say("Nothing was changed. Close the game and run this again.");
			return 2;
		}

		string addons = Path.Combine(game, "Interface", "AddOns");

		if (o.CheckOnly)
		{
			Facts f = Engine.Gather(game, false);
			string other = f.OtherTitle;
			Say("");
			Say("Check only. This is what a real run would do:");
			if (o.Uninstall)
			{
				Say("  move XPedition out of the AddOns folder");
				// With exactly one such guide and a known title, that guide is named; otherwise
				// Engine.Guides words the count.
				if (f.GuidesOn > 0)
					Say("  switch "
						+ (f.GuidesOn == 1 && other != null ? other : "the " + Engine.Guides(f.GuidesOn))
						+ " that setup switched off back on");
				if (f.CanPutBackOld) Say("  put the earlier XPedition kept in a backup folder back");
				if (o.KeepAh)
				{ if (Ah.Removable(game)) Say("  leave AHTip and its hourly price update as they are (/keepah)"); }
				else if (Ah.RemovesAddon(game)) Say("  move AHTip to the same folder and remove its hourly price update (setup added them)");
				else if (Ah.Removable(game)) Say("  remove the hourly AHTip price update (setup added it)");
				return 0;
			}
			string installed = Engine.InstalledVersion(addons);
			Say("  copy XPedition (" + manifest.Manifest.Count + " files)");
			if (installed != null)
			{
				Say("  move the installed XPedition to a backup folder first");
				// Null means no installed XPedition, while an empty string means one is installed
				// but gives no version.
				if (installed.Length == 0)
					Say("  the installed XPedition gives no version; this setup holds " + manifest.Version);
				else if (installed == manifest.Version)
					Say("  XPedition " + installed + " is installed already: reinstall it");
				else
					Say("  update XPedition " + installed + " to " + manifest.Version);
			}
			if (Directory.Exists(Path.Combine(addons, Engine.OldAddonName)))
				Say("  move the earlier XPedition to a backup folder");
			// When a title is known, only that title is named, whatever the count of switched-off
			// guides.
			if (f.GuidesOff > 0 && other != null)
				Say("  leave " + other + "'s folder as it is, and switch it off for each character that gets XPedition");
			else if (f.GuidesOff > 1)
				Say("  leave the folders of the old guide addons as they are, and switch them off for each character that gets XPedition");
			else if (f.GuidesOff == 1)
				Say("  leave the folder of the old guide addon as it is, and switch it off for each character that gets XPedition");
			Ah.CheckOnly(game, manifest, o.NoAh, Say);
			Upd.CheckOnly(manifest, Say);
			return 0;
		}

		if (!Engine.CanWrite(game))
		{
			// An elevated process, or one given /log as the relaunch below always is, reports
			// failure instead of asking again, so a folder that stays unwritable cannot cause
			// repeated relaunches.
			if (Engine.IsElevated() || o.Log != null)
			{
				Say("This folder cannot be written to, even as administrator: " + game);
				return 1;
			}
			Say("This folder needs administrator rights. Asking Windows for them...");
			// The manifest is passed only for an install that keeps AHTip, so RelaunchElevated
			// prepares AHTip state for this user first.
			return RelaunchElevated(o, o.Uninstall || o.NoAh ? null : manifest);
		}

		if (o.Uninstall)
		{
			Engine.Uninstall(game, Say, true, new RemoveResult(), !o.KeepAh);
			Say("");
			Say("XPedition is removed. Your other addons' settings are as they were before XPedition was installed.");
			return 0;
		}
		if (o.Remove || o.GoBack) return WindowChoice(o, game);

		// The extracted copy is deleted in the finally below whatever the install does, with
		// delete errors ignored.
		string staged = Engine.Extract(manifest, null);
		InstallResult done = new InstallResult();
		try
		{
			Engine.Install(game, manifest, staged, Say, null, !o.NoAh, done);
			// A nonzero done.Bad ends the run with 1 and skips every success line.
			if (done.Bad > 0) return 1;
			if (done.BackupLine(true) != null) Say(done.BackupLine(true));
			if (done.Ah != null) foreach (string line in Ah.NextSteps(done.Ah)) Say(line);
			foreach (string line in Upd.NextSteps(done)) Say(line);
			Say("");
			Say("XPedition " + manifest.Version + " is installed.");
			Say("Start the game. /xpd shows the commands, /xpd options opens the settings.");
			Say(done.HadSettings ? "XPedition's settings are already here. Welcome: /xpd welcome" : "A welcome opens the first time you log in.");
			return 0;
		}
		catch (Exception ex)
		{
			// If nothing has changed yet, the exception is rethrown as it is. Otherwise Stopped
			// reports a part-done folder, naming the backup only when the old copy was moved into
			// it.
			if (!done.Changed) throw;
			Stopped(ex, done.Backup != null && done.MovedOld ? done.Backup : null);
			return 1;
		}
		finally { try { Directory.Delete(staged, true); } catch (Exception) { } }
	}

	static void Stopped(Exception ex, string backup)
	{
		Say("");
		Say("Setup failed: " + ex.Message);
		Say("It stopped partway: the game folder is part done. Run setup again to finish.");
		if (backup != null) Say("The older copy is in " + backup);
	}

	// /remove or /goback.
	static int WindowChoice(Options o, string game)
	{
		Facts f = Engine.Gather(game, false);
		RemoveResult result = new RemoveResult();
		// Going back needs an earlier copy found by Gather, and without one the run ends with 1
		// before anything is touched.
		if (o.GoBack && f.Earlier == null)
		{
			Say("There is no earlier copy to go back to (the window shows no Go back button). Nothing was changed.");
			return 1;
		}
		try
		{
			if (o.Remove) Engine.Uninstall(game, Say, false, result, !o.KeepAh);
			else Engine.GoBack(game, f.Earlier, Say, result, !o.KeepAh);
		}
		catch (Exception ex)
		{
			if (!result.Changed) throw;
			Stopped(ex, null);
			return 1;
		}
		Say("");
		if (result.WentBackTo != null)
			Say("Back on " + (result.WentBackTo.Length > 0 ? result.WentBackTo : "the earlier copy") + ".");
		else
			Say(result.WasInstalled ? "XPedition is removed." : "XPedition was not installed here.");
		return 0;
	}

	/// <summary>
	/// Runs this program again with the runas verb, waits for it, echoes the text it wrote to a
	/// temporary log and returns its exit code. AHTip user state is set up in this unelevated
	/// process before the prompt and undone if elevation is refused. /ahhome and /ahuser carry this
	/// process's Ah.Home and Ah.User values to the child.
	/// </summary>
	static int RelaunchElevated(Options o, Payload ahState)
	{
		if (ahState != null) Ah.EnsureUserState(ahState, null, Say);
		string log = Path.Combine(Path.GetTempPath(), "XPeditionSetup-log-" + Guid.NewGuid().ToString("N") + ".txt");
		StringBuilder args = new StringBuilder();
		// Any /log: switch already given is dropped so the child writes only to the fresh
		// temporary log, and quotes are stripped before Arg requotes each argument.
		foreach (string r in o.Raw)
		{
			if (r.ToLowerInvariant().StartsWith("/log:")) continue;
			args.Append(Arg(r.Replace("\"", ""))).Append(' ');
		}
		if (Ah.NoTask && !o.NoTask) args.Append("/notask ");
		if (!o.NeedAdmin) args.Append("/needadmin ");
		args.Append(Arg("/ahhome:" + Ah.Home())).Append(" \"/ahuser:").Append(Ah.User()).Append("\" ");
		args.Append("/quiet \"/log:").Append(log).Append('"');
		// Process.Start with runas throws Win32Exception when the elevation prompt is declined,
		// which the catch below reports as exit 1.
		try
		{
			ProcessStartInfo psi = new ProcessStartInfo(System.Reflection.Assembly.GetExecutingAssembly().Location, args.ToString());
			psi.Verb = "runas";
			psi.UseShellExecute = true;
			psi.WindowStyle = ProcessWindowStyle.Hidden;
			using (Process p = Process.Start(psi))
			{
				p.WaitForExit();
				try { if (File.Exists(log)) foreach (string l in File.ReadAllLines(log, Encoding.UTF8)) Say(l); } catch (Exception) { }
				return p.ExitCode;
			}
		}
		catch (System.ComponentModel.Win32Exception)
		{
			if (ahState != null) Ah.UndoUserState();
			Say("Administrator rights were not given. Nothing was changed.");
			return 1;
		}
		finally { try { File.Delete(log); } catch (Exception) { } }
	}

	// One argument in quotes. Backslashes before the closing quote are doubled, or the last would escape it.
	internal static string Arg(string s)
	{
		// For a\b\ the one trailing backslash is doubled, giving "a\b\\", which Windows argument
		// parsing reads back as a\b\.
		return "\"" + s + new string('\\', s.Length - s.TrimEnd('\\').Length) + "\"";
	}
}
