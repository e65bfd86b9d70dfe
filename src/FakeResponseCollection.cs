using System;
using System.Collections;
namespace Microsoft.WindowsMobile.Samples.FakeServer.Core
{
	/// <summary>
	/// FakeResponseCollection implements a collection of FakeResponse objects. The server uses it to hold the default responses
	/// that are returned when the response queue is empty.
	/// </summary>
	public class FakeResponseCollection :CollectionBase
	{
		/// <summary>
		/// Add - Adds a FakeResponse object to the collection.
		/// </summary>
		/// <param name="response">FakeResponse object that is to be added to the collection.</param>
		public void Add(FakeResponse response)
		{
			List.Add(response);
		}
		/// <summary>
		/// Add - Adds an array of FakeResponse objects to the collection in the same order.
		/// </summary>
		/// <param name="responses">Array of FakeResponse objectsthat is to be added to the collection.</param>
		public void Add(FakeResponse[] responses)
		{
			// Insertion order is kept, and that is the round-robin order the server uses for
			// default replies.
			foreach (FakeResponse r in responses)
				List.Add(r);
		}
		/// <summary>
		/// Remove - Removes a FakeResponse object from the collection.
		/// </summary>
		/// <param name="value">FakeResponse object that is to be removed from the collection.</param>
		public void Remove(FakeResponse value)
		{
			// Removal is by reference equality, and only the first match is removed. A missing
			// item throws ArgumentException.
			List.Remove(value);
		}
		/// <summary>
		/// At - lets you access a certain response in the collection.
		/// </summary>
		/// <param name="index">Integer index to the collection</param>
		/// <returns>FakeResponse object at the specified index</returns>
		public FakeResponse At(int index)
		{
			// The index must lie within 0..Count-1 or ArgumentOutOfRangeException is thrown. The
			// server keeps it in range with a modulo over Count.
			return (FakeResponse)List[index];
		}
	}
}
