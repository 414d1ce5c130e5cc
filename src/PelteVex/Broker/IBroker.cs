namespace PelteVex.Broker
{
	/// <summary>
	/// The worker's side, called back from the site's ASP.NET application domain.
	/// </summary>
	internal interface IBroker
	{
		void ApplicationUnloaded ();
	}
}
