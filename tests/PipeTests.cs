/*
 * Each test calls the plugin over its pipe with RdmClient.Program.Call and compares the string
 * answers with values taken from the fixture's own PwDatabase objects, such as entry Uuids in hex.
 * All tests share one KeePass process, so the datasource test selects the first database again
 * when it finishes.
 */
using KeePassLib;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;
using static RdmClient.Program;

namespace VelvoFen.Tests
{
	public class PipeTests : IClassFixture<KeePassFixture>
	{
		private readonly KeePassFixture keePass;

		public PipeTests(KeePassFixture keePass)
		{
			this.keePass = keePass;
		}

		private static string Uuid(PwDatabase database, string title)
		{
			return database.RootGroup.GetEntries(true).First(e => e.Strings.ReadSafe("Title") == title).Uuid.ToHexString();
		}

		[Fact]
		public void AnswersVersionAndDatabaseState()
		{
			Assert.Equal("1.0.0.0", Call("get_Version"));
			Assert.Equal("True", Call("get_IsDatabaseOpened"));
		}

		[Fact]
		public void RefusesAnotherUser()
		{
			var client = Path.Combine(Path.GetDirectoryName(keePass.First.IOConnectionInfo.Path), "client.exe");
			File.Copy(typeof(RdmClient.Program).Assembly.Location, client);
			// Runs the client as user nobody; the test passes only if that call ends with a
			// non-zero exit code.
			var call = Process.Start("su", $"nobody -s /bin/sh -c \"mono {client} get_Version\"");
			call.WaitForExit();
			Assert.NotEqual(0, call.ExitCode);
		}

		[Fact]
		public void ListsEntriesByGroupPathWithBackslashesReplaced()
		{
			var items = Call("GetItems");
			// Each line of GetItems is the hex Uuid, a '|', then the path from "one" through the
			// groups to the title, ending in '\n'.
			Assert.Contains($"{Uuid(keePass.First, "Web")}|one\\Servers\\Web\n", items);
			Assert.Contains($"{Uuid(keePass.First, "a\\b")}|one\\a@@||@@b\n", items);
		}

		[Fact]
		public void AnswersTheCredentialsOfAnEntryAndNothingForAnUnknownOne()
		{
			Assert.Equal("alice\npw1\nCORP\n", Call("GetItemData", Uuid(keePass.First, "Web")));
			// An unknown Uuid yields an empty string, not null.
			Assert.Equal("", Call("GetItemData", "00"));
		}

		[Fact(Timeout = 120000)]
		public async Task SelectsAnOpenDatabaseOrOpensAnotherAfterItsKeyPrompt()
		{
			var first = keePass.First.IOConnectionInfo.Path;
			// An uppercased path with a trailing space still selects the open database, and the
			// answer echoes the argument unchanged.
			Assert.Equal(first.ToUpper() + " ", await Task.Run(() => Call("SelectDatasource", first.ToUpper() + " ")));
			Assert.Contains(Uuid(keePass.First, "Web"), Call("GetItems"));

			var second = keePass.Second.IOConnectionInfo.Path;
			// SelectDatasource blocks until KeePass's key prompt is answered, so the call starts
			// on another task before xdotool types the password and presses Return.
			var selecting = Task.Run(() => Call("SelectDatasource", second));
			Process.Start("xdotool", "search --sync --name \"Open Database\" sleep 1 type secret").WaitForExit();
			Process.Start("xdotool", "key Return").WaitForExit();
			Assert.Equal(second, await selecting);
			Assert.Contains(Uuid(keePass.Second, "Web"), Call("GetItems"));
			Call("SelectDatasource", first);
		}
	}
}
