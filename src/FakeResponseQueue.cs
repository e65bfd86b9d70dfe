using System.Collections;
namespace Microsoft.WindowsMobile.Samples.FakeServer.Core
{
	/// <summary>
	/// FakeResponse Queue implementstion. Stores the next set of responses that needs to be sent back to the Agent. If the responses
	/// run out, the server returns a default response specified by the application. Internally this class uses the FakeResponse objects.
	/// </summary>
	public class FakeResponseQueue:Queue
	{
		/// <summary>
		/// No-contructor as everything is implemented in the instance class - Queue
		/// </summary>
		public FakeResponseQueue():base()
		{}
		/// <summary>
		/// Enqueues a response. 
		/// </summary>
		/// <param name="response">FakeResponse object that is to be enqueued</param>
		public void Enqueue(FakeResponse response)
		{
			// The base Queue still accepts any object, and a non-FakeResponse added that way makes
			// the typed Dequeue cast throw.
			base.Enqueue(response);
		}
		/// <summary>
		/// Enqueues a bunch of responses in the correct order. For e.g. the first item in the set will be sent back first to the client.
		/// </summary>
		/// <param name="responses">An array of responses. Internally this will be enqueued into the queue.</param>
		public void Enqueue(FakeResponse[] responses)
		{
			// Items go in array order, so responses[0] is the first one sent. A null array throws
			// before anything is added.
			foreach (FakeResponse response in responses)
			{
				base.Enqueue(response);
			}
		}
		/// <summary>
		/// Removes the response from the queue and gets it.
		/// </summary>
		/// <returns>Returns a FakeResponse object</returns>
		public new FakeResponse Dequeue()
		{
			// Casts what the untyped base queue stored. Throws InvalidOperationException on an
			// empty queue, so callers check Count first.
			return (FakeResponse)base.Dequeue();
		}
		/// <summary>
		/// Returns the next FakeResponse in the queue, but does not remove it.
		/// </summary>
		/// <returns>Returns a FakeResponse object.</returns>
		public new FakeResponse Peek()
		{
			// Like Dequeue, it throws on an empty queue and does not remove the item.
			return (FakeResponse) base.Peek();
		}
	}
}
