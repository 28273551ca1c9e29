/*
 * Serves one WebSocket client connection per WebSocketHandler. Start reads frames from the
 * NetworkStream in a blocking loop and answers close, ping and pong itself. It queues every other
 * frame in a FrameBuffer until a frame with Fin set arrives, then merges the queued frames into
 * one. ProcessFrame decodes a merged text frame as a JSON LunaCommand. ProcessCommand answers
 * "list" and "auth" directly and turns the comment actions into static events that carry the
 * handler, so subscribers can reply on the same connection. The events are shared by all handlers.
 */
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

public static partial class WebSocket
{
    /// <summary>
    /// The challenge of the 202 reply to "auth", made once when the program starts.
    /// </summary>
    public static readonly string AuthStr = Guid.NewGuid().ToString("N");

    [Serializable]
    public class FrameBuffer
    {
        /// <summary>
        /// Holds received data frames in arrival order until one with Fin set completes a message.
        /// </summary>
        internal Queue<WebSocketFrame.Frame> _q;

        /// <summary>
        /// Returns the index of the first frame with Fin set, taken from a snapshot of the queue.
        /// For frames [no Fin, no Fin, Fin] it returns Some 2. ArrayModule.FindIndex throws when
        /// nothing matches, so an empty or unfinished queue ends in the catch, where null is the F#
        /// None.
        /// </summary>
        public FSharpOption<int> Ready()
        {
            FSharpOption<int> result;
            try
            {
                result = FSharpOption<int>.Some(ArrayModule.FindIndex<WebSocketFrame.Frame>(FSharpFunc<WebSocketFrame.Frame, bool>.FromConverter(f => f.Fin), this._q.ToArray()));
            }
            catch (Exception) { result = null; }
            return result;
        }

        /// <summary>
        /// Only text, binary and continuation frames are logged; any other opcode is queued
        /// silently.
        /// </summary>
        public void Enqueue(WebSocketFrame.Frame i)
        {
            this._q.Enqueue(i);
            switch (i.Opcode)
            {
                case Common.WebSocketOpcode.BINARY_FRAME:
                    Common.Log(Common.LogLevel.Warning, "接收到Binary Frame消息, 长度：" + i.BinaryPayload.Length.ToString());
                    break;

                case Common.WebSocketOpcode.TEXT_FRAME:
                    Common.Log(Common.LogLevel.Message, "接收到Text Frame消息, 长度：" + i.BinaryPayload.Length.ToString());
                    break;

                case Common.WebSocketOpcode.CONTINUATION:
                    Common.Log(Common.LogLevel.Message, "接收到Continuation消息, 长度：" + i.BinaryPayload.Length.ToString());
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Removes Ready()+1 frames and joins their payloads in order. The opcode comes from the
        /// first frame, because later fragments carry CONTINUATION. For example, fragments of 4, 4
        /// and 2 bytes become one 10-byte frame.
        /// </summary>
        public WebSocketFrame.Frame Dequeue()
        {
            FSharpOption<int> ready = this.Ready();
            if (FSharpOption<int>.get_IsNone(ready))
            {
                // Raise throws here, so ready.Value below is never read from None.
                Operators.Raise<Unit>(new Exception("分帧传输尚未完成"));
            }
            WebSocketFrame.Frame[] frames = new WebSocketFrame.Frame[ready.Value + 1];
            for (int i = 0; i <= ready.Value; i++)
            {
                frames[i] = this._q.Dequeue();
            }
            byte[] payload = frames.SelectMany(f => f.BinaryPayload).ToArray();
            WebSocketFrame.Frame frame = new WebSocketFrame.Frame();
            frame.Opcode = frames[0].Opcode;
            frame.BinaryPayload = payload;
            return frame;
        }
    }

    //WebSocketHandler处理单个Socket
    [Serializable]
    public class WebSocketHandler : IDisposable
    {
        /// <summary>
        /// These events are static, so every handler's commands reach the same subscribers. The
        /// tuple's first item identifies which connection sent the command.
        /// </summary>
        internal static FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>> eCmtPost = new FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>>();
        internal static FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>> eCmtDelete = new FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>>();
        internal static FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>> eCmtLock = new FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>>();
        internal static FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>> eCmtUnlock = new FSharpEvent<Tuple<WebSocketHandler, JsonTypes.LunaComment>>();
        public static IEvent<FSharpHandler<Tuple<WebSocketHandler, JsonTypes.LunaComment>>, Tuple<WebSocketHandler, JsonTypes.LunaComment>> CmtPostEvent
        { get { return eCmtPost.Publish; } }
        public static IEvent<FSharpHandler<Tuple<WebSocketHandler, JsonTypes.LunaComment>>, Tuple<WebSocketHandler, JsonTypes.LunaComment>> CmtDeleteEvent
        { get { return eCmtDelete.Publish; } }
        public static IEvent<FSharpHandler<Tuple<WebSocketHandler, JsonTypes.LunaComment>>, Tuple<WebSocketHandler, JsonTypes.LunaComment>> CmtLockEvent
        { get { return eCmtLock.Publish; } }
        public static IEvent<FSharpHandler<Tuple<WebSocketHandler, JsonTypes.LunaComment>>, Tuple<WebSocketHandler, JsonTypes.LunaComment>> CmtUnlockEvent
        { get { return eCmtUnlock.Publish; } }

        /// <summary>
        /// The stream is owned by the handler and is closed in Dispose.
        /// </summary>
        internal NetworkStream stream;
        internal Encoding utf8Encoder;
        internal FrameBuffer buffer;
        internal string _poolId;
        public string PoolId { get { return this._poolId; } }

        /// <summary>
        /// Writes the whole serialized frame to the client synchronously.
        /// </summary>
        internal void SendFrame(WebSocketFrame.Frame f)
        {
            byte[] information = f.ToBytes();
            this.stream.Write(information, 0, information.Length);
        }

        internal void SendFrame(JsonTypes.LunaReply c)
        {
            // Just wrapper
            this.SendFrame(new WebSocketFrame.Frame(c));
        }

        /// <summary>
        /// "list" and "auth" are answered directly. Every other command is parsed as a comment
        /// first, so a malformed command throws before any event fires.
        /// </summary>
        internal void ProcessCommand(JsonTypes.LunaCommand lcmd)
        {
            // ToLower makes actions case-insensitive, so "LIST" behaves like "list". A null action
            // throws NullReferenceException.
            switch (lcmd.action.ToLower())
            {
                case "list":
                    Common.Log(Common.LogLevel.Message, "请求在线数");
                    // The reply values are fixed, not computed.
                    SendFrame(new JsonTypes.LunaReply("600", "32767"));
                    break;
                case "auth":
                    // auth callback challenge
                    Common.Log(Common.LogLevel.Message, "请求登录协商");
                    // AuthStr is created once per process, so every connection receives the same
                    // challenge.
                    SendFrame(new JsonTypes.LunaReply("202", WebSocket.AuthStr));
                    break;
                default:
                    var target = lcmd.action.ToLower();
                    var cmt = JsonTypes.LunaComment.FromJsonStr(lcmd.command);

                    switch (target)
                    {
                        case "post":
                            Common.Log(Common.LogLevel.Message, "请求弹幕发送");
                            eCmtPost.Trigger(new Tuple<WebSocketHandler, JsonTypes.LunaComment>(this, cmt));
                            break;
                        case "delete":
                            Common.Log(Common.LogLevel.Message, "请求弹幕删除");
                            eCmtDelete.Trigger(new Tuple<WebSocketHandler, JsonTypes.LunaComment>(this, cmt));
                            break;
                        case "lock":
                            Common.Log(Common.LogLevel.Message, "请求弹幕锁定");
                            eCmtLock.Trigger(new Tuple<WebSocketHandler, JsonTypes.LunaComment>(this, cmt));
                            break;
                        case "unlock":
                            Common.Log(Common.LogLevel.Message, "请求弹幕解锁");
                            eCmtUnlock.Trigger(new Tuple<WebSocketHandler, JsonTypes.LunaComment>(this, cmt));
                            break;
                        // A "report" command is still parsed and still gets the "200 ok" reply
                        // below; only the event is skipped.
                        case "report":
                            Common.Log(Common.LogLevel.Warning, "请求弹幕菊爆，忽略请求");
                            break;
                        // An unknown action throws, so no "200 ok" is sent for it.
                        default:
                            Exception ex = new NotSupportedException("客户端发送了尚未实现的动作" + target);
                            Operators.Raise<Unit>(ex); break;
                    }

                    // FSharpEvent.Trigger runs subscribers synchronously, so this reply follows
                    // them. A subscriber that throws prevents it.
                    SendFrame(new JsonTypes.LunaReply("200", "ok"));
                    break;
            }
        }

        /// <summary>
        /// Receives merged frames from Start. Close, ping and pong never reach here because Start
        /// handles them first. CONTINUATION arrives here only if the first buffered frame was
        /// itself a continuation.
        /// </summary>
        internal void ProcessFrame(WebSocketFrame.Frame f)
        {
            switch (f.Opcode)
            {
                case Common.WebSocketOpcode.TEXT_FRAME:
                    Common.Log(Common.LogLevel.Message, "接收到Text Frame消息");
                    string j = this.utf8Encoder.GetString(f.BinaryPayload);
                    var cmd = JsonTypes.LunaCommand.FromJsonStr(j);
                    this.ProcessCommand(cmd);
                    break;

                case Common.WebSocketOpcode.BINARY_FRAME:
                    Common.Log(Common.LogLevel.Warning, "我居然收到了Binary Frame。。。告诉我这不是播放器卖萌");
                    SendFrame(new JsonTypes.LunaReply("200", "ok"));
                    break;

                case Common.WebSocketOpcode.CONTINUATION:
                case Common.WebSocketOpcode.PING:
                case Common.WebSocketOpcode.PONG:
                case Common.WebSocketOpcode.CONNECTION_CLOSE:
                default:
                    Common.Log(Common.LogLevel.Warning, "Opcode未知帧, Dump -> ");
                    Common.Log(Common.LogLevel.Warning, WebSocketFrame.Frame.Dump(f));
                    Exception ex = new NotSupportedException("");
                    Operators.Raise<Unit>(ex); break;
            }
        }

        /// <summary>
        /// Runs on the calling thread until the client closes, a parse fails, or an exception
        /// escapes; each pass parses exactly one frame from the stream.
        /// </summary>
        public void Start()
        {
            while (true)
            {
                WebSocketFrame.Frame fFirst = new WebSocketFrame.Frame();
                fFirst.fromStream(this.stream);
                // Only a completed parse is acted on. An ERROR state is logged with its detail,
                // and any other state is treated as an abnormal end.
                switch (fFirst.State().Tag)
                {
                    case WebSocketFrame.ParserState.Tags.PARSE_MESSAGE_DONE:
                        switch (fFirst.Opcode)
                        {
                            case Common.WebSocketOpcode.CONNECTION_CLOSE:
                                Common.Log(Common.LogLevel.Message, "客户端请求关闭链接");
                                WebSocketFrame.Frame cClose = new WebSocketFrame.Frame();
                                cClose.Opcode = Common.WebSocketOpcode.CONNECTION_CLOSE;
                                this.SendFrame(cClose);
                                // Abort throws ThreadAbortException on this thread, so the break
                                // below is not reached and the loop ends here. The stream is not
                                // disposed by this path.
                                Thread.CurrentThread.Abort();
                                break;
                            case Common.WebSocketOpcode.PING:
                                // Immediate unfragement
                                WebSocketFrame.Frame pongFrame = new WebSocketFrame.Frame();
                                pongFrame.Opcode = Common.WebSocketOpcode.PONG;
                                this.SendFrame(pongFrame);
                                break;
                            case Common.WebSocketOpcode.PONG:
                                break;
                            default:
                                // For a message split into three fragments, the first two each get
                                // a "200 ok" reply. The third completes the group, and
                                // ProcessFrame then sends its own reply.
                                this.buffer.Enqueue(fFirst);

                                if (FSharpOption<int>.get_IsSome(this.buffer.Ready()))
                                {
                                    Common.Log(Common.LogLevel.Message, "帧组接收完毕，开始解析");
                                    WebSocketFrame.Frame fTotal = this.buffer.Dequeue();
                                    this.ProcessFrame(fTotal);
                                }
                                else
                                {
                                    this.SendFrame(new JsonTypes.LunaReply("200", "ok"));
                                }
                                break;
                        }
                        break;
                    case WebSocketFrame.ParserState.Tags.ERROR:
                        // The state is cast to its ERROR case to read the error detail it carries.
                        Common.Log(Common.LogLevel.Error, "发生了错误" + ((WebSocketFrame.ParserState.ERROR)fFirst.State()).item);
                        Thread.CurrentThread.Abort();
                        break;
                    default:
                        Common.Log(Common.LogLevel.Warning, "帧解析异常终止");
                        Thread.CurrentThread.Abort();
                        break;
                }
            }
        }

        /// <summary>
        /// Because this is implemented explicitly, callers must cast to IDisposable or use a using
        /// block. Only the stream is released.
        /// </summary>
        void IDisposable.Dispose()
        {
            Common.Log(Common.LogLevel.Message, "销毁 WebSocketHandler");
            this.stream.Dispose();
        }
    }
}
