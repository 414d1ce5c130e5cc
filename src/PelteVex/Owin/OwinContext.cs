/*
 * Holds one request's OWIN environment as a dictionary with case-sensitive keys, already holding
 * the version, the cancellation token and two header dictionaries when constructed. Typed
 * properties read and write the standard keys, while Set and the indexer reach any other key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PelteVex.Owin
{
	/// <summary>
	/// The OWIN environment dictionary of one request.
	/// </summary>
	internal sealed class OwinContext : Dictionary<string, object>
	{
		/// <summary>
		/// The ordinal comparer makes keys case-sensitive, so "owin.version" would be a separate
		/// entry from "owin.Version".
		/// </summary>
		public OwinContext(string owinVersion, CancellationToken callCancelled) : base(StringComparer.Ordinal)
		{
			this["owin.Version"] = owinVersion;
			this["owin.CallCancelled"] = callCancelled;
			this["owin.RequestHeaders"] = new HeaderDictionary();
			this["owin.ResponseHeaders"] = new HeaderDictionary();
		}

		public void Set(string key, object value)
		{
			this[key] = value;
		}

		/// <summary>
		/// Both casts assume the header entries are never replaced; putting another type under
		/// these keys through Set makes the getters throw InvalidCastException.
		/// </summary>
		public HeaderDictionary RequestHeaders => (HeaderDictionary)this["owin.RequestHeaders"];
		public HeaderDictionary ResponseHeaders => (HeaderDictionary)this["owin.ResponseHeaders"];

		public Stream RequestBody {
			// Gives null both when the key is missing and when it holds something that is not a
			// Stream.
			get => TryGetValue("owin.RequestBody", out object v) ? v as Stream : null;
			set => this["owin.RequestBody"] = value;
		}

		public Stream ResponseBody {
			get => TryGetValue("owin.ResponseBody", out object v) ? v as Stream : null;
			set => this["owin.ResponseBody"] = value;
		}
	}
}
