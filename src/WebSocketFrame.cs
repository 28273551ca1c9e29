/*
 * Encodes and decodes single WebSocket frames on the server side. Frame.fromStream reads a client
 * frame in order: the two header bytes, an optional extended length, an optional mask key and then
 * the payload. It records the outcome in the frame's ParserState instead of throwing. ToBytes
 * writes an unmasked frame for a reply. ParserState is a tagged union: the done and incomplete
 * cases are shared instances, and ERROR carries a message. ReadExactly reports an early end of
 * stream as null, and fromStream then returns with the state still incomplete.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class WebSocketFrame
{
    /// <summary>
    /// The parser's outcome for one frame: done, an error with its message, or not yet done when
    /// the stream ended before the frame did.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.SumType)]
    [Serializable]
    public class ParserState
    {
        public static class Tags
        {
            public const int PARSE_MESSAGE_DONE = 0;
            public const int ERROR = 1;
            public const int PARSE_INCOMPLETE = 2;
        }

        /// <summary>
        /// Each case without data has one shared instance, and callers tell the cases apart by Tag.
        /// </summary>
        internal static readonly ParserState _unique_PARSE_MESSAGE_DONE = new ParserState(Tags.PARSE_MESSAGE_DONE);
        internal static readonly ParserState _unique_PARSE_INCOMPLETE = new ParserState(Tags.PARSE_INCOMPLETE);

        internal readonly int _tag;

        internal ParserState(int tag)
        {
            this._tag = tag;
        }

        public int Tag
        {
            get
            {
                return this._tag;
            }
        }

        [Serializable]
        public class ERROR : ParserState
        {
            /// <summary>
            /// The message describing what made the frame invalid, for example the undefined opcode
            /// number.
            /// </summary>
            internal readonly string item;

            internal ERROR(string item) : base(Tags.ERROR)
            {
                this.item = item;
            }
        }
    }

    [Serializable]
    public class Frame
    {
        /// <summary>
        /// The defaults describe a final, empty frame that has not been parsed. A frame built with
        /// the parameterless constructor and never read reports PARSE_INCOMPLETE, and its opcode is
        /// 0, CONTINUATION, until it is set.
        /// </summary>
        internal bool fin = true;
        internal Common.WebSocketOpcode opcode;
        internal byte[] payload = new byte[0];
        internal ParserState state = ParserState._unique_PARSE_INCOMPLETE;

        public bool Fin
        {
            get { return this.fin; }
            set { this.fin = value; }
        }

        public Common.WebSocketOpcode Opcode
        {
            get { return this.opcode; }
            set { this.opcode = value; }
        }

        public byte[] BinaryPayload
        {
            get { return this.payload; }
            set { this.payload = value; }
        }

        public Frame()
        {
        }

        /// <summary>
        /// A reply always becomes one final text frame holding the UTF-8 bytes of the reply's
        /// ToString.
        /// </summary>
        public Frame(JsonTypes.LunaReply reply)
        {
            this.opcode = Common.WebSocketOpcode.TEXT_FRAME;
            this.payload = new UTF8Encoding(false).GetBytes(reply.ToString());
        }

        public ParserState State()
        {
            return this.state;
        }

        /// <summary>
        /// The frame as the server sends it: unmasked, with the shortest of the three length forms.
        /// </summary>
        public byte[] ToBytes()
        {
            MemoryStream ms = new MemoryStream();
            // The FIN bit 0x80 is combined with the opcode, and the reserved bits stay zero. For
            // example, a final text frame starts with 0x81.
            ms.WriteByte((byte)((this.fin ? 0x80 : 0) | (int)this.opcode));
            long length = this.payload.LongLength;
            // Lengths up to 125 fit in the 7-bit field. Lengths up to 65535 use the marker 126 and
            // then two big-endian bytes, so 300 gives 126, 1, 44. Larger lengths use 127 and eight
            // big-endian bytes, so 70000 gives 127, 0, 0, 0, 0, 0, 1, 17, 112.
            if (length < 126L)
            {
                // The mask bit is never set here, because the server's frames carry no mask key.
                ms.WriteByte((byte)length);
            }
            else if (length <= 0xFFFFL)
            {
                ms.WriteByte(126);
                ms.WriteByte((byte)(length >> 8));
                ms.WriteByte((byte)length);
            }
            else
            {
                ms.WriteByte(127);
                for (int i = 7; i >= 0; i--)
                {
                    ms.WriteByte((byte)(length >> (8 * i)));
                }
            }
            ms.Write(this.payload, 0, this.payload.Length);
            return ms.ToArray();
        }

        /// <summary>
        /// Reads one frame as a client sends it. State() tells the outcome; when the stream ends
        /// first, the state stays PARSE_INCOMPLETE.
        /// </summary>
        public void fromStream(NetworkStream stream)
        {
            byte[] head = Frame.ReadExactly(stream, 2);
            if (head == null)
                return;
            this.fin = (head[0] & 0x80) != 0;
            // Only the low four bits form the opcode. The reserved bits 0x70 are ignored.
            int op = head[0] & 0x0F;
            if (!Enum.IsDefined(typeof(Common.WebSocketOpcode), op))
            {
                // Returns without reading the rest of the frame, so the stream is left in the
                // middle of that frame.
                this.state = new ParserState.ERROR("未定义的Opcode: " + op.ToString());
                return;
            }
            this.opcode = (Common.WebSocketOpcode)op;
            bool masked = (head[1] & 0x80) != 0;
            // 126 and 127 are not lengths but markers for the 2-byte and 8-byte forms read next.
            long length = head[1] & 0x7F;
            int extended = length == 126L ? 2 : (length == 127L ? 8 : 0);
            if (extended > 0)
            {
                byte[] ext = Frame.ReadExactly(stream, extended);
                if (ext == null)
                    return;
                length = 0L;
                for (int i = 0; i < extended; i++)
                {
                    // Builds the length big-endian. The bytes 1 and 44 give 1 * 256 + 44 = 300.
                    length = (length << 8) | ext[i];
                }
            }
            // A frame without the mask bit is accepted and read without a key.
            byte[] mask = masked ? Frame.ReadExactly(stream, 4) : null;
            if (masked && mask == null)
                return;
            byte[] data = Frame.ReadExactly(stream, (int)length);
            if (data == null)
                return;
            if (masked)
            {
                for (int i = 0; i < data.Length; i++)
                {
                    // XOR with the key byte at position i % 4 undoes the client's masking, since
                    // the same operation both masks and unmasks.
                    data[i] = (byte)(data[i] ^ mask[i % 4]);
                }
            }
            this.payload = data;
            // Only reached after the whole payload has arrived, so DONE always comes with a
            // complete payload.
            this.state = ParserState._unique_PARSE_MESSAGE_DONE;
        }

        /// <summary>
        /// Returns null when the stream ends before count bytes have arrived.
        /// </summary>
        internal static byte[] ReadExactly(NetworkStream stream, int count)
        {
            // A count of 0 returns an empty array without reading, so a zero-length payload is not
            // mistaken for an ended stream.
            byte[] buf = new byte[count];
            int read = 0;
            while (read < count)
            {
                // Read may return fewer bytes than asked for, so the loop continues. It returns 0
                // only when the peer has closed its sending side.
                int n = stream.Read(buf, read, count - read);
                if (n == 0)
                    return null;
                read += n;
            }
            return buf;
        }

        public static string Dump(Frame f)
        {
            // The payload is shown as dash-separated hex bytes.
            return "Fin: " + f.Fin.ToString() + ", Opcode: " + f.Opcode.ToString() + ", 长度: " + f.BinaryPayload.Length.ToString() + ", Payload: " + BitConverter.ToString(f.BinaryPayload);
        }
    }
}
