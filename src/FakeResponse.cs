using System.Text;

namespace Microsoft.WindowsMobile.Samples.FakeServer.Core
{
	/// FakeResponse can store a response for the Fake Server. This mimics what the actual server could have sent to the Agent.
	/// It can store it either as bytes or as string. If you're storing the current as string, FakeResponse internally converts
	/// it into a byte array.
	public class FakeResponse 
	{
		byte[] bytes;
		private UTF8Encoding utf8Encoding = new UTF8Encoding();
		public FakeResponse()
		{
			bytes = null;
		}
		public FakeResponse(string responseAsString)
		{
			// Throws on a null string. The text is stored as UTF-8 with no byte-order mark.
			bytes = utf8Encoding.GetBytes(responseAsString.ToCharArray());
		}
		public FakeResponse(byte[] responseAsBytes)
		{
			// The array is kept by reference, so later changes by the caller alter the reply that
			// gets sent.
			bytes = responseAsBytes;
		}
		/// <summary>
		/// Gets or Sets the current response as byte arrays.
		/// </summary>
		public byte[] Bytes
		{
			get
			{
				return bytes;
			}
			set
			{
				bytes = value;
			}
		}
		/// <summary>
		/// Sets the current response using the specified string.
		/// </summary>
		public string ResponseAsString 
		{
			set
			{
				// A null value throws here, so this cannot be used to clear the response; set
				// Bytes instead.
				bytes = utf8Encoding.GetBytes(value.ToCharArray());
			}
		}
	}
}
