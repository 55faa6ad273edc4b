// Stand-in for the client program that calls the plugin over its pipe, which can't be had:
// mono Devolutions.Stubs.exe <method> [arguments...] prints the plugin's answer.
using Devolutions.Utils;
using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;

namespace RdmClient
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			Console.WriteLine(Call(args[0], args.Skip(1).ToArray()) ?? "(the answer was null)");
		}

		public static string Call(string method, params string[] arguments)
		{
			using (var pipe = new NamedPipeClientStream(".", NamedPipeUtils.CreatePipeName("RDM.KeePassCommunicator"), PipeDirection.InOut))
			{
				pipe.Connect(5000);
				var writer = new BinaryWriter(pipe);
				writer.Write(method);
				writer.Write(arguments.Length);
				foreach (var argument in arguments)
				{
					writer.Write(argument);
				}
				writer.Flush();
				var reader = new BinaryReader(pipe);
				return reader.ReadBoolean() ? reader.ReadString() : null;
			}
		}
	}
}
