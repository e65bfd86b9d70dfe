using System;
using System.IO;
using Microsoft.WindowsMobile.Samples.FakeServer.Core;

namespace FakeServerExample
{
	/// <summary>
	/// Serves reply files the way a test application would: each FILE once from the response queue in the order given,
	/// and the last FILE as the default reply after that, until Enter or the end of standard input.
	/// Usage: dotnet run --project example -- PORT FILE...
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (0 == args.Length)
			{
				Console.Error.WriteLine("usage: example PORT FILE...");
				return 2;
			}
			FakeServer.InitializeEx(args[0], 0, "", "", null);
			FakeResponse reply = null;
			for (int i = 1; i < args.Length; i++)
			{
				reply = new FakeResponse(File.ReadAllBytes(args[i]));
				FakeServer.ResponseQueue.Enqueue(reply);
			}
			if (null != reply)
				FakeServer.DefaultResponses.Add(reply);
			try
			{
				FakeServer.Start();
			}
			catch (ArgumentException e)
			{
				Console.Error.WriteLine(e.Message);
				return 1;
			}
			Console.WriteLine("Serving on port " + args[0] + "; press Enter to stop.");
			Console.ReadLine();
			FakeServer.Stop();
			return 0;
		}
	}
}
