using System;
namespace Microsoft.WindowsMobile.Samples.FakeServer.Core
{
    /// <summary>
    /// FakeServerRequestCallback - Delegate for callback to receive the input and provide response
    /// </summary>
    /// <param name="pbRequest">IntPtr to the input request data</param>
    /// <param name="cbRequest">length of the input data</param>
    /// <param name="pbResponse">IntPtr object containing response data</param>
    /// <param name="cbResponse">length of the output data</param>
    /// <returns>int 1/0 </returns>
    public delegate int FakeServerRequestCallback(IntPtr pbRequest, int cbRequest, ref IntPtr pbResponse, ref int cbResponse);
}
