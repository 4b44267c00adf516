// Stand-in for the document-management system's client API, which is Windows-only outside code
// that can't be had here. It holds only the members that FormMain calls. The server's side of each
// vault is one plain text file, vault.txt, inside the vault's workspace folder:
//   line 1:          <vault name> TAB <server address> TAB <user> TAB <context path>
//   one line a doc:  <global id> TAB <location> TAB <status> TAB <_DOCLOCKID> TAB <_CONTEXTPATH>
// _DOCLOCKID is empty when the document is checked in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BlueCieloECM.InnoCielo.Meridian.Server;
using Microsoft.Win32;

namespace BlueCieloECM.InnoCielo.Meridian.Server
{
	public enum StorageOptionFlags { optUpdateToHistoryTime }
	public enum LockKind { lkCheckedIn, lkCheckedOut }
	public enum OperatorKind { opEqual }
}

namespace BlueCieloECM.InnoCielo.Meridian.Client
{
	public class BCNameSpace : IDisposable
	{
		// The workspace folder that the HKLM value WorkSpaceLocation names, joined with the user name.
		public string WorkspaceRoot
		{
			get {
				using (var rk = Registry.LocalMachine.OpenSubKey(@"Software\Cyco\AutoManager Meridian\CurrentVersion\Client")) {
					return Path.Combine((string)rk.GetValue("WorkSpaceLocation"), Environment.UserName.ToUpper());
				}
			}
		}

		public BCVaultLink LinkFromPath(string path)
		{
			string file = Path.Combine(path, BCVaultLink.VaultFile);
			if (!File.Exists(file)) throw new ArgumentException("Not a vault folder: " + path);
			return new BCVaultLink(file);
		}

		public void Dispose() { }
	}

	public class BCVaultLink : IDisposable
	{
		internal const string VaultFile = "vault.txt";
		readonly string file;

		internal BCVaultLink(string file) { this.file = file; }

		// Empty for a live link to the vault.
		public DateTime? DateTimeUTC { get { return null; } }
		public bool WorkMode { get; set; }

		public BCRepository CreateVault() { return new BCRepository(file); }

		public void Dispose() { }
	}

	public class BCServer
	{
		public string Address { get; internal set; }
	}

	public class BCEnvironment
	{
		public Dictionary<string, BCPropertySet> PropertySets { get; } = new Dictionary<string, BCPropertySet> {
			{ "AMDocumentPropertySet", new BCPropertySet("_DOCLOCKID") },
			{ "AMVersionablePropertySet", new BCPropertySet("_CONTEXTPATH") }
		};
	}

	public class BCPropertySet : IDisposable
	{
		readonly string[] names;

		internal BCPropertySet(params string[] names) { this.names = names; }

		public string GetPropertyDefWithName(string name)
		{
			if (!names.Contains(name)) throw new ArgumentException("Unknown property: " + name);
			return name;
		}

		public void Dispose() { }
	}

	public class BCRepository : IDisposable
	{
		readonly string file;
		readonly List<string[]> rows;
		readonly List<BCDocument> fetched = new List<BCDocument>();

		internal BCRepository(string file)
		{
			this.file = file;
			var lines = File.ReadAllLines(file);
			var head = lines[0].Split('\t');
			Name = head[0];
			AMServer = new BCServer { Address = head[1] };
			User = head[2];
			ContextPath = head[3];
			rows = lines.Skip(1).Where(l => l.Length > 0).Select(l => l.Split('\t')).ToList();
		}

		public string Name { get; }
		public string User { get; }
		public string ContextPath { get; }
		public BCServer AMServer { get; }
		public BCEnvironment Environment { get; } = new BCEnvironment();

		public BCSearchQuery NewSearchQuery() { return new BCSearchQuery(); }

		// The documents that match every filter, as copies: changes reach the vault on Commit.
		public BCSearchResult ExecuteQuery(BCSearchQuery query)
		{
			var found = rows.Where(r => query.Filters.All(f => f.Operator == OperatorKind.opEqual
					&& string.Equals(r[BCDocument.Column(f.Property)], f.Value, StringComparison.OrdinalIgnoreCase)))
				.Select(r => new BCDocument((string[])r.Clone())).ToList();
			fetched.AddRange(found);
			return new BCSearchResult(found);
		}

		public void Commit()
		{
			foreach (var doc in fetched) rows[rows.FindIndex(r => r[0] == doc.GlobalID)] = doc.Values;
			fetched.Clear();
			File.WriteAllLines(file, new[] { string.Join("\t", Name, AMServer.Address, User, ContextPath) }
				.Concat(rows.Select(r => string.Join("\t", r))));
		}

		public void Dispose() { }
	}

	public class BCSearchQuery : IDisposable
	{
		internal List<BCPropertyFilter> Filters { get; } = new List<BCPropertyFilter>();

		public BCPropertyFilter NewPropertyFilter(string name)
		{
			var filter = new BCPropertyFilter { Property = name };
			Filters.Add(filter);
			return filter;
		}

		public void Dispose() { }
	}

	public class BCPropertyFilter : IDisposable
	{
		public string Property { get; set; }
		public OperatorKind Operator { get; set; }
		public string Value { get; set; }

		public void Dispose() { }
	}

	public class BCSearchResult : IEnumerable, IDisposable
	{
		readonly List<BCDocument> documents;

		internal BCSearchResult(List<BCDocument> documents) { this.documents = documents; }

		public int Count { get { return documents.Count; } }

		public IEnumerator GetEnumerator() { return documents.GetEnumerator(); }

		public void Dispose() { }
	}

	public class BCDocument
	{
		static readonly string[] Columns = { "_GLOBALID", "_LOCATION", "_STATUS", "_DOCLOCKID", "_CONTEXTPATH" };

		internal static int Column(string property) { return Array.IndexOf(Columns, property); }

		internal BCDocument(string[] values) { Values = values; }

		internal string[] Values { get; }
		public string GlobalID { get { return Values[0]; } }
		public string Status { get { return Values[2]; } }
	}

	public class BCDocumentUI : IDisposable
	{
		readonly BCDocument doc;

		public BCDocumentUI(BCDocument doc) { this.doc = doc; }

		public StorageOptionFlags Options { get; set; }

		public LockKind LockStatus {
			get { return doc.Values[BCDocument.Column("_DOCLOCKID")].Length > 0 ? LockKind.lkCheckedOut : LockKind.lkCheckedIn; }
		}

		public string Location() { return doc.Values[BCDocument.Column("_LOCATION")]; }

		// Stand-in of the server's sync of the local copy: the vault file holds no content to sync.
		public void Sync() { }

		public void SetLock(LockKind kind)
		{
			if (kind == LockKind.lkCheckedIn) doc.Values[BCDocument.Column("_DOCLOCKID")] = "";
		}

		public void Dispose() { }
	}
}
