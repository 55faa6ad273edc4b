/*
 * Serves data from KeePass's open database to IPC callers: a listing of every entry, and the
 * username, password and optional domain of one entry picked by UUID. Datasource selection brings
 * an already-open database to the front or opens it through the main window. The constructor
 * subscribes to the file-opened and file-closed events, which complete or replace the
 * DatabaseOpened task. GetItems and GetItemData wait on that task for up to 60 seconds when no
 * database is open. Dispose removes both event handlers.
 */
using Devolutions.KeePassPlugin;
using Devolutions.Logging;
using KeePass.Plugins;
using System;
using System.Text;
using System.Windows.Forms;
using System.Threading.Tasks;
using KeePassLib.Serialization;

namespace VelvoFen
{
    public class RemoteDesktopManagerKeePassProxy : IRemoteDesktopManagerKeePassProxy, IDisposable
    {
		private static Logger Logger { get; } = new Logger("RemoteDesktopManagerKeePassProxy");

		private Version version;
        
        public IPluginHost Host { get; }
		
        public Version Version
        {
			get
			{
				// Read from the assembly on first access and cached in the field after that.
				return version ?? (version = typeof(RemoteDesktopManagerKeePassProxy).Assembly.GetName().Version);
			}
		}

		public bool IsDatabaseOpened
        {
			get
			{
				return Host.Database.IsOpen;
			}
		}

		/// <summary>
		/// Completed by FileOpened and replaced with a new, incomplete source by FileClosed, so a
		/// wait that starts after a close blocks until the next open.
		/// </summary>
		internal TaskCompletionSource<bool> DatabaseOpened = new TaskCompletionSource<bool>();

		public RemoteDesktopManagerKeePassProxy(IPluginHost host)
		{
			this.Host = host;
			this.Host.MainWindow.FileOpened += MainWindow_FileOpened;
			this.Host.MainWindow.FileClosed += MainWindow_FileClosed;
		}

		private void MainWindow_FileClosed(object sender, KeePass.Forms.FileClosedEventArgs e)
		{
			Logger.Trace("MainWindow_FileClosed");
			DatabaseOpened = new TaskCompletionSource<bool>();
		}

		private void MainWindow_FileOpened(object sender, KeePass.Forms.FileOpenedEventArgs e)
		{
			Logger.Trace("MainWindow_FileOpened");
			// TrySetResult is used because a second open without a close in between finds the task
			// already completed, and SetResult would then throw.
			DatabaseOpened?.TrySetResult(true);
		}

		public string GetItemData(string data)
		{
			Logger.Trace("GetItemData");
			// With a database already open, no wait happens; otherwise the calling thread blocks
			// for up to 60000 ms, and a timeout returns null.
			if (Host.Database.IsOpen || DatabaseOpened.Task.Wait(60000))
			{
				var allEntries = Host.Database.RootGroup.GetEntries(true);
				var result = new StringBuilder();
				foreach (var item in allEntries)
				{
					// Exact, case-sensitive match on the UUID hex string; when no entry matches,
					// an empty string is returned rather than null.
					if (item.Uuid.ToHexString() == data)
					{
						// The reply has one value per line: username, then password, then domain
						// when present.
						result.AppendLine(item.Strings.GetSafe("UserName").ReadString());
						result.AppendLine(item.Strings.GetSafe("Password").ReadString());
						var domain = item.Strings.GetSafe("Domain");
						if (domain != null)
						{
							result.AppendLine(domain.ReadString());
						}
						break;
					}
				}				

				return result.ToString();
			}

			return null;
		}

		public string GetItems()
		{
			Logger.Trace("GetItems");
			var result = new StringBuilder();
			if (!Host.Database.IsOpen && !DatabaseOpened.Task.Wait(60000))
			{
				MessageBox.Show("You first need to open a database!", "Remote Desktop Manager");
				return null;
			}

			var allEntries = Host.Database.RootGroup.GetEntries(true);
			foreach (var item in allEntries)
			{
				// Each line is "uuidhex|path", for example a group path "Root%%--%%Servers" and
				// the title "Web\Prod" give "Root\Servers\Web@@||@@Prod".
				result.AppendLine($"{item.Uuid.ToHexString()}|{Combine(Normalize(item.ParentGroup.GetFullPath("%%--%%", true)), Normalize(item.Strings.GetSafe("Title").ReadString()))}");
			}
			return result.ToString();
		}		

		public string SelectDatasource(string databaseID)
		{
			Logger.Trace("SelectDatasource");
			// An open, unlocked document with the same path is only made active; otherwise the
			// path is opened. Either way databaseID is returned unchanged.
			if (!MakeActiveIfOpened(databaseID))
			{
				var connInfo = new IOConnectionInfo
				{
					Path = databaseID
				};

				// Control.Invoke runs the open on the main window's UI thread and blocks until it
				// returns.
				this.Host.MainWindow.Invoke(new MethodInvoker(() =>
				{
					this.Host.MainWindow.OpenDatabase(connInfo, null, true);
				}));
			}

			return databaseID;
		}		

		private bool MakeActiveIfOpened(string databasePath)
		{
			Logger.Trace("MakeActiveIfOpened");
			if (string.IsNullOrEmpty(databasePath))
			{
				return false;
			}

			foreach (var document in Host.MainWindow.DocumentManager.Documents)
			{
				// Only unlocked documents are compared, and the paths are trimmed and lower-cased
				// first, so "C:\A.kdbx" matches "c:\a.kdbx ".
				if (document.LockedIoc == null || document.LockedIoc.Path.Length == 0)
				{
					if (document.Database.IOConnectionInfo.Path.Trim().ToLower() == databasePath.Trim().ToLower())
					{
						this.Host.MainWindow.Invoke(new MethodInvoker(() =>
						{
							this.Host.MainWindow.MakeDocumentActive(document);
						}));
						return true;
					}
				}
			}

			return false;
		}		

		private static string Combine(string path, string entry)
		{
			if (string.IsNullOrEmpty(path))
			{
				return entry;
			} 
			if(string.IsNullOrEmpty(entry))
			{
				return path;
			}

			// A backslash is added only when the path doesn't already end with one, so separators
			// are never doubled.
			if(path.EndsWith("\\"))
			{
				return path + entry;
			}
			
			return path + "\\" + entry;
		}

		private static string Normalize(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			// Literal backslashes are escaped first, so that only the "%%--%%" group separators
			// end up as backslashes.
			return value.Replace("\\", "@@||@@").Replace("%%--%%", "\\");
		}


		public void Dispose()
		{
			Logger.Trace("Dispose");
			Host.MainWindow.FileOpened -= MainWindow_FileOpened;
			Host.MainWindow.FileClosed -= MainWindow_FileClosed;
		}
	}
}
