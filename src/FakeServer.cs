using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO;

namespace Microsoft.WindowsMobile.Samples.FakeServer.Core
{
	/// <summary>
	/// A lot of applications that are based on a Client-Server architecture need such a fake server framework installed to validate their client
	/// applications. Effectively it can be used for simple - 5 clients - to pretty bulky loads - 100 simultaneous devices pounding the infrastructure.
	/// The only requirement is that the test application must be able to handle massive load of data. 
	/// There are quite a few ways one can do this - or stress tests like this. From simple ones like writing a few scripts to send code over
	/// the HTTP protocol, to more pernicious ways like writing own HTTP servers or installing IIS, one can effectively stress an application to 
	/// high extents. Another easy method would be to download a small, public webserver like Apache and use that as a test-infrastrcture. 
	/// All of these methods are applicable in differing circumstances, but for Smartphone developers,
	/// there is a chance that the application might use SSL or other TCP ports to send across data. This is where this tool comes in handy.
	/// The Fake Server can be easily utilized as a drop-in replacement for your servers and can host
	/// responses from these servers for your device applications to test against. 
	/// This framework provides responses immediately once requests are made by the clients and also supports SSL, 
	/// which is typically a complex server to set up. The Framework cannot emulate a network dropout or request corruption as of now.
	/// 
	/// This is the primary class that contains all the functions that can be used with the FakeServer.
	/// To begin, you need to initialize the server and then make calls to setup the queue of responses that the server 
	/// must provide to the clients. Then, if in SSL mode, select the certificate you need to use and use the "Start" method
	/// to start listening for connections
	/// </summary>
	public class FakeServer
	{

		#region FakeServer Properties

		/// <summary>
		/// ResponseQueue contains the queue of responses for the FakeServer to return. This is the queue of responses that are sent back when a client
		/// sends requests.
		/// </summary>
		public static FakeResponseQueue ResponseQueue
		{
			get
			{
				// Throws until Initialize or InitializeEx has created the queue.
				if (null==queue)
					throw new System.ArgumentException("Server not initialized");
				return queue;
			}
		}

		/// <summary>
		/// DefaultResponses is the queue of responses to return when the number of responses goes beyond the number of responses that the server 
		/// is set up to return.
		/// To avoid a run-time error, it is suggested that you always set up a default response using this method until and unless you are sure 
		/// that the queue of responses set above will always exceed the number of responses needed. 
		/// Default responses are returned from the first to the last in the collection in a circular manner. After index of last reponse is reached , it ll point to first default response.
		/// So,one cannot control which default response needs to be sent next.
		/// </summary>
		public static FakeResponseCollection DefaultResponses
		{
			get
			{
				// Throws until Initialize or InitializeEx has created the collection. Assigning
				// null through the setter brings back the same exception.
				if (null == defaultResponses)
					throw new System.ArgumentException("Server not initialized");
				return defaultResponses;
			}
			set
			{
				defaultResponses = value;
			}
		}
		#endregion
		#region Private data members
		static FakeResponseQueue queue = null;
		static FakeResponseCollection defaultResponses = null;
		static int currDefaultIndex = 0;
		static bool callbackProvided = false;
		static FakeServerRequestCallback g_AppCallBack = null;
		static FakeServerRequestCallback g_fakeServerRequestCallback = null;
		#endregion
		#region Native methods
		[DllImport("FakeServer.dll", SetLastError=true)]
		private static extern int InitServer(FakeServerRequestCallback pfnRequestCallback, string pbPortNum, int fSecure, string pbCertPath, string pbCertPwd);
		[DllImport("FakeServer.dll", SetLastError=true)]
		private static extern int StartServer();
		[DllImport("FakeServer.dll", SetLastError=true)]
		private static extern int StopServer();
		#endregion

		#region Constructor
		// Constructor should be private as it does not make sense to create objects of this class. We need just one server, right?
		private FakeServer()
		{}
		#endregion

		#region Public methods
		/// <summary>
		/// Initialize - Initializes the server to accept requests on the default HTTP port - If this method is used FakeServer sets up the 
		/// server on port 80. If you need to change the port the port use the InitializeEx() method.
		/// </summary>
		/// <returns>int - Always returns 0.</returns>
		public static int Initialize()
		{
			// The port is passed as a string, and SSL is off with empty certificate path and
			// password.
			String pbPortNum = "80";
			
			// Create the response queues
			queue = new FakeResponseQueue();

			// Create the default response queue
			defaultResponses = new FakeResponseCollection();

			// The delegate is kept in a static field so the garbage collector cannot reclaim it
			// while native code still holds the function pointer; a delegate created inline would
			// be collected and the native call-back would crash.
			g_fakeServerRequestCallback = new FakeServerRequestCallback(fakerequestCallback);
			// The native return value is ignored, so a failed initialization still returns 0.
			InitServer(g_fakeServerRequestCallback, pbPortNum, 0, "","");
		
			return 0;
		}
		/// <summary>
		/// InitializeEx - Initializes the server to accept requests on the specified port.
		/// </summary>
		/// <param name="pbPortNum">port number on which the server listens for requests</param>
		/// <param name="fSecure">flag denoting if it is to listen in fSecure mode</param>
		/// <param name="pbCertPath">path of the certificate</param>
		/// <param name="pbCertPwd">password of the certificate</param>
		/// <param name="pfnRequestCallback"> object of type FakeServerRequestCallback</param>
		/// <returns>int - Always returns 0.</returns>
		public static int InitializeEx(string pbPortNum, int fSecure, 
			string pbCertPath, string pbCertPwd, FakeServerRequestCallback pfnRequestCallback)
		{
			// The native server always calls the internal wrapper rather than the caller's
			// delegate, so the wrapper decides between the queue, the defaults and the application
			// callback, and the wrapper stays rooted in a static field.
			g_fakeServerRequestCallback = new FakeServerRequestCallback(fakerequestCallback);
			if (null != pfnRequestCallback)
			{
				callbackProvided = true;
				// A null callback leaves any earlier callback and flag in place, so a later call
				// to InitializeEx does not clear them.
				g_AppCallBack = pfnRequestCallback;
			}
			// Create the response queues
			queue = new FakeResponseQueue();
			// Create the default response queue
			defaultResponses = new FakeResponseCollection();
			InitServer(g_fakeServerRequestCallback, pbPortNum, fSecure, pbCertPath, pbCertPwd);
			return 0;
		}
		/// <summary>
		/// Start - Starts the FakeServer based on the information provided to it during the call to Initialize() earlier. 
		/// This method should be called after the application calls Initialize() or InitializeEx() method to start listening for requests.
		/// </summary>
		/// <returns>int - Always returns 0.</returns>
		public static int Start()
		{
			// Without a callback, an empty queue falls back to the defaults, so at least one
			// default must exist before starting or the first such request would divide by zero.
			if (! ((callbackProvided) || (0 != defaultResponses.Count) ))
				throw new System.ArgumentException("Please provide atleast one default response to the fake server!");
			// The native return value is ignored, so Start reports 0 even if listening fails.
			StartServer();
			return 0;
		}
		/// <summary>
		/// Stop - Stops listening for requests and stops the server.
		/// </summary>
		/// <returns>int - Always returns 0.</returns>
		public static int Stop()
		{
			StopServer();
			return 0;
		}
		#endregion

		#region Static private methods
		/// <summary>
		/// gets hit when data is to be recieved from the FakeServer
		/// </summary>
		/// <param name="pbRequest">IntPtr object coming in the request</param>
		/// <param name="cbRequest">length of the input data</param>
		/// <param name="pbResponse">IntPtr object to be filled with the required data</param>
		/// <param name="cbResponse">length of the output data</param>
		/// <returns>int - Always returns 0.</returns>
		private static int fakerequestCallback( IntPtr   pbRequest,  int   cbRequest,  ref IntPtr   pbResponse,  ref int   cbResponse)
		{
			/*
			 * follows the following logic
			 * 1. if no app callback is specified, takes responses from the Queue, 
			 * if queue is empty responds with default response.
			 * 2. otherwise the app callback sets up the response
			 * 1. and 2. are mutually exclusive
			 * 
			*/
			if (null == g_AppCallBack)
			{
				FakeResponse cFakeResponse = null;

				if (queue.Count <= 0)
				{
                    Debug.WriteLine("Queue is empty, Sending default response " + currDefaultIndex);
                    // Default replies are used round-robin: with 3 defaults, the 5th empty-queue
                    // request sends index 4 % 3 = 1. The counter only grows and is never reset,
                    // and a zero count here throws on the modulo.
                    cFakeResponse = defaultResponses.At(currDefaultIndex % defaultResponses.Count);
                    currDefaultIndex++;
                }
				else
				{
					// We have some responses to send back on the queue!
					// Remove if from the queue and send back.
					cFakeResponse = queue.Dequeue();
				}

				// A response whose Bytes is null fails here, so every queued or default response
				// must carry a byte array.
				cbResponse = cFakeResponse.Bytes.Length;
				// The reply buffer is allocated with CoTaskMem so the native side can take
				// ownership of it and free it after sending.
				pbResponse = Marshal.AllocCoTaskMem( cbResponse );
				Marshal.Copy( cFakeResponse.Bytes, 0, pbResponse, cbResponse);

				// Log
				Byte[] buff = new Byte[cbRequest];
				Marshal.Copy(pbRequest, buff, 0, cbRequest);

				// The log file is opened in append mode and closed on every request, so all runs
				// accumulate in one file in the working directory.
				BinaryWriter bw = new BinaryWriter(new FileStream("fakeserverlog.txt", FileMode.Append));

				// BinaryWriter writes strings with a length prefix and byte arrays raw, so the log
				// is not plain text.
				bw.Write("-------- " + DateTime.Now.ToString() + " --------");
				bw.Write("-------- REQUEST --------");
				bw.Write(buff);
				bw.Write("-------- " + DateTime.Now.ToString() + " --------");
				bw.Write("-------- RESPONSE --------");
				bw.Write(cFakeResponse.Bytes);

				bw.Close();
				// End Log
			}
			else
			{
				// An application callback takes over completely: it must set pbResponse and
				// cbResponse itself, and nothing is queued or logged.
				g_AppCallBack(pbRequest, cbRequest, ref pbResponse, ref cbResponse);	
			}
			return 0;
		}
		#endregion
	}

}
