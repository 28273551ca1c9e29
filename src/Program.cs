using System;
using System.Net;
using System.Net.Sockets;
using System.Web;
using System.Timers;
using System.Threading;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using WebSocket;
using JsonTypes;

public static partial class Program
{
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

        // Subscribers are attached before any listener starts, so comments from the first client
        // are already handled.
        CommonExtensions.AddToObservable(
            (IObservable<Tuple<WebSocketHandler, LunaComment>>)WebSocketHandler.CmtPostEvent,
            new CmtPostSubscriber());
        CommonExtensions.AddToObservable(
            (IObservable<Tuple<WebSocketHandler, LunaComment>>)WebSocketHandler.CmtDeleteEvent,
            new CmtReportSubscriber());

        DMF_Local.Sender.init();

        ThreadPool.QueueUserWorkItem(new WaitCallback(state => PolicyListener(state)));
        Common.Log(Common.LogLevel.Message, "开始监听本地443端口，等待客户端连接");
        TcpListener listener = new TcpListener(IPAddress.Loopback, 443);
        listener.Start();
        while (true)
        {
            TcpClient client = listener.AcceptTcpClient();
            client.NoDelay = true;
            // When the pool refuses the work item, the client is closed here, since no worker will
            // own it.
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

    internal class HeaderParser : FSharpFunc<string, Tuple<string, string>>
    {
        internal HeaderParser()
        {
        }

        public override Tuple<string, string> Invoke(string str)
        {
            // A line without ": " has no second part and throws; a value that itself contains ": "
            // keeps only the text up to it. Names are lowercased so lookups match any header
            // casing.
            string[] parts = str.Split(new string[] { ": " }, StringSplitOptions.None);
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
            // Drops blank lines, such as the one ending the header block, which would otherwise
            // throw in HeaderParser.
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
            // Exact match is enough because HeaderParser already lowercased the name. If the
            // header repeats, the last value wins; if absent, the ref keeps its prior value.
            if (string.Equals(name, "sec-websocket-key"))
            {
                websocketKey.Value = value;
            }
            // F# represents Unit as null.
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
            DMF_Local.CmtPostHandler(tupledArg.Item1, tupledArg.Item2);
            return null;
        }
    }

    internal class CmtReportSubscriber : FSharpFunc<Tuple<WebSocketHandler, LunaComment>, Unit>
    {
        internal CmtReportSubscriber()
        {
        }

        public override Unit Invoke(Tuple<WebSocketHandler, LunaComment> tupledArg)
        {
            DMF_Local.CmtReportHandler(tupledArg.Item1, tupledArg.Item2);
            return null;
        }
    }
}
