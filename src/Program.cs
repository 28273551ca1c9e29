/*
 * Runs a loopback server for a Flash-based player. Main routes the WebSocketHandler comment post
 * and delete events to DMF_Local and starts a policy listener on port 843 on a pool thread. It
 * then accepts clients on port 443 forever. Each 443 client gets its own work item, which reads
 * the HTTP upgrade request, takes the pool name from the path and the Sec-WebSocket-Key through an
 * F# Seq pipeline, replies with the 101 handshake and hands the stream to a WebSocketHandler. Each
 * 843 client gets the cross-domain policy XML and is then closed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Timers;
using System.Threading;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using static WebSocket;
using static JsonTypes;

public static partial class Program
{
    /// <summary>
    /// Blocks on this pool thread for the life of the process. Each accepted client goes to
    /// PolicyWorker on a separate work item, so a slow client never holds up the accept loop.
    /// </summary>
    public static void PolicyListener<T>(T state)
    {
        Thread.CurrentThread.Name = "Policy";
        TcpListener polListener = new TcpListener(IPAddress.Loopback, 843);
        polListener.Start();
        Common.Log(Common.LogLevel.Message, "开始监听本地843端口，监听策略请求");
        while (true)
        {
            TcpClient client = polListener.AcceptTcpClient();
            client.NoDelay = true;
            ThreadPool.QueueUserWorkItem(new WaitCallback(workerState => PolicyWorker(workerState)), client);
        }
    }

    public static int Main(string[] argv)
    {
        Thread.CurrentThread.Name = "Main";

        // Both subscriptions are registered before either listener starts, so handlers created
        // later already have their events routed.
        CommonExtensions.AddToObservable(
            WebSocketHandler.CmtPostEvent,
            new CmtPostSubscriber());
        CommonExtensions.AddToObservable(
            WebSocketHandler.CmtDeleteEvent,
            new CmtDeleteSubscriber());

        DMF_Local.Sender.init();

        ThreadPool.QueueUserWorkItem(new WaitCallback(state => PolicyListener(state)));
        Common.Log(Common.LogLevel.Message, "开始监听本地443端口，等待客户端连接");
        TcpListener listener = new TcpListener(IPAddress.Loopback, 443);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            // If the pool refuses the work item, no worker will own the client, so it is closed
            // here.
            if (ThreadPool.QueueUserWorkItem(new WaitCallback(state => SocketWorker(state)), client))
            {
                Common.Log(Common.LogLevel.Message, "接受客户端连接，已分配线程");
            }
            else
            {
                Common.Log(Common.LogLevel.Error, "接受客户端连接，线程池拒绝分配线程");
                client.Close();
            }
        }
    }

    /// <summary>
    /// Reads bytes up to and including the terminator, or to the end of the stream.
    /// </summary>
    internal static string ReadUntil(NetworkStream stream, string terminator)
    {
        StringBuilder text = new StringBuilder();
        int b;
        // The terminator is checked before each read, so reading stops right after its last byte
        // and any following WebSocket frames stay in the stream. Each byte becomes one char, so a
        // multi-byte UTF-8 sequence turns into several chars. With an empty terminator, EndsWith
        // is true at once and the result is empty.
        while (!text.ToString().EndsWith(terminator, StringComparison.Ordinal) && (b = stream.ReadByte()) != -1)
        {
            text.Append((char)b);
        }
        return text.ToString();
    }

    /// <summary>
    /// Answers the Flash player's socket-policy request with the policy for port 443, then closes
    /// the client.
    /// </summary>
    public static void PolicyWorker(object state)
    {
        TcpClient client = (TcpClient)state;
        try
        {
            NetworkStream stream = client.GetStream();
            string request = ReadUntil(stream, "\0");
            // Only an exact match, including the trailing NUL, gets the policy. The NUL-terminated
            // reply allows any domain, but only to port 443.
            if (request == "<policy-file-request/>\0")
            {
                byte[] policy = Encoding.UTF8.GetBytes("<?xml version=\"1.0\"?><cross-domain-policy><allow-access-from domain=\"*\" to-ports=\"443\" /></cross-domain-policy>\0");
                stream.Write(policy, 0, policy.Length);
                Common.Log(Common.LogLevel.Message, "已发送策略文件");
            }
            else
            {
                Common.Log(Common.LogLevel.Warning, "未知的策略请求：" + request.TrimEnd('\0'));
            }
        }
        catch (Exception ex)
        {
            Common.Log(Common.LogLevel.Error, "策略请求处理失败：" + ex.Message);
        }
        finally
        {
            client.Close();
        }
    }

    /// <summary>
    /// Takes one player connection: the WebSocket handshake, then the handler until the connection
    /// ends. The request line "GET /<pool> HTTP/1.1" names the comment pool.
    /// </summary>
    public static void SocketWorker(object state)
    {
        TcpClient client = (TcpClient)state;
        try
        {
            NetworkStream stream = client.GetStream();
            // Because reading stops at the blank line, "GET / HTTP/1.1\r\nA: b\r\n\r\n" splits
            // into the request line, "A: b" and two empty strings.
            string[] lines = ReadUntil(stream, "\r\n\r\n").Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // For "GET /room%201 HTTP/1.1", the path "/room%201" loses its slash and decodes to
            // "room 1". A request line without a space throws, and the catch below logs it.
            string pool = HttpUtility.UrlDecode(lines[0].Split(' ')[1].Substring(1));
            FSharpRef<string> websocketKey = new FSharpRef<string>(null);
            // The pipeline is lazy and Iterate forces it. Names are lowercased, so the key header
            // matches in any case, and a repeated key header keeps the last value. Without the
            // header the key stays null, and the hash is taken over the GUID alone.
            SeqModule.Iterate(new WebSocketKeyCapture(websocketKey), SeqModule.Map(new HeaderParser(), SeqModule.Filter(new NonEmptyFilter(), SeqModule.Skip(1, lines))));
            // This is the RFC 6455 accept value: the SHA-1 of the key plus the fixed GUID, in
            // Base64.
            string accept = Convert.ToBase64String(SHA1.Create().ComputeHash(Encoding.ASCII.GetBytes(websocketKey.Value + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            Common.Log(Common.LogLevel.Message, "握手完成，弹幕池：" + pool);
            WebSocketHandler handler = new WebSocketHandler();
            // All fields, including the frame queue, are set before Start. The using block
            // disposes the handler once Start returns.
            handler.stream = stream;
            handler.utf8Encoder = new UTF8Encoding();
            handler.buffer = new FrameBuffer();
            handler.buffer._q = new Queue<WebSocketFrame.Frame>();
            handler._poolId = pool;
            using (handler)
            {
                handler.Start();
            }
        }
        catch (ThreadAbortException)
        {
            // Start ends a connection through Thread.Abort, which the thread pool absorbs.
        }
        catch (Exception ex)
        {
            Common.Log(Common.LogLevel.Error, "连接异常终止：" + ex.Message);
        }
        finally
        {
            client.Close();
        }
    }

    internal class HeaderParser : FSharpFunc<string, Tuple<string, string>>
    {
        internal HeaderParser()
        {
        }

        public override Tuple<string, string> Invoke(string str)
        {
            string[] parts = str.Split(new string[] { ": " }, StringSplitOptions.None);
            // Only the text between the first and second ": " is kept, so "X: a: b" gives ("x",
            // "a"). A line without ": " throws, which ends the handshake in SocketWorker's catch.
            return new Tuple<string, string>(parts[0].ToLower(), parts[1]);
        }
    }

    internal class NonEmptyFilter : FSharpFunc<string, bool>
    {
        internal NonEmptyFilter()
        {
        }

        public override bool Invoke(string x)
        {
            return !x.Equals("");
        }
    }

    internal class WebSocketKeyCapture : FSharpFunc<Tuple<string, string>, Unit>
    {
        public FSharpRef<string> websocketKey;

        internal WebSocketKeyCapture(FSharpRef<string> websocketKey)
        {
            this.websocketKey = websocketKey;
        }

        public override Unit Invoke(Tuple<string, string> tupledArg)
        {
            string name = tupledArg.Item1;
            string value = tupledArg.Item2;
            if (string.Equals(name, "sec-websocket-key"))
            {
                websocketKey.Value = value;
            }
            // F# represents unit as null at run time.
            return null;
        }
    }

    internal class CmtPostSubscriber : FSharpFunc<Tuple<WebSocketHandler, LunaComment>, Unit>
    {
        internal CmtPostSubscriber()
        {
        }

        public override Unit Invoke(Tuple<WebSocketHandler, LunaComment> tupledArg)
        {
            // Passes the originating handler along with the comment.
            DMF_Local.CmtPostHandler(tupledArg.Item1, tupledArg.Item2);
            return null;
        }
    }

    internal class CmtDeleteSubscriber : FSharpFunc<Tuple<WebSocketHandler, LunaComment>, Unit>
    {
        internal CmtDeleteSubscriber()
        {
        }

        public override Unit Invoke(Tuple<WebSocketHandler, LunaComment> tupledArg)
        {
            DMF_Local.CmtDeleteHandler(tupledArg.Item1, tupledArg.Item2);
            return null;
        }
    }
}
