using System;
using System.Security.Permissions;

using System.Runtime.Remoting.Lifetime;

using AlmeLio.Sockets;
using PelteVex.Common;

namespace PelteVex.Broker
{
	// Instantiated in ASP.NET app domains, serves as a proxy to communicate backwards to dispatcher domain
	[SecurityPermission (SecurityAction.Demand , Infrastructure = true)]
	internal class AspEngineBroker : MarshalByRefObject, IBroker
	{
		Action _onAppUnloaded = null;

		/// <summary>
		/// Returning null gives the remoting lease no expiry, so the proxy is not collected while
		/// the domain lives.
		/// </summary>
		public override object InitializeLifetimeService ()
		{
			return null;
		}

		public AspEngineBroker (Action onunload)
		{
			_onAppUnloaded = onunload;
		}

		/// <summary>
		/// The callback runs at most once; later calls do nothing.
		/// </summary>
		public void ApplicationUnloaded ()
		{
			if (_onAppUnloaded == null) return;
			_onAppUnloaded ();
			_onAppUnloaded = null;
		}
	}
}
