namespace Camera.GstLiveStreamerAndEncoder 
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Windows.Forms;
	using Shared;

	/// <summary>
	/// event args for when the list of incoming live connections changes; carries the sample 
	/// together with the entire new list of clients.
	/// </summary>
	class IncomingLiveConnectionsChangedEventArgs : EventArgs
	{
		public IncomingLiveConnectionsChangedEventArgs (LiveConnectionsSample sample)
		{
			Sample = sample;
			// A null sample throws NullReferenceException here. ConnectedCients is the same array
			// instance as Sample.Clients, not a copy.
			ConnectedCients = sample.Clients;
		}

		public ConnectedCient [] ConnectedCients { get; private set; }
		public LiveConnectionsSample Sample { get; private set; }
	}
}
