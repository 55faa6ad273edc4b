// Stand-in for the maker's Devolutions.Utils library, which can't be had.
using System.Diagnostics;

namespace Devolutions.Utils
{
	public static class NamedPipeUtils
	{
		// One pipe a session: the base name and the session id of the current process.
		public static string CreatePipeName(string name)
		{
			return $"{name}.{Process.GetCurrentProcess().SessionId}";
		}
	}
}
