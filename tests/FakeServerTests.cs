using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.WindowsMobile.Samples.FakeServer.Core;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace FakeServerTests
{
	/// <summary>
	/// Runs the tests in the order the class declares them: the server is static, and a callback handed to InitializeEx
	/// stays in force for the rest of the process, so the callback test comes last.
	/// </summary>
	public class DeclarationOrderer : ITestCaseOrderer
	{
		public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
		{
			return testCases.OrderBy(test => ((IReflectionMethodInfo)test.TestMethod.Method).MethodInfo.MetadataToken);
		}
	}

	/// <summary>
	/// Drives the FakeServer as a test application does, with clients on 127.0.0.1. The server is stopped after each test.
	/// </summary>
	[TestCaseOrderer("FakeServerTests.DeclarationOrderer", "FakeServer.Tests")]
	public class FakeServerTests : IDisposable
	{
		const string Request = "GET /hello HTTP/1.1\r\nHost: 127.0.0.1\r\n\r\n";
		const string Log = "fakeserverlog.txt";

		public void Dispose()
		{
			FakeServer.Stop();
		}

		#region Helpers
		/// <summary>
		/// Sends the request on a new connection, through TLS when secure, and reads the reply until the server closes it.
		/// </summary>
		static string Ask(int port, bool secure = false)
		{
			using (TcpClient client = new TcpClient("127.0.0.1", port))
			using (Stream stream = secure ? new SslStream(client.GetStream(), false, (sender, certificate, chain, errors) => true) : client.GetStream())
			{
				if (secure)
					((SslStream)stream).AuthenticateAsClient("localhost");
				byte[] bytes = Encoding.ASCII.GetBytes(Request);
				stream.Write(bytes, 0, bytes.Length);
				return new StreamReader(stream).ReadToEnd();
			}
		}

		/// <summary>
		/// Initializes the server on a port with one queued reply and a default one, then starts it.
		/// </summary>
		static void Serve(string port, string reply, int secure = 0, string certPath = "", string certPassword = "")
		{
			FakeServer.InitializeEx(port, secure, certPath, certPassword, null);
			FakeServer.ResponseQueue.Enqueue(new FakeResponse(reply));
			FakeServer.DefaultResponses.Add(new FakeResponse("default"));
			FakeServer.Start();
		}

		/// <summary>
		/// Writes a new self-signed certificate for localhost to a temporary .pfx file with the password.
		/// </summary>
		static string WritePfx(string password)
		{
			string path = Path.GetTempFileName();
			using (RSA key = RSA.Create(2048))
			using (X509Certificate2 certificate = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
				.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1)))
				File.WriteAllBytes(path, certificate.Export(X509ContentType.Pfx, password));
			return path;
		}

		/// <summary>
		/// An application callback: answers with the path of the request line it is given.
		/// </summary>
		static int AnswerWithPath(IntPtr pbRequest, int cbRequest, ref IntPtr pbResponse, ref int cbResponse)
		{
			byte[] reply = Encoding.UTF8.GetBytes(Marshal.PtrToStringUTF8(pbRequest, cbRequest).Split(' ')[1]);
			pbResponse = Marshal.AllocCoTaskMem(reply.Length);
			Marshal.Copy(reply, 0, pbResponse, reply.Length);
			cbResponse = reply.Length;
			return 0;
		}
		#endregion

		[Fact]
		public void QueuedRepliesComeFirstThenDefaultsInTurn()
		{
			FakeServer.InitializeEx("18081", 0, "", "", null);
			FakeServer.ResponseQueue.Enqueue(new FakeResponse[] { new FakeResponse("q1"), new FakeResponse("q2") });
			FakeServer.DefaultResponses.Add(new FakeResponse[] { new FakeResponse("d1"), new FakeResponse("d2") });
			Assert.Equal("q1", Encoding.UTF8.GetString(FakeServer.ResponseQueue.Peek().Bytes));
			FakeServer.Start();
			Assert.Equal(new[] { "q1", "q2", "d1", "d2", "d1" }, Enumerable.Range(0, 5).Select(i => Ask(18081)));
		}

		[Fact]
		public void InitializeServesOnPort80()
		{
			FakeServer.Initialize();
			FakeServer.ResponseQueue.Enqueue(new FakeResponse("on port 80"));
			FakeServer.DefaultResponses.Add(new FakeResponse("default"));
			FakeServer.Start();
			Assert.Equal("on port 80", Ask(80));
		}

		[Fact]
		public void LogHoldsTheRequestAndItsReply()
		{
			File.Delete(Log);
			Serve("18083", "logged reply");
			Ask(18083);
			string log = File.ReadAllText(Log, Encoding.Latin1);
			Assert.Contains(Request, log);
			Assert.Contains("logged reply", log);
		}

		[Fact]
		public void StartRefusesWithoutDefaultReplyOrCallback()
		{
			FakeServer.InitializeEx("18084", 0, "", "", null);
			FakeServer.ResponseQueue.Enqueue(new FakeResponse("queued"));
			Assert.Throws<ArgumentException>(() => FakeServer.Start());
		}

		[Fact]
		public void StopFreesThePortForANewStart()
		{
			Serve("18085", "first");
			FakeServer.Stop();
			Assert.Throws<SocketException>(() => Ask(18085));
			Serve("18085", "second");
			Assert.Equal("second", Ask(18085));
		}

		[Fact]
		public void SecureModeServesThroughTls()
		{
			string pfx = WritePfx("secret");
			Serve("18086", "over tls", 1, pfx, "secret");
			File.Delete(pfx);
			Assert.Equal("over tls", Ask(18086, true));
		}

		[Fact]
		public void SecureModeWithAWrongPasswordServesNothing()
		{
			string pfx = WritePfx("secret");
			Serve("18087", "never sent", 1, pfx, "wrong");
			File.Delete(pfx);
			Assert.Throws<SocketException>(() => Ask(18087));
		}

		// Last: the callback stays in force for the rest of the process.
		[Fact]
		public void AppCallbackBuildsEachReplyAndNothingIsLogged()
		{
			File.Delete(Log);
			FakeServer.InitializeEx("18088", 0, "", "", AnswerWithPath);
			FakeServer.Start();
			Assert.Equal("/hello", Ask(18088));
			Assert.False(File.Exists(Log));
		}
	}
}
