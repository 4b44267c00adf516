// Stand-in for the document-management web server that PowerWebURL names, which can't be had here.
// It serves http://127.0.0.1:<port>/Meridian/ from a folder: one subfolder per vault (the vault's id
// and name are the subfolder's name, as in the workspace folder NAME,D-<id>), holding the documents'
// files in their folders, and locks.txt, one line <vault>/<path> for each locked document.
// It answers the calls of the sync and unlock client and ignores the bearer token.
// Usage: mono WebServer.exe <port> <folder>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace WebServer
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			Start(int.Parse(args[0]), args[1]);
			Console.WriteLine("Serving {0} at http://127.0.0.1:{1}/Meridian/", args[1], args[0]);
			Thread.Sleep(Timeout.Infinite);
		}

		public static HttpListener Start(int port, string root)
		{
			var listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + port + "/Meridian/");
			listener.Start();
			new Thread(() => {
				try {
					while (true) Serve(listener.GetContext(), Path.GetFullPath(root));
				}
				catch (HttpListenerException) {
					// the listener was stopped
				}
			}) { IsBackground = true }.Start();
			return listener;
		}

		static void Serve(HttpListenerContext context, string root)
		{
			byte[] body = null;
			try {
				body = Answer(context.Request, root);
			}
			catch (Exception ex) {
				Console.Error.WriteLine(ex.Message);
			}
			context.Response.StatusCode = body == null ? 404 : 200;
			context.Response.OutputStream.Write(body ?? new byte[0], 0, body?.Length ?? 0);
			context.Response.Close();
		}

		static byte[] Answer(HttpListenerRequest request, string root)
		{
			var query = request.QueryString;
			string vault = (query["vault"] ?? query["vaults"] ?? "").Trim('{', '}');
			string oid = query["oid"];
			string vaultDir = Path.Combine(root, vault);
			string locksFile = Path.Combine(root, "locks.txt");
			var locks = File.Exists(locksFile) ? File.ReadAllLines(locksFile).ToList() : new List<string>();
			string next = "./?bcsyncandunlock&upload={0}&vault=" + vault + "&oid=" + oid;
			XElement answer;

			if (vault.Length == 0 || !Directory.Exists(vaultDir)) {
				// a document's bytes: /Meridian/<vault>/<path>
				string file = Path.Combine(root, request.Url.AbsolutePath.Substring("/Meridian/".Length));
				return request.Url.Query.Length == 0 && File.Exists(file) ? File.ReadAllBytes(file) : null;
			}
			if (oid != null && !File.Exists(Path.Combine(vaultDir, oid))) return null;

			if (query["cmd"] == "Unlock") {
				locks.Remove(vault + "/" + oid);
				File.WriteAllLines(locksFile, locks);
				answer = new XElement("Result", new XAttribute("cmd", "Unlock"));
			}
			else if (query["upload"] == "1") {
				answer = new XElement("SyncAndUnlockDoc", new XElement("UploadInitialRequest", new XAttribute("RedirectURL", string.Format(next, 2))));
			}
			else if (query["upload"] == "2") {
				answer = new XElement("BatchResult", new XAttribute("RedirectURL", string.Format(next, 3)));
			}
			else if (query["upload"] == "3") {
				answer = new XElement("BatchResult");
			}
			else if (query["vaults"] != null) {
				var folders = Directory.GetDirectories(vaultDir, "*", SearchOption.AllDirectories);
				var files = Directory.GetFiles(vaultDir, "*", SearchOption.AllDirectories);
				answer = new XElement("SyncAndUnlockDoc", new XElement("Vaults", new XElement("Vault",
					new XAttribute("OID", vault), new XAttribute("_DISPLAYNAME", vault),
					new XAttribute("_FoldersTotal", folders.Length), new XAttribute("_DocumentsTotal", files.Length),
					folders.Select(f => new XElement("FSFolder", Place(vaultDir, f))),
					files.Select(f => new XElement("DocumentInfo", new XAttribute("OID", Relative(vaultDir, f)), Place(vaultDir, f),
						locks.Contains(vault + "/" + Relative(vaultDir, f)) ? new XAttribute("lock", "1") : null)))));
			}
			else return null;
			return Encoding.UTF8.GetBytes(answer.ToString());
		}

		// The path below the vault's folder, with '/'.
		static string Relative(string vaultDir, string path)
		{
			return path.Substring(vaultDir.Length + 1).Replace('\\', '/');
		}

		// _LOCATION (the parent folder as \a\b, \ at the top) and _DISPLAYNAME of a folder or document.
		static XAttribute[] Place(string vaultDir, string path)
		{
			string parent = Path.GetDirectoryName(Relative(vaultDir, path)).Replace('/', '\\');
			return new[] { new XAttribute("_LOCATION", "\\" + parent), new XAttribute("_DISPLAYNAME", Path.GetFileName(path)) };
		}
	}
}
