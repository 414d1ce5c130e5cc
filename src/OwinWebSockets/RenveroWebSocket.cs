using System;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;

namespace OwinWebSockets
{

    /// <summary>
    /// A <see cref="WebSocket"/> connected to a WebSocket client.
    /// </summary>
    internal sealed class RenveroWebSocket : WebSocket
    {
        /// <summary>
        /// Every member except Abort and Dispose reads this worker, so none of them may be called
        /// after Dispose has cleared it.
        /// </summary>
        private WebSocketWorker _worker;

        /// <summary>
        /// Gets the reason why the close handshake was initiated.
        /// </summary>
        public override System.Net.WebSockets.WebSocketCloseStatus? CloseStatus { get { return null; } }
        /// <summary>
        /// Gets the description why the close handshake was initiated. The value may be <c>null</c>.
        /// </summary>
        public override string CloseStatusDescription { get { return ""; } }

        /// <summary>
        /// Gets the negotiated sub-protocol for this WebSocket. The value may be <c>null</c>.
        /// </summary>
        public override string SubProtocol { get { return ""; } }
        /// <summary>
        /// Gets the current state of the WebSocket.
        /// </summary>
        public override WebSocketState State { get { return (WebSocketState)_worker.WebSocketState; } }

        /// <summary>
        /// The worker must not be null, because State and every send, receive and close call
        /// dereference it.
        /// </summary>
        public RenveroWebSocket(WebSocketWorker worker)
        {
            _worker = worker;
        }

        /// <summary>
        /// Aborts the WebSocket connection and cancels any pending IO operations.
        /// </summary>
        public override void Abort()
        {
            Console.WriteLine("RenveroWebSocket.Abort()");
        }
        /// <summary>
        /// Performs the asynchronous close on the WebSocket which will cause
        /// a close message to be sent to the client with a close status, e.g. <see cref="WebSocketCloseStatus.NormalClosure"/>
        /// </summary>
        /// <param name="closeStatus">A status designating why the close was initiated</param>
        /// <param name="statusDescription">Optional description describing why the close was initiated</param>
        /// <param name="cancellationToken">The token to monitor cancellation requests</param>
        /// <returns>The task object representing the asynchronous operation</returns>
        public override Task CloseAsync(System.Net.WebSockets.WebSocketCloseStatus closeStatus, string statusDescription, System.Threading.CancellationToken cancellationToken)
        {
            Console.WriteLine("RenveroWebSocket.CloseAsync()");
            // The close status goes to the worker as its numeric code, e.g. NormalClosure becomes
            // 1000.
            return _worker.CloseAsync((int)closeStatus, statusDescription, cancellationToken);
        }
        /// <summary>
        /// Performs the asynchronous close on the output which will cause
        /// a close message to be sent to the client with a close status, e.g. <see cref="WebSocketCloseStatus.NormalClosure"/>.
        /// </summary>
        /// <param name="closeStatus">A status designating why the close was initiated</param>
        /// <param name="statusDescription">Optional description describing why the close was initiated</param>
        /// <param name="cancellationToken">The token to monitor cancellation requests</param>
        /// <returns>The task object representing the asynchronous operation</returns>
        public override Task CloseOutputAsync(System.Net.WebSockets.WebSocketCloseStatus closeStatus, string statusDescription, System.Threading.CancellationToken cancellationToken)
        {
            Console.WriteLine("RenveroWebSocket.CloseOutputAsync()");
            // Output-only close is not handled separately here; it takes the same path as
            // CloseAsync.
            return CloseAsync(closeStatus, statusDescription, cancellationToken);
        }

        /// <summary>
        /// This only drops the worker reference and does not close the connection itself.
        /// </summary>
        public override void Dispose()
        {
            _worker = null;
        }

        /// <summary>
        /// Performs an asynchronous receive on the WebSocket. Synchronization of messages
        /// should happen at the application layer.  It is up to the application to queue up
        /// multiple receives if necessary. The received data should check the
        /// <see cref="WebSocketReceiveResult.MessageType" /> to see if it's a text message or binary message,
        /// or if the data represents a close message (<see cref="WebSocketMessageType.Close"/>).
        /// </summary>
        /// <param name="buffer">The buffer to receive the response</param>
        /// <param name="cancellationToken">The token to monitor cancellation requests</param>
        /// <returns>The task object representing the asynchronous operation</returns>
        public async override Task<WebSocketReceiveResult> ReceiveAsync(ArraySegment<byte> buffer, System.Threading.CancellationToken cancellationToken)
        {
            // An empty buffer returns at once without calling the worker, so no frame is consumed:
            // 0 bytes, Text, not end of message.
            if (buffer.Count == 0) return new WebSocketReceiveResult(0, WebSocketMessageType.Text, false);

            // Item1 is the opcode, Item2 the end-of-message flag and Item3 the byte count, as the
            // result constructor below shows.
            var res = await _worker.ReceiveAsync(buffer, cancellationToken);
            // Any opcode other than text, binary or close throws here and faults the returned
            // task.
            var msgTypeEnum = OpCodeToEnum(res.Item1);

            return new WebSocketReceiveResult(res.Item3, msgTypeEnum, res.Item2);
        }

        /// <summary>
        /// Performs an asynchronous send on the websocket. Synchronization of messages
        /// should happen at the application layer. It is up to the application to queue up
        /// multiple sends if necessary.
        /// </summary>
        /// <param name="buffer">The buffer to send</param>
        /// <param name="messageType">Specifies whether the buffer is clear text or opaque binary data.</param>
        /// <param name="endOfMessage">The value of endOfMessage should be true if this is the final send of the message; otherwise, it is false.</param>
        /// <param name="cancellationToken">The token to monitor cancellation requests</param>
        /// <returns>The task object representing the asynchronous operation</returns>
        public override Task SendAsync(ArraySegment<byte> buffer, System.Net.WebSockets.WebSocketMessageType messageType, bool endOfMessage, System.Threading.CancellationToken cancellationToken)
        {
            // This conversion runs before any task exists, so an undefined message type throws to
            // the caller synchronously instead of returning a faulted task.
            var opCode = EnumToOpCode(messageType);
            return _worker.SendAsync(buffer, opCode, endOfMessage, cancellationToken);
        }

        /// <summary>
        /// Maps wire opcodes to message types; every other opcode throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        private static WebSocketMessageType OpCodeToEnum(int messageType)
        {
            switch (messageType)
            {
                case (int)WebSocketOpCode.TextFrame:
                    return WebSocketMessageType.Text;
                case (int)WebSocketOpCode.BinaryFrame:
                    return WebSocketMessageType.Binary;
                case (int)WebSocketOpCode.CloseFrame:
                    return WebSocketMessageType.Close;
                default:
                    throw new ArgumentOutOfRangeException("messageType", messageType, string.Empty);
            }
        }

        /// <summary>
        /// The inverse of OpCodeToEnum; both switches must list the same three types.
        /// </summary>
        private static int EnumToOpCode(WebSocketMessageType webSocketMessageType)
        {
            switch (webSocketMessageType)
            {
                case WebSocketMessageType.Text:
                    return (int)WebSocketOpCode.TextFrame;
                case WebSocketMessageType.Binary:
                    return (int)WebSocketOpCode.BinaryFrame;
                case WebSocketMessageType.Close:
                    return (int)WebSocketOpCode.CloseFrame;
                default:
                    throw new ArgumentOutOfRangeException("webSocketMessageType", webSocketMessageType, string.Empty);
            }
        }
    }//end of RenveroWebSocket
}//end of namespace
