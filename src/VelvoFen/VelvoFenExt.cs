/*
 * KeePass plugin that starts a local named-pipe IPC server backed by a
 * RemoteDesktopManagerKeePassProxy, and keeps the most recent log entries for display. Initialize
 * hooks the logger and builds the proxy and the server in that order. Terminate disposes the
 * server and then the proxy. The plugin's menu item shows the version and server status, and
 * clicking it shows the buffered logs.
 */
using Devolutions.Ipc.Server;
using Devolutions.Logging;
using Devolutions.KeePassPlugin;
using Devolutions.Utils;
using KeePass.Plugins;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace VelvoFen
{
    public class VelvoFenExt : Plugin
    {		
        /// <summary>
        /// Every read and write happens under a lock on this queue.
        /// </summary>
        private Queue<LogEntry> recentLogEntries = new Queue<LogEntry>();
        
        const int maxRecentLogs = 10;

		private ILocalIpcServer<IRemoteDesktopManagerKeePassProxy> server;

		private RemoteDesktopManagerKeePassProxy proxy;

		public override bool Initialize(IPluginHost host)
		{
			if (host == null)
				return false;

			Logger.OnLog += Logger_OnLog;

            // Create pipe name the same way devolutions utils library does
			var pipeName = NamedPipeUtils.CreatePipeName("RDM.KeePassCommunicator");
			
            // True when the variable equals "1" in either the process or the user scope; the
            // options receive its negation as their second argument.
            var anyUser = Environment.GetEnvironmentVariable("RDM_KEEPASS_IPC_ANY_USER", EnvironmentVariableTarget.Process) == "1";
			anyUser |= Environment.GetEnvironmentVariable("RDM_KEEPASS_IPC_ANY_USER", EnvironmentVariableTarget.User) == "1";

			proxy = new RemoteDesktopManagerKeePassProxy(host);
			Logger.Default.Info($"Starting IPC server for {pipeName} (AnyUser: {anyUser})");
			server = IpcServerFactory.CreateLocalOnly<IRemoteDesktopManagerKeePassProxy>(proxy, new NamedPipeIpcServerOptions(pipeName, !anyUser));

			// A null server is logged and reported to KeePass as a failed initialization.
			if (server == null)
			{
				Logger.Default.Error($"Failed to start IPC server for {pipeName}");

				return false;
			}

			Logger.Default.Info($"Successfully started IPC server for {pipeName}");

			return true;
		}

		public override ToolStripMenuItem GetMenuItem(PluginMenuType t)
		{
			var status = GetStatus();
			var version = GetVersion();
			var menu = new ToolStripMenuItem
			{
				Text = $"RDM Plugin ({version}): {status}",
			};
			menu.Click += ToolStripMenuItem_Click;			
			return menu;
		}		

		public override void Terminate()
		{
			server?.Dispose();
			// Cleared so that GetStatus reports the server as disconnected afterwards.
			server = null;
			proxy?.Dispose();
		}

		private void Logger_OnLog(LogEntry entry)
		{            
			lock (recentLogEntries)
			{
				recentLogEntries.Enqueue(entry);

				// Keeps only the newest maxRecentLogs entries: the 11th entry pushes out the
				// oldest.
				while (recentLogEntries.Count > maxRecentLogs)
				{
					recentLogEntries.Dequeue();
				}
			}
		}

		private void ToolStripMenuItem_Click(object sender, EventArgs e)
		{
            MessageBox.Show(GetLogs(), "Remote Desktop Manager", MessageBoxButtons.OK);
		}

		private static Logger Logger { get; } = new Logger("VelvoFenExt");

        private string GetStatus()
		{
			if (server == null)
			{
				return "IPC Server Disconnected";
			}
				
			var count = server.Clients.Count();
			return $"IPC Server Listening ({count})";
		}       
        
		private Version GetVersion()
		{
			// Falls back to this assembly's version when no proxy exists yet, such as before
			// Initialize.
			return proxy?.Version ?? typeof(VelvoFenExt).Assembly.GetName().Version;
		}
        
        private string GetLogs()
		{
			lock (recentLogEntries)
			{
				if (recentLogEntries.Count == 0)
				{
					return "No Logs available";
				}

				return string.Join(Environment.NewLine, recentLogEntries.Select(e => e.ToDisplayString()));
			}
		}
	}
}
