// Stand-in for the maker's Devolutions.Ipc library, which can't be had: serves an
// interface on a local named pipe. A call is the method name (get_Version for a
// property) and its string arguments; the answer is the result as a string, or null.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace Devolutions.Ipc.Attributes
{
	[AttributeUsage(AttributeTargets.Interface)]
	public class GenerateProxyAttribute : Attribute
	{
	}
}

namespace Devolutions.Ipc.Server
{
	public class NamedPipeIpcServerOptions
	{
		public NamedPipeIpcServerOptions(string pipeName, bool currentUserOnly)
		{
			PipeName = pipeName;
			CurrentUserOnly = currentUserOnly;
		}

		public string PipeName { get; }

		public bool CurrentUserOnly { get; }
	}

	public interface ILocalIpcServer<T> : IDisposable
	{
		IEnumerable<object> Clients { get; }
	}

	public static class IpcServerFactory
	{
		public static ILocalIpcServer<T> CreateLocalOnly<T>(T service, NamedPipeIpcServerOptions options)
		{
			try
			{
				return new NamedPipeIpcServer<T>(service, options);
			}
			catch (IOException)
			{
				return null;
			}
		}

		[DllImport("libc")]
		internal static extern int chmod(string path, int mode);
	}

	internal class NamedPipeIpcServer<T> : ILocalIpcServer<T>
	{
		private readonly List<NamedPipeServerStream> clients = new List<NamedPipeServerStream>();

		private readonly T service;

		private readonly NamedPipeIpcServerOptions options;

		private NamedPipeServerStream listening;

		public NamedPipeIpcServer(T service, NamedPipeIpcServerOptions options)
		{
			this.service = service;
			this.options = options;
			using (var other = new NamedPipeClientStream(options.PipeName))
			{
				try
				{
					// Mono would take the name over from a server that holds it: refuse as Windows does.
					other.Connect(100);
					throw new IOException($"The pipe {options.PipeName} is in use");
				}
				catch (TimeoutException)
				{
				}
			}
			listening = CreatePipe();
			if (!options.CurrentUserOnly)
			{
				// Mono's pipe is a Unix socket made 0755: other users may connect once it is writable.
				IpcServerFactory.chmod(Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + options.PipeName), Convert.ToInt32("777", 8));
			}
			new Thread(Listen) { IsBackground = true }.Start();
		}

		public IEnumerable<object> Clients
		{
			get
			{
				lock (clients)
				{
					return clients.ToArray();
				}
			}
		}

		// Stops listening; clients already connected are served until they leave.
		public void Dispose()
		{
			listening.Dispose();
		}

		private NamedPipeServerStream CreatePipe()
		{
			// 0x20000000 is PipeOptions.CurrentUserOnly, which the net48 reference assemblies lack.
			var pipeOptions = options.CurrentUserOnly ? (PipeOptions)0x20000000 : PipeOptions.None;
			return new NamedPipeServerStream(options.PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, pipeOptions);
		}

		private void Listen()
		{
			try
			{
				while (true)
				{
					var client = listening;
					client.WaitForConnection();
					new Thread(() => Serve(client)) { IsBackground = true }.Start();
					listening = CreatePipe();
				}
			}
			catch (ObjectDisposedException)
			{
				// Disposed: stop listening.
			}
		}

		private void Serve(NamedPipeServerStream pipe)
		{
			lock (clients)
			{
				clients.Add(pipe);
			}
			try
			{
				var reader = new BinaryReader(pipe);
				var writer = new BinaryWriter(pipe);
				while (true)
				{
					var method = typeof(T).GetMethod(reader.ReadString());
					var arguments = new object[reader.ReadInt32()];
					for (var i = 0; i < arguments.Length; i++)
					{
						arguments[i] = reader.ReadString();
					}
					var result = method.Invoke(service, arguments)?.ToString();
					writer.Write(result != null);
					if (result != null)
					{
						writer.Write(result);
					}
					writer.Flush();
				}
			}
			catch (Exception)
			{
				// The client left, or sent a call that T can't answer: drop the connection.
			}
			finally
			{
				lock (clients)
				{
					clients.Remove(pipe);
				}
				pipe.Dispose();
			}
		}
	}
}
