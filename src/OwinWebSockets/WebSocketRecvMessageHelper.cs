/*
 * Reassembles WebSocket frames from raw socket reads into a queue of MessageFrame objects.
 * ParseInputData decodes one frame's header, extended length, optional mask and body per call,
 * unmasks the body, queues it, then recurses over any bytes that are left. When a frame is
 * incomplete, the remaining bytes are kept in _lastBuffer and joined in front of the next call's
 * input, so reads must be passed in arrival order. Consumers take frames with GetOne, can push one
 * back to the front with InsertFirst, and AddClosePack queues a synthetic close frame. CloseTag
 * and IsDataTooLong report conditions raised while parsing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelvaBex;

namespace OwinWebSockets
{
    internal sealed class WebSocketRecvMessageHelper
    {
        /// <summary>
        /// One decoded frame: the unmasked payload, its length, the final-fragment flag taken from
        /// the header's top nibble, and the raw opcode from its low nibble.
        /// </summary>
        public class MessageFrame
        {
            public byte[] Body;
            public int Size;
            public bool EndOfMsg;
            public int MsgType;
        }

        /// <summary>
        /// Upper limit of 4 MiB, checked only for frames that use the 64-bit extended length form.
        /// </summary>
        const int _FRAME_LENGTH_MAX = 1024 * 1024 * 4;

        private readonly Queue<MessageFrame> _messageFrames = new Queue<MessageFrame>();
        /// <summary>
        /// Puts a frame ahead of everything already queued by copying the queue out, clearing it,
        /// and enqueueing the new frame followed by the old contents; inserting X into [A, B] gives
        /// [X, A, B].
        /// </summary>
        public void InsertFirst(MessageFrame frame)
        {
            lock (_messageFrames)
            {
                if (_messageFrames.Count < 1)
                {
                    _messageFrames.Enqueue(frame);
                    return;
                }

                var tmp = _messageFrames.ToArray();
                _messageFrames.Clear();
                _messageFrames.Enqueue(frame);
                foreach (var f in tmp)
                {
                    _messageFrames.Enqueue(f);
                }
            }//end of lock
        }

        public MessageFrame GetOne()
        {
            lock (_messageFrames)
            {
                // Returns null rather than throwing when no frame is waiting.
                if (_messageFrames.Count < 1) return null;
                return _messageFrames.Dequeue();
            }
        }

        public void AddClosePack()
        {
            // Only the first call queues a close frame; later calls, or calls made after parsing
            // has already set CloseTag, add nothing.
            if (CloseTag) return;
            CloseTag = true;
            lock (_messageFrames)
                _messageFrames.Enqueue(new MessageFrame() { Body = null, EndOfMsg = true, MsgType = (int)WebSocketOpCode.CloseFrame, Size = 0 });
        }

        public bool CloseTag { get; private set; }
        public bool IsDataTooLong { get; private set; }

        byte[] _lastBuffer = null;
        public void ParseInputData(byte[] bytes, int offset, int size)
        {
            // Bytes held back from an incomplete frame on the previous call are joined in front of
            // the new data, and parsing restarts at offset 0 of the combined array.
            if (_lastBuffer != null)
            {
                var tmp = new byte[_lastBuffer.Length + size];
                Buffer.BlockCopy(_lastBuffer, 0, tmp, 0, _lastBuffer.Length);
                Buffer.BlockCopy(bytes, offset, tmp, _lastBuffer.Length, size);

                bytes = tmp;
                _lastBuffer = null;

                offset = 0;
                size = tmp.Length;
            }

            // Fewer than two bytes cannot hold the fixed frame header, so they are stored for the
            // next call.
            if (size < 2)
            {
                SaveToTmpBuffer(bytes, offset, size);
                return;
            }

            // Input over 8 MiB in one call, held-back bytes included, is rejected with an
            // exception.
            if (size > (1024 * 1024 * 8))
            {
                Console.WriteLine("WebSocket Error: Recvive Data Too Long...");
                throw new Exception("WebSocket Error: Recvive Data Too Long...");
            }

            int pos = offset;

            // The top nibble holds the FIN bit and three reserved bits; only 8 (FIN set) or 0
            // (more fragments follow) is accepted, and anything else marks the connection for
            // closing and drops this input.
            int header = bytes[offset] >> 4;
            if (header != 8 && header != 0)
            {
                CloseTag = true;
                return;
            }

            // For a first byte of 0x81 the top nibble is 8, so endOfMsg is true, and the low
            // nibble gives opcode 1.
            bool endOfMsg = (header == 8);
            int msgType = (bytes[pos] & 0xf);
            pos++;

            //Next byte
            bool hasMask = (bytes[pos] >> 7) > 0;
            // The low seven bits are the payload length itself, or 126 or 127 to signal that a
            // 16-bit or 64-bit extended length follows.
            ushort size1 = (ushort)(bytes[pos] & 0x7F);
            pos++;

            //Recv more data
            ulong sizeOfData = 0;
            if (size1 < 126)
            {
                sizeOfData = (ulong)size1;
            }
            else if (size1 == 126)
            {
                // When the extended length has not fully arrived, the whole frame from its first
                // byte is kept so it can be parsed again later.
                if (DataFreeCount(offset, size, pos) < 2)
                {
                    SaveToTmpBuffer(bytes, offset, size);
                    return;
                }
                //size2
                sizeOfData = (ulong)((bytes[pos] << 8) + bytes[pos + 1]);
                pos += 2;
            }
            else if (size1 == 127)
            {
                if (DataFreeCount(offset, size, pos) < 8)
                {
                    SaveToTmpBuffer(bytes, offset, size);
                    return;
                }
                // The eight bytes after the length marker form the 64-bit payload length.
                sizeOfData = NetBytesToLong(bytes, pos);
                pos += 8;

                Console.WriteLine("* OwinWebSockets.WebSocketRecvMessageHelper: Frame Body Size:{0}byts!", sizeOfData);

                // A 64-bit length above _FRAME_LENGTH_MAX sets IsDataTooLong before throwing, so
                // callers can tell this failure from others.
                if (sizeOfData > _FRAME_LENGTH_MAX)
                {
                    IsDataTooLong = true;
                    throw new Exception("The WebSocket frame length is too large!");
                }
            }
            else
            {
                CloseTag = true;

                new Exception("WebSockt Frame Body Size Error....");
                return;
            }

            byte[] maskbyt = null;
            if (hasMask)
            {
                if (DataFreeCount(offset, size, pos) < 4)
                {
                    SaveToTmpBuffer(bytes, offset, size);
                    return;
                }
                maskbyt = new byte[4];
                Buffer.BlockCopy(bytes, pos, maskbyt, 0, 4);
                pos += 4;
            }

            // The body is complete only when at least sizeOfData bytes remain; otherwise the frame
            // is kept whole, header included, and parsed from scratch on the next call.
            if (DataFreeCount(offset, size, pos) < (long)sizeOfData)
            {
                SaveToTmpBuffer(bytes, offset, size);
                return;
            }

            var body = new byte[sizeOfData];
            Buffer.BlockCopy(bytes, pos, body, 0, (int)sizeOfData);
            pos += (int)sizeOfData;
            // Each byte is XORed with the mask byte at i % 4; a frame 0x81 0x85 has its mask bit
            // set with length 5, so it occupies 2 + 4 + 5 = 11 bytes.
            if (hasMask)
            {
                for (int i = 0; i < body.Length; ++i)
                {
                    body[i] = (byte)(body[i] ^ maskbyt[i % 4]);
                }
            }

            // A received close frame is still queued below so the reader sees it, while CloseTag
            // records that the peer asked to close.
            if (msgType == (int)WebSocketOpCode.CloseFrame)
            {
                CloseTag = true;
            }

            // A ping is queued like the other frames, for the reader to answer with a pong.
            if (msgType != (int)WebSocketOpCode.PongFrame)
            {
                lock (_messageFrames)
                {
                    var frame = new MessageFrame()
                    {
                        Body = body,
                        EndOfMsg = endOfMsg,
                        Size = (int)sizeOfData,
                        MsgType = msgType
                    };
                    _messageFrames.Enqueue(frame);
                }
            }

            // Any bytes after this frame belong to further frames and are parsed by a recursive
            // call that starts at pos.
            var free = DataFreeCount(offset, size, pos);
            if (free > 0)
                Console.WriteLine("WebSocketRecvMessageHelper.cs/AddData:  Free: {0}, lastType4:{1}", free, header.ToString("x2"));

            if (free < 1) return;

            ParseInputData(bytes, pos, free);
        }


        /// <summary>
        /// Copies the unconsumed bytes into a new array and replaces any earlier saved data;
        /// callers pass the frame's start, so the frame is parsed again in full.
        /// </summary>
        private void SaveToTmpBuffer(byte[] data, int offset, int size)
        {
            _lastBuffer = new byte[size];
            Buffer.BlockCopy(data, offset, _lastBuffer, 0, size);
        }

        /// <summary>
        /// Counts the bytes still available from pos to the end of the window; for offset 10, size
        /// 20 and pos 14 the result is 16.
        /// </summary>
        private static int DataFreeCount(int offset, int size, int pos)
        {
            return offset + size - pos;
        }

        /// <summary>
        /// Reads eight bytes at offset as a native ulong through a pinned pointer and passes them
        /// to RenveroFuncs.ULongSwap to obtain the length value.
        /// </summary>
        private static unsafe ulong NetBytesToLong(byte[] src, int offset)
        {
            fixed (byte* psrc = src)
            {
                var ret = *(ulong*)(psrc + offset);
                return RenveroFuncs.ULongSwap(ret);
            }//end of unsafe
        }
    }//end of helper
}
