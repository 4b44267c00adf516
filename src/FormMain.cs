/*
 * Releases the document locks held by this machine and user, either through a local client library
 * (online mode) or through HTTP calls to a web server (remote mode). The mode comes from a
 * per-user registry value named OfflineMode, where only 0 selects online mode and a missing or
 * unreadable value means remote. Both paths first wait for configured processes to exit and can
 * kill one after the user agrees. The online path queries each workspace vault for locked
 * documents, then syncs and checks them in with commits in batches. The remote path reads URLs
 * from the registry, can obtain an OpenID Connect token through an embedded browser, and runs an
 * upload, unlock and re-download sequence for each locked file. All progress goes to the log box
 * through Print, and the window's bounds are saved at close and restored at load.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using BlueCieloECM.InnoCielo.Meridian.Client;
using BlueCieloECM.InnoCielo.Meridian.Server;
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Browser;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BCSyncUnlock
{
	public partial class FormMain : Form
	{
        /// <summary>
        /// Batch size for intermediate commits in UnlockDocumentInContext. The counter starts at
        /// this value and is tested after a pre-decrement against below zero, so a pass commits and
        /// breaks after its 31st document, not its 30th.
        /// </summary>
        const int BATCH_SIZE = 30;

        /// <summary>
        /// Property-set and property names that UnlockDocumentInContext uses to build its search:
        /// documents whose lock ID equals this machine and user, within the repository's current
        /// context path.
        /// </summary>
        const string cAMDocumentPropertySet = "AMDocumentPropertySet";
        const string cAMVersionablePropertySet = "AMVersionablePropertySet";
        const string cDOCLOCKID = "_DOCLOCKID";
        const string cCONTEXTPATH = "_CONTEXTPATH";

        /// <summary>
        /// Base registry paths. The per-user key holds OfflineMode and the preferred URLs, and the
        /// machine key is the fallback for those URLs. The machine key is the only source for the
        /// workspace location and the workspace lock ID.
        /// </summary>
        const string _SiteCacheKeyHKCU = @"Software\Cyco\AutoManager Meridian\CurrentVersion\Client\Settings";
        const string _SiteCacheKeyHKLM = @"Software\Cyco\AutoManager Meridian\CurrentVersion\Client";
        /// <summary>
        /// Name of the subkey appended to both base paths in LoadConnectionSettings. The
        /// credential, proxy, OpenID and tenant value names below are read from that subkey, not
        /// from the base keys.
        /// </summary>
        const string _SiteCacheAuthKey = "BCSiteCacheAuth";
        const string _SiteCacheUserName = "UserName";
        const string _SiteCachePassword = "Password";
        const string _SiteCacheUseWorkspace = "UseWorkspace";
        const string _SiteCacheProxyAddress = "ProxyAddress";
        const string _SiteCacheProxyUserName = "ProxyUserName";
        const string _SiteCacheProxyPassword = "ProxyPassword";
        const string _SiteCacheUseOpenIdAuthentication = "UseOpenIdConnectAuthentication";
        const string _SiteCacheM360Tenant = "M360Tenant";
        const string _SiteCacheM360Domain = "M360Domain";
        const string _SiteCacheIssuerUri = "IssuerUri";
        /// <summary>
        /// These three value names are read by ReadUrlAndPath directly from the base keys, not from
        /// the authentication subkey.
        /// </summary>
        const string _SiteCacheUri = "BCSiteCacheURL";
        const string _PowerWebUrl = "PowerWebURL";
        const string _WorkSpaceLocation = "WorkSpaceLocation";

        /// <summary>
        /// Prefix used for every error line written to the log.
        /// </summary>
        const string _ErrorLabel = "Error : ";

        /// <summary>
        /// Replaced with a new instance at each remote run in RemoteModeSyncUnlockDoc, then filled
        /// first by ReadUrlAndPath and then by LoadConnectionSettings. Both of those methods
        /// dereference it, so they must not run before that assignment.
        /// </summary>
        private ConnectionSettings cs;

        /// <summary>
        /// One static client sends with the current Windows credentials and is used only by
        /// GetM360TenantId. The per-vault requests in ProcessSyncAndUnlockDoc build their own
        /// clients.
        /// </summary>
        private static HttpClient _httpClient = new HttpClient(new HttpClientHandler
        {
            UseDefaultCredentials = true
        });

        public FormMain()
		{
			InitializeComponent();
        }
        /// <summary>
        /// In unattended mode the run starts at once and the saved geometry is never applied.
        /// Otherwise the saved bounds are restored unless Shift is held while the form loads.
        /// </summary>
        private void FormMain_Load(object sender, EventArgs e)
		{
			if (Properties.Settings.Default.AutoUnlockAndClose) {
				AutoUnlockAndClose();
				return;
			}
			if ((Control.ModifierKeys & Keys.Shift) == 0) {
				Point loc = new Point(0, 0);
				Size size = Size;
				// The setting is the comma-joined "x,y,width,height" string that
				// FormMain_FormClosing writes. For example, "100,50,520,370" gives location
				// (100,50) and size 520x370. Two parts set only the location. Fewer parts leave
				// the location at (0,0), which applies because StartPosition is Manual, and leave
				// the designer size. A non-numeric part makes int.Parse throw.
				string str = Properties.Settings.Default.InitialLocation;
				if (str != null) {
					str.Trim();
					if (!string.IsNullOrEmpty(str)) {
						string[] arr = str.Split(',');
						if (arr.Length >= 2) {
							loc = new Point(int.Parse(arr[0]), int.Parse(arr[1]));
						}
						if (arr.Length >= 4) {
							size = new Size(int.Parse(arr[2]), int.Parse(arr[3]));
						}
					}
				}
				Size = size;
				Location = loc;
			}
		}
        /// <summary>
        /// Unattended entry point called from Load. It picks the mode the same way the Start button
        /// does and closes the window once the chosen path has finished.
        /// </summary>
        public async void AutoUnlockAndClose()
		{
            int OfflineMode = 1;  // Set default
            try {
                // The default of 1 covers a missing value. A missing key makes OpenSubKey return
                // null, and the resulting exception is swallowed, so remote mode is used.
                OfflineMode = System.Convert.ToInt32(Registry.CurrentUser.OpenSubKey(_SiteCacheKeyHKCU).GetValue("OfflineMode", 1).ToString());
            } catch { }
            if (OfflineMode == 0)
            {
                Print("Starting sync and unlock (in online Mode)...");
                DoUnlock();
                Print(Environment.NewLine + "Done");
            }
            else
            {
                Print("Starting sync and unlock (in remote mode)...");
                await RemoteModeSyncUnlockDoc();
            }
            // The close runs only after the awaited remote work completes, so the window stays
            // open while that work is in progress.
            Close();
        }
        /// <summary>
        /// Online-mode run on the UI thread. It logs the assembly name and version, then waits for
        /// the configured processes. It then opens every vault link under the workspace root and
        /// unlocks that vault's documents. If the user declines to kill a stalled process, it
        /// returns before any vault is touched.
        /// </summary>
        public void DoUnlock()
		{
			// Pumps pending window messages so the log lines already printed are painted before
			// the blocking work starts.
			Application.DoEvents();

			var an = Assembly.GetExecutingAssembly().GetName();
			string title = "Utility " + an.Name + " version " + an.Version.ToString() + " has started.";
			Print(title);

			// wait until specified

			try {
				string msg = Properties.Settings.Default.WaitForMessage;
				if (msg.Length > 0) {
					Print(msg);
				}

				// WaitFor is a comma-separated list of process names, and each entry is trimmed.
				// For example, "a, b" looks up processes named "a" and "b", and every running
				// instance of each is waited for in turn.
				string[] procSpecs = Properties.Settings.Default.WaitFor.Split(',');

				// The Win32Exception catch sits outside both loops. A failure while querying or
				// killing any process therefore abandons the remaining waits and falls through to
				// the unlock phase.
				foreach (var procSpec in procSpecs) {
					Process[] procs = Process.GetProcessesByName(procSpec.Trim());

					foreach (var proc in procs) {

                        Print(string.Format("Waiting for process '{0}' (ID={1}) to exit...", proc.ProcessName, proc.Id));

						// MaxWait is in milliseconds. Zero or a negative value becomes -1, which
						// WaitForExit treats as no time limit.
						int maxWaitMs = (Properties.Settings.Default.MaxWait > 0) ? Properties.Settings.Default.MaxWait : -1;

						WaitForExit(proc, maxWaitMs);

						// The process is still running after the wait. KillProcessQuestion is a
						// format string whose {0} receives the process name.
						if (!proc.HasExited) {
							// if it is stalled, then kill it
							DialogResult res = MessageBox.Show(this,
								string.Format(Properties.Settings.Default.KillProcessQuestion, proc.ProcessName),
								this.Text, MessageBoxButtons.YesNo);
							if (res == DialogResult.Yes) {
								proc.Kill();
							} else {
								// not killed
								string maxWaitMessage = Properties.Settings.Default.MaxWaitMessage;
								if (maxWaitMessage.Length > 0) {
									MessageBox.Show(this, maxWaitMessage, this.Text);
								}
								// Declining to kill ends the whole run, not just the wait for this
								// one process.
								return;
							}
						}
					}
				} // foreach (var procSpec in procSpecs)
			}
			catch (Win32Exception) {
			}

			// The workspace root is created if it is missing, so enumerating its subdirectories
			// cannot fail for lack of the directory. Every top-level subdirectory is then treated
			// as a vault link.
			using (var client = new BCNameSpace()) {
				string workspaceRoot = client.WorkspaceRoot;

				Print("LWS Root: " + workspaceRoot);

				if (!Directory.Exists(workspaceRoot)) {
					Directory.CreateDirectory(workspaceRoot);
				}

				// Any exception raised while linking one directory is swallowed silently, so the
				// remaining directories are still processed.
				foreach (var vDir in Directory.GetDirectories(workspaceRoot)) {
					try {
						using (var vaultLink = client.LinkFromPath(vDir)) {

							// Links whose DateTimeUTC has a value are skipped. Only links without
							// one are switched to work mode, which is set before CreateVault, and
							// opened.
							if (!vaultLink.DateTimeUTC.HasValue) {
								vaultLink.WorkMode = true;
								try {
									using (var dr = vaultLink.CreateVault()) {
										// CreateVault may return null, in which case this
										// directory has nothing to unlock.
										if (dr != null) {
											Application.DoEvents();

											UnlockDocumentInContext(dr, client);
										}
									}
								} catch (Exception ex) {
									// Failures while opening the vault or unlocking its documents
									// are logged for each directory, and the loop moves on.
									Print("  Exception raised in DoUnlock: " + ex.Message);
								}
							}

						}
					}
					catch (Exception) {
					}
				} // foreach (var vDir in Directory.GetDirectories(workspaceRoot)) 

			} // using (var client = new BCNameSpace())
		}
        // Under Mono, Process.WaitForExit doesn't wait for a process that this one didn't start: poll it.
        static void WaitForExit(Process proc, int maxWaitMs)
        {
            // Polls every 100 ms. A negative limit waits indefinitely. With a limit, the method
            // returns at the first check after the limit passes, up to about 100 ms late, or as
            // soon as the process has exited.
            var waited = Stopwatch.StartNew();
            while (!proc.HasExited && (maxWaitMs < 0 || waited.ElapsedMilliseconds < maxWaitMs))
                System.Threading.Thread.Sleep(100);
        }
        /// <summary>
        /// Syncs one document and checks it in if it is checked out. Exceptions are logged and
        /// swallowed, so the caller's counters and batching go on as though the document succeeded.
        /// The repository argument is not read here.
        /// </summary>
        public void UnlockDocument(BCDocument doc, BCRepository dr)
		{
			try {
				using (BCDocumentUI docUI = new BCDocumentUI(doc)) {
					// The option is set before Sync so that the sync runs with it.
					docUI.Options = StorageOptionFlags.optUpdateToHistoryTime;
					docUI.Sync();
					// Documents in any other lock state are only synced. Their lock is left
					// unchanged.
					if (docUI.LockStatus == LockKind.lkCheckedOut) {

						Print("  > Unlocking document " + docUI.Location());

						docUI.SetLock(LockKind.lkCheckedIn);
					}
				}
			}
			catch (Exception ex) {
				Print("  Exception raised in UnlockDocument: " + ex.Message);
			}
		}
        /// <summary>
        /// Adds one property criterion to a search. The property definition is looked up by name in
        /// the named property set of the repository's environment. The filter created through the
        /// query is then bound to that definition, the operator and the value.
        /// </summary>
        public static void AddCriteria(BCRepository repository, string aPropertySet, BCSearchQuery sq, string aProperty, OperatorKind anOperator, string aValue)
		{
			using (BCPropertySet prs = repository.Environment.PropertySets[aPropertySet]) {
				using (BCPropertyFilter flt = sq.NewPropertyFilter(aProperty)) {
					flt.Property = prs.GetPropertyDefWithName(aProperty);
					flt.Operator = anOperator;
					flt.Value = aValue;
				}
			}
		}
        /// <summary>
        /// Finds and unlocks the documents in one repository that carry this machine and user's
        /// lock ID. remainCount starts at -1, meaning not yet known. The first query's count sets
        /// it, each processed document decrements it, and the loop stops when it reaches 0 or a
        /// query finds nothing. Any exception ends the method with a log line, skipping the final
        /// commit.
        /// </summary>
        public void UnlockDocumentInContext(BCRepository dr, BCNameSpace ns)
		{
            try
			{
                string machineName = "";
                string docLockID;
                int remainCount = -1;
                int unlockedCount = 0;

                // Get machine name from WorkSpaceLockID
                try
                {
                    // A string WorkSpaceLockID in the machine key replaces the machine name. If
                    // the key is missing, the null dereference is swallowed and
                    // Environment.MachineName is used instead.
                    using (var rkWS = Registry.LocalMachine.OpenSubKey(_SiteCacheKeyHKLM))
                    {
                        object oT = rkWS.GetValue("WorkSpaceLockID");
                        if (oT is string) machineName = (string)oT;
                        rkWS.Close();
                    }
                }
                catch { }
                if (string.IsNullOrEmpty(machineName)) machineName = Environment.MachineName;

                // Only the user part is upper-cased here. For example, machine "PC01" and user
                // "user1" give "PC01\USER1". The remote path upper-cases both parts.
                docLockID = machineName + "\\" + dr.User.ToUpper();
                Print(string.Format(Environment.NewLine + "Processing vault {0} on machine {1} . . .", dr.Name.ToUpper(), dr.AMServer.Address.ToUpper()));
                Print("  DocLockID = " + docLockID);

                while (remainCount != 0)
                {
                    using (var sq = dr.NewSearchQuery())
                    {
                        AddCriteria(dr, cAMDocumentPropertySet, sq, cDOCLOCKID, OperatorKind.opEqual, docLockID);
                        AddCriteria(dr, cAMVersionablePropertySet, sq, cCONTEXTPATH, OperatorKind.opEqual, dr.ContextPath);

                            using (var qresult = dr.ExecuteQuery(sq))
                        {
                            // Later passes re-run the same query. For example, if the first query
                            // reports 70 documents, pass one unlocks 31, commits and breaks,
                            // leaving 39. Pass two does the same, leaving 8. Pass three enumerates
                            // all 8 without reaching the batch limit and brings remainCount to 0,
                            // which ends the loop.
                            if (remainCount < 0)
                                remainCount = qresult.Count;
                            if (qresult.Count >= 1)
                            {
                                Print(string.Format("  Found {0} document{1}", qresult.Count, qresult.Count > 1 ? "s" : ""));

                                int batchCount = BATCH_SIZE;
                                foreach (BCDocument doc in qresult)
                                {
                                    remainCount--;
                                    unlockedCount++;
                                    Print(string.Format("  #{0}\t Unlocking document '{1}' in '{2}'", unlockedCount, doc.GlobalID, doc.Status));
                                    UnlockDocument(doc, dr);
                                    // Reaching the batch limit commits and abandons this result
                                    // set. The next pass of the outer loop issues a fresh query
                                    // for the documents that remain.
                                    if (--batchCount < 0)
                                    {
                                        batchCount = BATCH_SIZE;
                                        dr.Commit();
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Print("  Nothing to process");
                                remainCount = 0;
                            }
                        }
                    }
                }
                // Commits the documents processed since the last batch commit, which is all of
                // them when there were 31 or fewer.
                dr.Commit();
            }
            catch (Exception ex)
            {
                Print("  Exception raised in UnlockDocumentInContext: " + ex.Message);
            }
        }
        /// <summary>
        /// Start button handler. The null-conditional and ?? operators make a missing key default
        /// to remote mode instead of throwing. The button stays disabled only while the awaited
        /// remote run is in progress. The online path blocks the UI thread until it returns.
        /// </summary>
        async void buttonUnlockFiles_Click(object sender, EventArgs e)
		{
            if (System.Convert.ToInt32((Registry.CurrentUser.OpenSubKey(_SiteCacheKeyHKCU)?.GetValue("OfflineMode", 1) ?? 1).ToString()) == 0)
            {
                Print("Starting sync and unlock (in online Mode)...");
                DoUnlock();
                Print(Environment.NewLine + "Done");
            }
            else
            {
                Print("Starting sync and unlock (in remote mode)...");
                buttonUnlockFiles.Enabled = false;
                try
                {
                    await RemoteModeSyncUnlockDoc();
                }
                catch (Exception ex)
                {
                    // Exceptions from the remote run are logged, and the button is re-enabled
                    // afterwards in either case.
                    Print(_ErrorLabel + ex.Message);
                }
                buttonUnlockFiles.Enabled = true;
            }
        }
        /// <summary>
        /// Appends one line by reassigning the whole Text, so every call rewrites the log. It must
        /// run on the UI thread. The await continuations in this form resume there through the
        /// Windows Forms synchronization context.
        /// </summary>
        void Print(string s)
		{
			textBoxLog.Text += s + Environment.NewLine;
		}
        void buttonClose_Click(object sender, EventArgs e)
		{
			Close();
		}

        /// <summary>
        /// Saves the bounds unless Shift is held during close. When the window is minimized or
        /// maximized, RestoreBounds is used so that the normal-state geometry is stored in the
        /// format FormMain_FormLoad parses.
        /// </summary>
        void FormMain_FormClosing(object sender, FormClosingEventArgs e)
		{
			if ((Control.ModifierKeys & Keys.Shift) == 0) {
				Point loc = Location;
				Size size = Size;
				if (WindowState != FormWindowState.Normal) {
					loc = RestoreBounds.Location;
					size = RestoreBounds.Size;
				}
				Properties.Settings.Default.InitialLocation = String.Join(",", new string[] {
						loc.X.ToString(),loc.Y.ToString(),
						size.Width.ToString(),size.Height.ToString()
					});
				Properties.Settings.Default.Save();
			}
		}

        /// <summary>
        /// Remote unlock for every vault directory in the user's workspace. For each directory it
        /// asks the server which documents are locked, creates the listed folders, and then runs
        /// upload, redirect, unlock, delete and download in that order for each locked document.
        /// Any early return skips the final "Done" line.
        /// </summary>
        private async Task ProcessSyncAndUnlockDoc(string sPowerWebUrl, string sWorkSpaceLocation, string sToken)
        {

            // Adds a trailing backslash if there is none, then appends the upper-cased user name.
            // For example, "C:\LWS" becomes "C:\LWS\USER1". ReadUrlAndPath rejects blank values,
            // so the string is not empty here.
            if (sWorkSpaceLocation.Substring(sWorkSpaceLocation.Length - 1, 1) != "\\") sWorkSpaceLocation = sWorkSpaceLocation + "\\";
            sWorkSpaceLocation = sWorkSpaceLocation + Environment.UserName.ToUpper();

            string sMachineName = Environment.MachineName.ToUpper();
            // This lock ID is only written to the log. It is not sent in any request.
            string docLockID = sMachineName + "\\" + Environment.UserName.ToUpper();

            if (!Directory.Exists(sWorkSpaceLocation))
            {
                // A missing per-user folder ends the whole remote run.
                Print("There is no LWS vault in this directory - " + sWorkSpaceLocation);
                return;
            }

            this.Print("LWS Root: " + sWorkSpaceLocation);

            // Keep scheme and host, then append Meridian/
            Match m = Regex.Matches(sPowerWebUrl, Regex.Escape("/")).Cast<Match>().Skip(2).FirstOrDefault();
            if (m != null) sPowerWebUrl = sPowerWebUrl.Substring(0, m.Index + 1) + "Meridian/";

            string[] directories = Directory.GetDirectories(sWorkSpaceLocation, "*", SearchOption.TopDirectoryOnly);
            foreach (var directory in directories)
            {
                // The full path is split on commas, and the second element must start with "D-" in
                // either case. The text after "D-" is the vault OID. For example,
                // "...\USER1\Vault,D-123" gives the OID "123".
                if (directory.Contains(","))
                {
                    string[] vaultDocGlobalID = directory.Split(',').ToArray();
                    string strVaultOID = "";
                    if (vaultDocGlobalID[1].Substring(0, 2).ToUpper() != "D-") continue;
                    strVaultOID = vaultDocGlobalID[1].Substring(2);

                    var sLWSPath = directory;
                    // The OID is wrapped in braces, giving a query of
                    // "?bcsyncandunlock&vaults={123}" for OID 123.
                    string strVaults = "&vaults={" + strVaultOID + "}";

                    string URL = sPowerWebUrl + "?bcsyncandunlock" + strVaults;
                    // A new handler and client are created for each directory, sending Windows
                    // credentials. The bearer token is added only when OpenID Connect produced
                    // one. GetAsync is given the absolute URL, so BaseAddress has no effect on
                    // that call.
                    HttpClientHandler handler = new HttpClientHandler();
                    handler.UseDefaultCredentials = true;

                    HttpClient client = new HttpClient(handler);
                    client.BaseAddress = new Uri(URL);
                    client.DefaultRequestHeaders.Accept.Clear();
                    if (!string.IsNullOrEmpty(sToken))
                    {
                        client.SetBearerToken(sToken);
                    }
                    HttpResponseMessage response = await client.GetAsync(URL);
                    string strResponse = await response.Content.ReadAsStringAsync();
                    // A body of one character or less ends the whole run with return, not
                    // continue. Later directories and the "Done" line are skipped.
                    if (strResponse == null || strResponse.Length <= 1)
                    {
                        this.Print(Environment.NewLine + "No response from the server. Unable to process.");
                        return;
                    }

                    XmlDocument xmlFiles = new XmlDocument();
                    xmlFiles.LoadXml(strResponse);
                    // The expected reply is SyncAndUnlockDoc/Vaults/Vault elements with OID and
                    // _DISPLAYNAME attributes, plus optional Error and _DocumentsTotal attributes.
                    // Each has FSFolder and DocumentInfo children.
                    XmlNodeList VaultList = xmlFiles.SelectNodes("SyncAndUnlockDoc/Vaults/Vault");
                    foreach (XmlNode vaultNode in VaultList)
                    {
                        string sVaultOID = vaultNode.Attributes["OID"].Value;

                        string sVaultName = vaultNode.Attributes["_DISPLAYNAME"].Value;
                        if (sVaultOID == "" || sVaultName == "") continue;
                        if (vaultNode.Attributes["Error"] != null) continue; // Don't have required access to the Vault
                        // The total is shown exactly as the server sends it and defaults to "0"
                        // when the attribute is absent.
                        string sFilesTotal = "0";
                        var docsTotal = vaultNode.Attributes["_DocumentsTotal"];
                        if (docsTotal != null) { sFilesTotal = docsTotal.Value; }

                        Print(string.Format(Environment.NewLine + "Processing vault " + sVaultName.ToUpper() + " on machine " + sMachineName + "..."));
                        Print("  DocLockID = " + docLockID);
                        Print(string.Format("  Found " + sFilesTotal + " document"));

                        //Create folders before downloading the files
                        foreach (XmlNode itnFolders in vaultNode.SelectNodes("FSFolder"))
                        {
                            string sFolderLWSPath = "";
                            string folderLocation = itnFolders.Attributes["_LOCATION"].Value;
                            // A _LOCATION longer than one character is a subpath. For example,
                            // "\A\B" with the name "C" gives "\A\B\C". A one-character location
                            // such as "\" gives "\C". The result is then prefixed with the vault
                            // directory.
                            if (folderLocation.Length > 1)
                                sFolderLWSPath = folderLocation + "\\" + itnFolders.Attributes["_DISPLAYNAME"].Value;
                            else
                                sFolderLWSPath = "\\" + itnFolders.Attributes["_DISPLAYNAME"].Value;

                            sFolderLWSPath = sLWSPath + sFolderLWSPath;

                            if (!Directory.Exists(sFolderLWSPath)) Directory.CreateDirectory(sFolderLWSPath);
                        }

                        int processedCount = 0;
                        XmlNodeList VaultDocuments = vaultNode.SelectNodes("DocumentInfo");
                        foreach (XmlNode itn in VaultDocuments)
                        {
                            string sLWSFilePath = "";
                            string docLocation = itn.Attributes["_LOCATION"].Value;
                            if (docLocation.Length > 1)
                                sLWSFilePath = docLocation + "\\" + itn.Attributes["_DISPLAYNAME"].Value;
                            else
                                sLWSFilePath = "\\" + itn.Attributes["_DISPLAYNAME"].Value;

                            // For example, vault "V" and document path "\A\f.dwg" give
                            // "V/\A\f.dwg", then "V//A/f.dwg" after the slash swap, then
                            // "V/A/f.dwg" after the single collapse pass, which is then prefixed
                            // with the base URL.
                            string sDownloadURL = sVaultName + "/" + sLWSFilePath;
                            sDownloadURL = sDownloadURL.Replace("\\", "/");
                            sDownloadURL = sDownloadURL.Replace("//", "/");
                            sDownloadURL = sPowerWebUrl + sDownloadURL;

                            sLWSFilePath = sLWSPath + sLWSFilePath;
                            try
                            {
                                // Only entries with a lock attribute are processed and counted.
                                // This continue, like the ones below inside the try, also skips
                                // the log scrolling at the end of the iteration.
                                if (itn.Attributes["lock"] == null) continue;
                                processedCount++;

                                string sFileOID = itn.Attributes["OID"].Value;

                                Print(string.Format("  #{0}\t Unlocking document '", processedCount) + sFileOID + "'");
                                Print("  > Unlocking document '" + sLWSFilePath + "'");

                                // Client MUST invoke these 3 calls for EACH FILE.
                                HttpClient unlockAndUploadClient = new HttpClient(handler);
                                // Each file gets its own client over this directory's handler and
                                // credentials, with the same bearer token rule as the listing
                                // request.
                                unlockAndUploadClient.BaseAddress = new Uri(URL);
                                unlockAndUploadClient.DefaultRequestHeaders.Accept.Clear();
                                if (!string.IsNullOrEmpty(sToken))
                                {
                                    unlockAndUploadClient.SetBearerToken(sToken);
                                }

                                // the 1st call to generate URL to upload the file
                                string sUploadURL = sPowerWebUrl + "?bcsyncandunlock&upload=1&vault=" + sVaultOID + "&oid=" + sFileOID;
                                response = await unlockAndUploadClient.GetAsync(sUploadURL);
                                strResponse = await response.Content.ReadAsStringAsync();
                                // An empty reply skips the file without a failure line, even
                                // though processedCount has already counted it.
                                if (strResponse == null || strResponse.Length <= 1) continue;

                                XmlDocument xmlUpload1 = new XmlDocument();
                                xmlUpload1.LoadXml(strResponse);
                                XmlNode xmlNodeUploadInitialRequest = xmlUpload1.SelectSingleNode("/SyncAndUnlockDoc/UploadInitialRequest");
                                string sRedirectURL = xmlNodeUploadInitialRequest.Attributes["RedirectURL"].Value;
                                // The first two characters of the returned relative URL are
                                // dropped, and the rest is appended to the base URL. For example,
                                // a value "XY?q=1" becomes the base followed by "?q=1".
                                sRedirectURL = sPowerWebUrl + sRedirectURL.Substring(2);

                                // the 2nd call to get the batch result
                                response = await unlockAndUploadClient.GetAsync(sRedirectURL);
                                strResponse = await response.Content.ReadAsStringAsync();
                                if (strResponse == null || strResponse.Length <= 1) continue;
                                XmlDocument xmlBatchResult = new XmlDocument();
                                xmlBatchResult.LoadXml(strResponse);
                                XmlNode batchResultNode = xmlBatchResult.SelectSingleNode("BatchResult");
                                string sFinalURL = batchResultNode.Attributes["RedirectURL"].Value;
                                sFinalURL = sPowerWebUrl + sFinalURL.Substring(2);
                                response = await unlockAndUploadClient.GetAsync(sFinalURL);
                                // Each later step runs only if the earlier ones succeeded. A
                                // non-success status throws into the outer catch, which logs the
                                // failure and leaves the local file in place.
                                response.EnsureSuccessStatusCode();

                                // the 3rd call to unlock it
                                string sUnlockURL = sPowerWebUrl + "?InvokeCommand&cmd=Unlock&vault=" + sVaultOID + "&oid=" + sFileOID;
                                response = await unlockAndUploadClient.GetAsync(sUnlockURL);
                                response.EnsureSuccessStatusCode();

                                // The local copy is deleted only after the unlock call has
                                // succeeded. If the delete fails, the download is skipped and the
                                // existing file is kept.
                                try
                                {
                                    // Delete the editable file
                                    if (File.Exists(sLWSFilePath))
                                    {
                                        File.Delete(sLWSFilePath);
                                    }
                                }
                                catch
                                {
                                    Print("  * Failed to delete '" + sLWSFilePath + "'");
                                    continue;
                                }

                                // Download the document
                                using (WebClient webClient = new WebClient())
                                {
                                    // The synchronous download sends Windows credentials only,
                                    // since the bearer token is not applied to this WebClient. Any
                                    // failure here is reported by the outer catch as a failure to
                                    // process the file.
                                    webClient.UseDefaultCredentials = true;
                                    webClient.DownloadFile(sDownloadURL, sLWSFilePath);
                                }

                            }
                            catch
                            {
                                Print("  * Failed to process '" + sLWSFilePath + "'");
                            }

                            // After each document, the log takes focus and scrolls to its end so
                            // that the newest line is visible.
                            textBoxLog.Focus();
                            textBoxLog.SelectionStart = textBoxLog.Text.Length;
                            textBoxLog.ScrollToCaret();
                        }

                        // This count is zero when no DocumentInfo entry had a lock attribute,
                        // including when the vault listed no documents.
                        if (processedCount == 0)
                        {
                            Print("  Nothing to process");
                        }
                    }
                }
            }

            this.Print(Environment.NewLine + "Done");
            return;
        }

        /// <summary>
        /// Remote-mode driver. It runs the same process-wait phase as DoUnlock, then builds fresh
        /// connection settings from the registry and app settings. It obtains an access token
        /// through an interactive OpenID Connect login only when that setting is on, and otherwise
        /// passes an empty token.
        /// </summary>
        private async Task RemoteModeSyncUnlockDoc()
        {
            var an = Assembly.GetExecutingAssembly().GetName();
            string title = "Utility " + an.Name + " version " + an.Version.ToString() + " has started.";
            Print(title);
            try
            {
                string msg = Properties.Settings.Default.WaitForMessage;
                if (msg.Length > 0)
                {
                    Print(msg);
                }

                string[] procSpecs = Properties.Settings.Default.WaitFor.Split(',');

                foreach (var procSpec in procSpecs)
                {
                    Process[] procs = Process.GetProcessesByName(procSpec.Trim());

                    foreach (var proc in procs)
                    {

                        Print(string.Format("Waiting for process '{0}' (ID={1}) to exit...", proc.ProcessName, proc.Id));

                        int maxWaitMs = (Properties.Settings.Default.MaxWait > 0) ? Properties.Settings.Default.MaxWait : -1;

                        WaitForExit(proc, maxWaitMs);

                        if (!proc.HasExited)
                        {
                            // if it is stalled, then kill it
                            DialogResult res = MessageBox.Show(this,
                                string.Format(Properties.Settings.Default.KillProcessQuestion, proc.ProcessName),
                                this.Text, MessageBoxButtons.YesNo);
                            if (res == DialogResult.Yes)
                            {
                                proc.Kill();
                            }
                            else
                            {
                                // not killed
                                string maxWaitMessage = Properties.Settings.Default.MaxWaitMessage;
                                if (maxWaitMessage.Length > 0)
                                {
                                    MessageBox.Show(this, maxWaitMessage, this.Text);
                                }
                                return;
                            }
                        }
                    }
                } // foreach (var procSpec in procSpecs)
            }
            catch (Win32Exception)
            {
            }
            // Read site cache settings
            cs = new ConnectionSettings();
            // ReadUrlAndPath returns true when any required value is missing, after it has already
            // logged each missing one.
            if (ReadUrlAndPath()) return;
            LoadConnectionSettings();
            string sToken = "";
            if (cs.UseOpenIdConnectAuthentication)
            {
                string tenantName = cs.OpenIdConnectSettings.M360TenantName;
                if (String.IsNullOrEmpty(tenantName))
                {
                    Print("Tenant name is not configured.");
                    return;
                }
                string domain = cs.OpenIdConnectSettings.M360Domain;
                // A blank tenant name was rejected above. The lookup returns null on a non-OK
                // status or on any exception.
                string tenantId = await GetM360TenantId(tenantName, domain);
                if (String.IsNullOrEmpty(tenantId))
                {
                    Print($"Cannot get Tenant ID for the tenant {tenantName} in domain {domain}.");
                    return;
                }

                // This can still trigger after ReadUrlAndPath, because its trimming turns a value
                // made only of spaces and slashes into an empty string.
                if (String.IsNullOrWhiteSpace(cs.SiteCacheUrl))
                {
                    Print("SiteCache URL is not configured.");
                    return;
                }
                if (String.IsNullOrWhiteSpace(cs.PowerWebUrl))
                {
                    Print("PowerWeb URL is not configured.");
                    return;
                }
                // Interactive login in an embedded browser window of 1024x768 with this title.
                var browser = new WinFormsEmbeddedBrowser("Authenticating ...", 1024, 768);
                // Authority and client credentials come from the loaded settings. The scopes are
                // the standard openid, email and profile scopes plus the service API scopes and
                // offline_access. The access-token hash check is turned off.
                var options = new OidcClientOptions
                {
                    Authority = cs.OpenIdConnectSettings.IssuerUri,
                    ClientId = cs.OpenIdConnectSettings.ClientId,
                    ClientSecret = cs.OpenIdConnectSettings.ClientSecret,
                    Scope = IdentityModel.OidcConstants.StandardScopes.OpenId + " " + IdentityModel.OidcConstants.StandardScopes.Email + " " + IdentityModel.OidcConstants.StandardScopes.Profile + " powerwebapi sitecacheapi hyperionapi offline_access",
                    RedirectUri = "https://localhost/lwsclient",
                    Policy = new Policy()
                    {
                        RequireAccessTokenHash = false
                    },
                    PostLogoutRedirectUri = "https://localhost/lwsclient",
                    LoadProfile = true,
                    Browser = browser
                };
                var client = new OidcClient(options);
                var loginRequest = new LoginRequest
                {
                    BrowserDisplayMode = DisplayMode.Visible
                };
                // The tenant ID is sent as the front-channel parameter "tenant". For example, ID
                // "abc" is sent as tenant=tenant:abc.
                loginRequest.FrontChannelExtraParameters = new System.Collections.Generic.Dictionary<string, string> { { "tenant", "tenant:" + tenantId } };
                var result = await client.LoginAsync(loginRequest);

                if (result.IsError)
                {
                    Print(_ErrorLabel + result.Error);
                    return;
                }
                // A failed login ends the run. The access token returned becomes the bearer token
                // for every remote request.
                sToken = result.AccessToken;
            }
            await ProcessSyncAndUnlockDoc(cs.PowerWebUrl, cs.WorkSpaceLocation, sToken);
        }

        /// <summary>
        /// Collects the site cache URL, the PowerWeb URL and the workspace location. The two URLs
        /// are read from the per-user key first and fall back to the machine key, while the
        /// location is read only from the machine key. A missing key throws inside the try and
        /// leaves the value empty. Non-string values are ignored. Every missing value is logged
        /// before the method returns true.
        /// </summary>
        private bool ReadUrlAndPath()
        {
            string siteCacheUrl = "";
            string powerWebUrl = "";
            string workSpaceLocation = "";

            try
            {
                using (var rk = Registry.CurrentUser.OpenSubKey(_SiteCacheKeyHKCU))
                {
                    object oT = rk.GetValue(_SiteCacheUri);
                    if (oT is string) siteCacheUrl = (string)oT;
                    oT = rk.GetValue(_PowerWebUrl);
                    if (oT is string) powerWebUrl = (string)oT;
                    rk.Close();
                }
            }
            catch { }

            if (String.IsNullOrWhiteSpace(siteCacheUrl)) // Try HKLM
            {
                try
                {
                    using (var rk = Registry.LocalMachine.OpenSubKey(_SiteCacheKeyHKLM))
                    {
                        object oT = rk.GetValue(_SiteCacheUri);
                        if (oT is string) siteCacheUrl = (string)oT;
                        rk.Close();
                    }
                }
                catch { }
            }
            if (String.IsNullOrWhiteSpace(powerWebUrl)) // Try HKLM
            {
                try
                {
                    using (var rk = Registry.LocalMachine.OpenSubKey(_SiteCacheKeyHKLM))
                    {
                        object oT = rk.GetValue(_PowerWebUrl);
                        if (oT is string) powerWebUrl = (string)oT;
                        rk.Close();
                    }
                }
                catch { }
            }

            try
            {
                using (var rk = Registry.LocalMachine.OpenSubKey(_SiteCacheKeyHKLM))
                {
                    object oT = rk.GetValue(_WorkSpaceLocation);
                    if (oT is string) workSpaceLocation = (string)oT;
                    rk.Close();
                }
            }
            catch { }

            bool hasErrors = false;
            if (string.IsNullOrWhiteSpace(siteCacheUrl)) {
                Print("SiteCache URL is not specified. Check 'BCSiteCacheURL' value in HKCU 'Software\\Cyco\\AutoManager Meridian\\CurrentVersion\\Client\\Settings' or HKLM 'Software\\Cyco\\AutoManager Meridian\\CurrentVersion\\Client'");
                hasErrors = true;
            }
            if (string.IsNullOrWhiteSpace(powerWebUrl)){
                Print("PowerWeb URL is not specified. Check 'PowerWebURL' value in HKCU 'Software\\Cyco\\AutoManager Meridian\\CurrentVersion\\Client\\Settings' or HKLM 'Software\\Cyco\\AutoManager Meridian\\CurrentVersion\\Client'");
                hasErrors = true;
            }
            if (string.IsNullOrWhiteSpace(workSpaceLocation)) {
                Print("WorkSpaceLocation is not specified. Check 'WorkSpaceLocation' value in HKLM 'Software\\Cyco\\AutoManager Meridian\\CurrentVersion\\Client'");
                hasErrors = true;
            }

            if (hasErrors) return true;

            // Surrounding whitespace and any trailing spaces or slashes are removed from the site
            // cache URL, so " x/y/ " becomes "x/y". The other two values are stored unchanged.
            cs.SiteCacheUrl = siteCacheUrl.Trim().TrimEnd(" /".ToCharArray());
            cs.PowerWebUrl = powerWebUrl;
            cs.WorkSpaceLocation = workSpaceLocation;

            return false;
        }
        /// <summary>
        /// Fills the connection settings in order: app-setting defaults first, then the
        /// authentication subkeys, where a per-user value overrides the machine value. Everything
        /// runs in one try, so an exception part way through leaves the remaining fields with their
        /// earlier values and logs the message.
        /// </summary>
        private void LoadConnectionSettings()
        {
            try
            {
                cs.DownloadTimeout = Properties.Settings.Default.DownloadTimeout;
                cs.UploadTimeout = Properties.Settings.Default.UploadTimeout;
                cs.OpenIdConnectSettings.IssuerUri = Properties.Settings.Default.IssuerUri;
                cs.OpenIdConnectSettings.ClientId = Properties.Settings.Default.ClientId;
                cs.OpenIdConnectSettings.ClientSecret = Properties.Settings.Default.ClientSecret;
                cs.OpenIdConnectSettings.M360Domain = Properties.Settings.Default.M360Domain;

                // rk is null when the per-user subkey is missing. rkLM stays null when the machine
                // subkey is missing or cannot be opened, and an opening failure is logged.
                using (var rk = Registry.CurrentUser.OpenSubKey(_SiteCacheKeyHKCU + "\\" + _SiteCacheAuthKey))
                {
                    RegistryKey rkLM = null;
                    try
                    {
                        rkLM = Registry.LocalMachine.OpenSubKey(_SiteCacheKeyHKLM + "\\" + _SiteCacheAuthKey);
                    }
                    catch (Exception ex)
                    {
                        Print(_ErrorLabel + ex.Message);
                    }
                    int? iT;
                    string sT;

                    // Credentials and the proxy address are read only from the per-user subkey,
                    // with no machine fallback.
                    if (rk != null)
                    {
                        cs.SiteCacheUserCredentials = LoadCredentials(rk, _SiteCacheUserName, _SiteCachePassword);

                        object oT = rk.GetValue(_SiteCacheProxyAddress);
                        if (oT is string && !string.IsNullOrWhiteSpace(oT as string))
                        {
                            cs.ProxyAddress = oT as string;
                        }
                        else
                        {
                            cs.ProxyAddress = String.Empty;
                        }

                        cs.ProxyUserCredentials = LoadCredentials(rk, _SiteCacheProxyUserName, _SiteCacheProxyPassword);
                    }

                    cs.UseSiteCacheUserWorkspace = false;
                    // DWORD values come back as int. Any other type becomes null through the as
                    // int? cast and falls through to the machine key. For example, a per-user 0
                    // means false regardless of the machine value. If the per-user value is absent
                    // and the machine value is 1, the result is true.
                    iT = rk?.GetValue(_SiteCacheUseWorkspace) as int?;
                    if (iT.HasValue)
                        cs.UseSiteCacheUserWorkspace = (iT ?? 0) != 0;
                    else
                    {
                        iT = rkLM?.GetValue(_SiteCacheUseWorkspace) as int?;
                        if (iT.HasValue)
                            cs.UseSiteCacheUserWorkspace = (iT ?? 0) != 0;
                    }

                    cs.UseOpenIdConnectAuthentication = false;
                    iT = rk?.GetValue(_SiteCacheUseOpenIdAuthentication) as int?;
                    if (iT.HasValue)
                        cs.UseOpenIdConnectAuthentication = (iT ?? 0) != 0;
                    else
                    {
                        iT = rkLM?.GetValue(_SiteCacheUseOpenIdAuthentication) as int?;
                        if (iT.HasValue)
                            cs.UseOpenIdConnectAuthentication = (iT ?? 0) != 0;
                    }

                    // The issuer URI, tenant and domain all follow the same order: the app-setting
                    // default or empty first, then a non-blank per-user value, otherwise a
                    // non-blank machine value.
                    cs.OpenIdConnectSettings.IssuerUri = Properties.Settings.Default.IssuerUri;
                    sT = rk?.GetValue(_SiteCacheIssuerUri) as string;
                    if (!string.IsNullOrWhiteSpace(sT))
                    {
                        cs.OpenIdConnectSettings.IssuerUri = sT;
                    }
                    else
                    {
                        sT = rkLM?.GetValue(_SiteCacheIssuerUri) as string;
                        if (!string.IsNullOrWhiteSpace(sT))
                        {
                            cs.OpenIdConnectSettings.IssuerUri = sT;
                        }
                    }

                    cs.OpenIdConnectSettings.M360TenantName = string.Empty;
                    sT = rk?.GetValue(_SiteCacheM360Tenant) as string;
                    if (!string.IsNullOrWhiteSpace(sT))
                    {
                        cs.OpenIdConnectSettings.M360TenantName = sT;
                    }
                    else
                    {
                        sT = rkLM?.GetValue(_SiteCacheM360Tenant) as string;
                        if (!string.IsNullOrWhiteSpace(sT))
                        {
                            cs.OpenIdConnectSettings.M360TenantName = sT;
                        }
                    }

                    cs.OpenIdConnectSettings.M360Domain = Properties.Settings.Default.M360Domain;
                    sT = rk?.GetValue(_SiteCacheM360Domain) as string;
                    if (!string.IsNullOrWhiteSpace(sT))
                    {
                        cs.OpenIdConnectSettings.M360Domain = sT;
                    }
                    else
                    {
                        sT = rkLM?.GetValue(_SiteCacheM360Domain) as string;
                        if (!string.IsNullOrWhiteSpace(sT))
                        {
                            cs.OpenIdConnectSettings.M360Domain = sT;
                        }
                    }

                    string tenant;
                    // A tenant value containing a dot is split at the first dot, and the
                    // right-hand part overrides the domain loaded above. For example, "abc.d.e"
                    // gives tenant "abc" and domain "d.e". Without a dot, the domain returned is
                    // empty and both fields are kept.
                    string domain = ParseM360TenantName(cs.OpenIdConnectSettings.M360TenantName, out tenant);
                    if (!String.IsNullOrEmpty(domain))
                    {
                        cs.OpenIdConnectSettings.M360TenantName = tenant;
                        cs.OpenIdConnectSettings.M360Domain = domain;
                    }

                    // rk is also disposed by its using block. rkLM is not in a using block, so it
                    // is closed and disposed here.
                    if (rk != null) rk.Close();
                    if (rkLM != null)
                    {
                        rkLM.Close();
                        rkLM.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Print(_ErrorLabel + ex.Message);
            }
        }

        /// <summary>
        /// The password is read only when a non-blank user name exists. A CryptographicException
        /// from decryption yields an empty password instead of failing. With no user name, ToNC
        /// returns null.
        /// </summary>
        private NetworkCredential LoadCredentials(RegistryKey rk, string UNname, string PWDname)
        {
            string un = string.Empty;
            string pwd = string.Empty;

            object oT = rk.GetValue(UNname);
            if (oT is string && !string.IsNullOrWhiteSpace(oT as string))
            {
                un = oT as string;

                oT = rk.GetValue(PWDname);
                if (oT is string && !string.IsNullOrWhiteSpace(oT as string))
                {
                    try
                    {
                        pwd = CryptoUtil.Decrypt(oT as string);
                    }
                    catch (CryptographicException)
                    {
                        pwd = String.Empty;
                    }
                }
            }

            return ToNC(un, pwd);
        }

        private NetworkCredential ToNC(string un, string pwd)
        {
            NetworkCredential result = null;
            if (!string.IsNullOrWhiteSpace(un))
            {
                string[] parts = un.Split('\\');
                if (parts.Length > 1)
                {
                    result = new NetworkCredential(parts[1], pwd, parts[0]);
                }
                else
                {
                    result = new NetworkCredential(un, pwd);
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the domain part and passes the tenant name out. The dot must be at index 1 or
        /// later: ".x" gives the name ".x" and an empty domain, and "" gives two empty strings. A
        /// null argument would throw, but the caller passes a value initialized to an empty string.
        /// </summary>
        internal string ParseM360TenantName(string tenantURL, out string tenantName)
        {
            tenantName = ""; string tenantDomain = "";

            var indx = tenantURL.IndexOf('.');
            if (indx > 0)
            {
                tenantName = tenantURL.Substring(0, indx);
                tenantDomain = tenantURL.Substring(indx + 1);
            }
            else
            {
                tenantName = tenantURL;
            }

            return tenantDomain;
        }

        /// <summary>
        /// Looks up the tenant ID from a configuration endpoint on the host "tenant.domain", so
        /// "abc" with "d.e" gives the host "abc.d.e". It uses the shared Windows-credential client.
        /// It returns null for a blank tenant, for a non-OK status with no log line, or after
        /// logging an exception.
        /// </summary>
        private async Task<string> GetM360TenantId(string tenantSubDomain, string m360Domain)
        {
            if (string.IsNullOrWhiteSpace(tenantSubDomain))
            {
                return null;
            }

            try
            {
                string tenantDomain = tenantSubDomain + "." + m360Domain;
                string url = @"https://" + tenantDomain + "/portal/api/configuration/portal";
                using (var httpRequest = new HttpRequestMessage
                {
                    RequestUri = new Uri(url),
                    Method = HttpMethod.Get
                })
                {
                    // The call returns once the headers arrive, and the body is read afterwards
                    // only for a 200 reply. The TenantId property is converted to a string, which
                    // gives null if the JSON lacks it.
                    var res = await _httpClient.SendAsync(httpRequest, HttpCompletionOption.ResponseHeadersRead);
                    if (res.StatusCode == HttpStatusCode.OK)
                        return (string)JObject.Parse(res.Content.ReadAsStringAsync().Result)["TenantId"];
                }
            }
            catch (Exception ex)
            {
                var iEx = ex;

                // Walks to the innermost exception, because wrapped network failures carry their
                // most specific message there.
                while(iEx.InnerException != null)
                {
                    iEx = iEx.InnerException;
                }

                Print($"Can't get tenantId for '{tenantSubDomain}'. Error: " + iEx.Message);
            }

            return null;
        }
    }
}
