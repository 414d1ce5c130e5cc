using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;

namespace OwinWebSockets
{
    /// <summary>
    /// An abstraction for the context of a <see cref="WebSocket"/>.
    /// </summary>
    internal sealed class RenveroWebSocketContext : System.Net.WebSockets.WebSocketContext
    {
        /// <summary>
        /// The code that builds the context assigns this, and WebSocket returns it unchanged, so it
        /// is null until then. Every request property above throws NotSupportedException, so
        /// callers may read only WebSocket, IsSecureConnection, IsAuthenticated and IsLocal. The
        /// last two always report false.
        /// </summary>
        internal System.Net.WebSockets.WebSocket webSocket;
        /// <summary>
        /// Defaults to false; IsSecureConnection reports only this field and never inspects the
        /// connection.
        /// </summary>
        internal bool secureConnection = false;
        /// <summary>
        /// Gets the URI requested by the client.
        /// </summary>
        public override Uri RequestUri { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Gets the HTTP headers included in the client request.
        /// </summary>
        public override System.Collections.Specialized.NameValueCollection Headers { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Gets the value of the Origin HTTP header included in the client request.
        /// </summary>
        public override string Origin { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Gets the collection of Secure WebSocket sub-protocols requested by the client.
        /// </summary>
        public override IEnumerable<string> SecWebSocketProtocols { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Gets the value of the Secure WebSocket version requested by the client.
        /// </summary>
        public override string SecWebSocketVersion { get { throw new NotSupportedException(); } }

        /// <summary>
        /// Gets the value of the Secure WebSocket key requested by the client.
        /// </summary>
        public override string SecWebSocketKey { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Gets the HTTP cookies included in the client request.
        /// </summary>
        public override System.Net.CookieCollection CookieCollection { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Gets the <see cref="T:System.Security.Principal.IPrincipal"/> instance for the user making the request.
        /// </summary>
        public override System.Security.Principal.IPrincipal User { get { throw new NotSupportedException(); } }
        /// <summary>
        /// Gets a value that indicates whether the client was authenticated.
        /// </summary>
        public override bool IsAuthenticated { get { return false; } }
        /// <summary>
        /// Gets a value that indicates whether the client connection is from the local computer.
        /// </summary>
        public override bool IsLocal { get { return false; } }
        /// <summary>
        /// Gets a value that indicates whether the client connection is secure (using Secure Sockets Layer).
        /// </summary>
        public override bool IsSecureConnection { get { return secureConnection; } }
        /// <summary>
        /// Gets the <see cref="WebSocket"/> instance for this request.
        /// </summary>
        public override WebSocket WebSocket { get { return webSocket; } }
    }
}
