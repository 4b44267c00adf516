/*
 * Drives FormMain from start to finish under xUnit. The constructor empties a temp folder and the
 * program's registry keys, then points WorkSpaceLocation at that folder. Each test then sets
 * registry values or Settings, shows the form, presses a button and pumps messages until the log
 * ends with an expected text. Remote-mode tests run an HttpListener on Port, either
 * WebServer.Program serving a folder or Refusing. Online-mode tests write vault.txt files that
 * BCRepository reads and rewrites on Commit.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BCSyncUnlock.Properties;
using Microsoft.Win32;
using Xunit;

namespace BCSyncUnlock.Tests
{
	// The jobs run through FormMain as the program joins it: the window shown and its buttons pressed,
	// with the registry, the settings and the stand-ins set as a user sets them.
	// The tests rewrite the program's registry keys of this machine.
	public class FormMainTests : IDisposable
	{
		const string UserKey = @"Software\Cyco\AutoManager Meridian\CurrentVersion\Client\Settings";
		const string MachineKey = @"Software\Cyco\AutoManager Meridian\CurrentVersion\Client";
		const int Port = 18471;
		/// <summary>
		/// The lock id the online tests give to documents that the form must treat as this user's:
		/// the machine name, a backslash, then JDOE.
		/// </summary>
		static readonly string Mine = Environment.MachineName + "\\JDOE";
		readonly string work = Path.Combine(Path.GetTempPath(), "bcsyncunlock-tests");
		/// <summary>
		/// Built as work/ws/&lt;USER NAME&gt;, the same folder that BCNameSpace.WorkspaceRoot
		/// derives from WorkSpaceLocation, so vaults written here are the ones the form scans.
		/// </summary>
		readonly string workspace;

		public FormMainTests()
		{
			if (Directory.Exists(work)) Directory.Delete(work, true);
			workspace = Path.Combine(work, "ws", Environment.UserName.ToUpper());
			Directory.CreateDirectory(workspace);
			// The false argument means a missing key raises no error, as on the first run.
			Registry.CurrentUser.DeleteSubKeyTree(UserKey, false);
			Registry.LocalMachine.DeleteSubKeyTree(MachineKey, false);
			Registry.CurrentUser.CreateSubKey(UserKey).Close();
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + MachineKey, "WorkSpaceLocation", Path.Combine(work, "ws"));
		}

		public void Dispose()
		{
			Settings.Default.Reload();
		}

		static void SetUser(string name, object value)
		{
			Registry.SetValue(@"HKEY_CURRENT_USER\" + UserKey, name, value);
		}

		static string Log(Form form)
		{
			return form.Controls["textBoxLog"].Text;
		}

		// Runs the window's messages, as Application.Run does, until the condition holds.
		static void Pump(Func<bool> until)
		{
			// Gives up after 30 seconds instead of hanging, and the caller's asserts then fail on
			// whatever the log holds by then.
			for (var end = DateTime.Now.AddSeconds(30); !until() && DateTime.Now < end; Thread.Sleep(10))
				Application.DoEvents();
		}

		// Shows the window, presses Start... and gives back the log once it ends with last.
		static string Start(string last)
		{
			// Lets work that the form posts through the synchronization context run on this thread
			// whenever Pump calls DoEvents.
			SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
			using (var form = new FormMain()) {
				form.Show();
				((Button)form.Controls["buttonUnlockFiles"]).PerformClick();
				// TrimEnd lets last match a log that ends in a newline. When last is "", the
				// condition holds at once, so no messages are pumped and only what the click
				// itself wrote is returned.
				Pump(() => Log(form).TrimEnd().EndsWith(last));
				return Log(form);
			}
		}

		// An online vault: its workspace folder and, in it, the server's side of the vault.
		string Vault(string name, params string[] documents)
		{
			// The folder is named <name>,D-<name>, and the vault.txt inside it is what
			// BCNameSpace.LinkFromPath opens.
			string file = Path.Combine(workspace, name + ",D-" + name, "vault.txt");
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			// The header holds vault name, server SRV1, user jdoe and context path \Projects. Each
			// document line follows as given, so Vault("Empty") holds no documents.
			File.WriteAllLines(file, new[] { name + "\tSRV1\tjdoe\t\\Projects" }.Concat(documents));
			return file;
		}

		static string[] LockIds(string vaultFile)
		{
			return File.ReadAllLines(vaultFile).Skip(1).Select(l => l.Split('\t')[3]).ToArray();
		}

		[Fact]
		public void OpensAtTheSavedPlaceAndSavesTheNewOneOnClose()
		{
			Settings.Default.InitialLocation = "30,40,600,400";
			var form = new FormMain();
			form.Show();
			Assert.Equal(new Rectangle(30, 40, 600, 400), form.Bounds);

			form.Location = new Point(50, 60);
			((Button)form.Controls["buttonClose"]).PerformClick();
			Assert.True(form.IsDisposed);
			Settings.Default.Reload();
			Assert.Equal("50,60,600,400", Settings.Default.InitialLocation);
		}

		[Fact]
		public void RemoteModeReplacesEachLockedDocumentWithTheServersCopyAndUnlocksIt()
		{
			// The server holds vault Docs, with a.dwg in Sub locked through locks.txt and b.dwg
			// unlocked, plus vault Other with c.dwg unlocked.
			string server = Path.Combine(work, "server");
			Directory.CreateDirectory(Path.Combine(server, "Docs", "Sub"));
			Directory.CreateDirectory(Path.Combine(server, "Other"));
			File.WriteAllText(Path.Combine(server, "Docs", "Sub", "a.dwg"), "server copy");
			File.WriteAllText(Path.Combine(server, "Docs", "b.dwg"), "server b");
			File.WriteAllText(Path.Combine(server, "Other", "c.dwg"), "server c");
			File.WriteAllText(Path.Combine(server, "locks.txt"), "Docs/Sub/a.dwg\n");
			string docs = Path.Combine(workspace, "Docs,D-Docs");
			Directory.CreateDirectory(docs);
			Directory.CreateDirectory(Path.Combine(workspace, "Other,D-Other"));
			File.WriteAllText(Path.Combine(docs, "b.dwg"), "local b");
			SetUser("BCSiteCacheURL", "http://127.0.0.1:" + Port + "/SiteCache");
			SetUser("PowerWebURL", "http://127.0.0.1:" + Port + "/");

			string log;
			using (WebServer.Program.Start(Port, server)) {
				log = Start("Done");
			}

			Assert.Equal("server copy", File.ReadAllText(Path.Combine(docs, "Sub", "a.dwg")));
			Assert.Equal("local b", File.ReadAllText(Path.Combine(docs, "b.dwg")));
			Assert.Equal("", File.ReadAllText(Path.Combine(server, "locks.txt")).Trim());
			Assert.Contains("> Unlocking document '", log);
			Assert.Contains("Docs,D-Docs\\Sub\\a.dwg'", log);
			// Other holds no locked document, so the log must also say Nothing to process.
			Assert.Contains("Nothing to process", log);
		}

		// A web server that lists a locked a.dwg in vault Docs, then refuses its upload and its unlock.
		static HttpListener Refusing()
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + Port + "/Meridian/");
			listener.Start();
			new Thread(() => {
				try {
					while (true) {
						var context = listener.GetContext();
						string query = context.Request.Url.Query;
						// Lists vault Docs with a locked a.dwg at the top and answers upload steps
						// 1 and 2 with redirects. It returns 500 for step 3, for the unlock and
						// for anything else.
						string answer = query.Contains("vaults=") ? "<SyncAndUnlockDoc><Vaults><Vault OID='Docs' _DISPLAYNAME='Docs'>"
								+ "<DocumentInfo OID='a' _LOCATION='\\' _DISPLAYNAME='a.dwg' lock='1'/></Vault></Vaults></SyncAndUnlockDoc>"
							: query.Contains("upload=1") ? "<SyncAndUnlockDoc><UploadInitialRequest RedirectURL='./?upload=2'/></SyncAndUnlockDoc>"
							: query.Contains("upload=2") ? "<BatchResult RedirectURL='./?upload=3'/>" : "refused";
						byte[] body = Encoding.UTF8.GetBytes(answer);
						context.Response.StatusCode = answer == "refused" ? 500 : 200;
						context.Response.OutputStream.Write(body, 0, body.Length);
						context.Response.Close();
					}
				}
				catch (HttpListenerException) {
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		[Fact]
		public void RemoteModeKeepsTheEditedFileWhenTheServerRefusesItsUploadAndUnlock()
		{
			string edited = Path.Combine(workspace, "Docs,D-Docs", "a.dwg");
			Directory.CreateDirectory(Path.GetDirectoryName(edited));
			File.WriteAllText(edited, "my edits");
			SetUser("BCSiteCacheURL", "http://127.0.0.1:" + Port + "/SiteCache");
			SetUser("PowerWebURL", "http://127.0.0.1:" + Port + "/");

			string log;
			using (Refusing()) {
				log = Start("Done");
			}

			// The refused upload and unlock must leave the edited file as it was, and the log must
			// name that file as failed.
			Assert.Equal("my edits", File.ReadAllText(edited));
			Assert.Matches(@"\* Failed to process '.*Docs,D-Docs\\a\.dwg'", log);
		}

		[Fact]
		public void RemoteModeStopsWithItsMessageWhenASettingTheServerOrTheTenantLookupFails()
		{
			Registry.LocalMachine.DeleteSubKeyTree(MachineKey);
			Registry.CurrentUser.DeleteSubKeyTree(UserKey);
			// With "" as last, Start returns right after the click. The form must therefore report
			// all three missing settings at once and stop before its LWS Root line.
			string log = Start("");
			Assert.Contains("SiteCache URL is not specified", log);
			Assert.Contains("PowerWeb URL is not specified", log);
			Assert.Contains("WorkSpaceLocation is not specified", log);
			Assert.DoesNotContain("LWS Root", log);

			Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + MachineKey, "WorkSpaceLocation", Path.Combine(work, "ws"));
			SetUser("BCSiteCacheURL", "http://127.0.0.1:" + Port + "/SiteCache");
			// nothing listens on the web server's port
			SetUser("PowerWebURL", "http://127.0.0.1:9/");
			Directory.CreateDirectory(Path.Combine(workspace, "Docs,D-Docs"));
			Assert.EndsWith("Error : Connection refused", Start("Connection refused").TrimEnd());

			Registry.SetValue(@"HKEY_CURRENT_USER\" + UserKey + @"\BCSiteCacheAuth", "UseOpenIdConnectAuthentication", 1);
			Assert.EndsWith("Tenant name is not configured.", Start("").TrimEnd());

			// a tenant whose lookup fails at once: nothing listens on that port
			Registry.SetValue(@"HKEY_CURRENT_USER\" + UserKey + @"\BCSiteCacheAuth", "M360Tenant", "127.0.0.1:9");
			Assert.Contains("Cannot get Tenant ID for the tenant 127 in domain 0.0.1:9.", Start("0.0.1:9."));

			// the domain in the settings alone
			Registry.SetValue(@"HKEY_CURRENT_USER\" + UserKey + @"\BCSiteCacheAuth", "M360Tenant", "127");
			Settings.Default["M360Domain"] = "0.0.1:9";
			Assert.Contains("Cannot get Tenant ID for the tenant 127 in domain 0.0.1:9.", Start("0.0.1:9."));
		}

		[Fact]
		public void OnlineModeChecksInTheDocumentsThatThisUserLockedInTheVaultsContext()
		{
			SetUser("OfflineMode", 0);
			// D1 is locked by this user in the vault's context \Projects. D2 is locked by another
			// machine, and D3 by this user in another context, so only D1 may be checked in.
			string vault = Vault("Docs",
				"D1\t\\a.dwg\tReleased\t" + Mine + "\t\\Projects",
				"D2\t\\b.dwg\tReleased\tOTHER\\JDOE\t\\Projects",
				"D3\t\\c.dwg\tReleased\t" + Mine + "\t\\Archive");
			Vault("Empty");

			string log = Start("Done");

			Assert.Equal(new[] { "", "OTHER\\JDOE", Mine }, LockIds(vault));
			Assert.Contains("> Unlocking document \\a.dwg", log);
			Assert.Contains("Nothing to process", log);
		}

		[Fact]
		public void OnlineModeCommitsEachBatchAndQueriesAgainUntilNoneIsLeft()
		{
			SetUser("OfflineMode", 0);
			// With WorkSpaceLockID set, the lock id WSHOST\JDOE in these rows must count as this
			// user's, even though it differs from the machine name.
			Registry.SetValue(@"HKEY_LOCAL_MACHINE\" + MachineKey, "WorkSpaceLockID", "WSHOST");
			string vault = Vault("Docs", Enumerable.Range(1, 40)
				.Select(i => "D" + i + "\t\\d" + i + ".dwg\tReleased\tWSHOST\\JDOE\t\\Projects").ToArray());

			string log = Start("Done");

			Assert.All(LockIds(vault), id => Assert.Equal("", id));
			Assert.Contains("Found 40 documents", log);
			// The first query must see all 40 documents and a later one 9, so each batch's commit
			// must take effect before the next query.
			Assert.Contains("Found 9 documents", log);
		}

		[Fact]
		public void WaitsForTheNamedProgramToExitBeforeUnlocking()
		{
			SetUser("OfflineMode", 0);
			string program = Path.Combine(work, "bcwaitproc");
			File.Copy("/bin/sleep", program);
			// started through a shell that leaves it running, as a program that the user started
			Process.Start("sh", "-c 'chmod +x " + program + " && " + program + " 2 &'").WaitForExit();
			Settings.Default["WaitFor"] = "bcwaitproc";
			Settings.Default["WaitForMessage"] = "Close your drawings.";
			Settings.Default["MaxWait"] = 20000;

			string log = Start("Done");

			// The message, then the wait line with the process id, must come before the LWS Root
			// line, so unlocking starts only after the wait.
			Assert.Matches(@"Close your drawings\.\s+Waiting for process 'bcwaitproc' \(ID=\d+\) to exit\.\.\.\s+LWS Root", log);
			Assert.Empty(Process.GetProcessesByName("bcwaitproc"));
		}

		[Fact]
		public void UnattendedRunUnlocksAndClosesTheWindow()
		{
			SetUser("OfflineMode", 0);
			string vault = Vault("Docs", "D1\t\\a.dwg\tReleased\t" + Mine + "\t\\Projects");
			// With AutoUnlockAndClose set, no button is pressed: showing the form must start the
			// run, and the form must close itself when done.
			Settings.Default["AutoUnlockAndClose"] = true;

			var form = new FormMain();
			form.Show();
			Pump(() => form.IsDisposed);

			Assert.True(form.IsDisposed);
			Assert.Equal(new[] { "" }, LockIds(vault));
		}
	}
}
