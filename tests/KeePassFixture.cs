/*
 * Builds two databases protected by the password "secret" in a fresh temporary folder, starts
 * KeePass under mono on the first one, and blocks until the plugin's pipe answers that a database
 * is open, so every test sharing the fixture talks to a live server. The private Call turns any
 * failure into null, so connection errors while KeePass is still starting count as "not ready
 * yet". Dispose kills KeePass before removing the folder and both files.
 */
using KeePassLib;
using KeePassLib.Keys;
using KeePassLib.Security;
using KeePassLib.Serialization;
using RdmClient;
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace VelvoFen.Tests
{
	// KeePass from the build output, with the plugin, on a database of its own; a second database waits to be selected.
	public class KeePassFixture : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		private readonly Process keePass;

		public KeePassFixture()
		{
			Directory.CreateDirectory(folder);
			First = Write("one");
			Second = Write("two");
			keePass = Process.Start("mono", $"KeePass.exe {First.IOConnectionInfo.Path} -pw:secret");
			// Each attempt may wait up to the client's 5000 ms connect timeout. The loop makes 61
			// attempts with 60 one-second sleeps between them before throwing.
			for (var tries = 0; Call("get_IsDatabaseOpened") != "True"; tries++)
			{
				if (tries == 60)
				{
					throw new TimeoutException("KeePass did not serve its database");
				}
				Thread.Sleep(1000);
			}
		}

		public PwDatabase First { get; }

		public PwDatabase Second { get; }

		private static string Call(string method)
		{
			try
			{
				return Program.Call(method);
			}
			catch (Exception)
			{
				return null;
			}
		}

		private PwDatabase Write(string name)
		{
			var key = new CompositeKey();
			key.AddUserKey(new KcpPassword("secret"));
			var database = new PwDatabase();
			database.New(IOConnectionInfo.FromPath(Path.Combine(folder, name + ".kdbx")), key);
			var group = new PwGroup(true, true, "Servers", PwIcon.Folder);
			database.RootGroup.AddGroup(group, true);
			// Uses the same title, "Web", in both databases, so tests can check which database is
			// being served by comparing Uuids.
			group.AddEntry(Entry("Title", "Web", "UserName", "alice", "Password", "pw1", "Domain", "CORP"), true);
			// A title containing a backslash, used to check how the plugin escapes its separator.
			database.RootGroup.AddEntry(Entry("Title", "a\\b"), true);
			database.Save(null);
			return database;
		}

		private static PwEntry Entry(params string[] fields)
		{
			var entry = new PwEntry(true, true);
			// Fields come as name/value pairs and must be even in number.
			for (var i = 0; i < fields.Length; i += 2)
			{
				entry.Strings.Set(fields[i], new ProtectedString(false, fields[i + 1]));
			}
			return entry;
		}

		public void Dispose()
		{
			keePass.Kill();
			Directory.Delete(folder, true);
		}
	}
}
