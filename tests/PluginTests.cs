/*
 * Exercises the plugin without a KeePass host: Initialize(null) must return false, and the main
 * menu item must report a disconnected server.
 */
using KeePass.Plugins;
using Xunit;

namespace VelvoFen.Tests
{
	public class PluginTests
	{
		[Fact]
		public void DoesNotStartWithoutHost()
		{
			Assert.False(new VelvoFenExt().Initialize(null));
		}

		[Fact]
		public void MenuItemTellsThatTheServerIsNotRunning()
		{
			Assert.Equal("RDM Plugin (1.0.0.0): IPC Server Disconnected", new VelvoFenExt().GetMenuItem(PluginMenuType.Main).Text);
		}
	}
}
