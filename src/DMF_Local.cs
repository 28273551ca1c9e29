/*
 * Forwards comment posts and deletes from WebSocket connections to the site over HTTP.
 * CmtPostHandler and CmtDeleteHandler only put a QueueItem on the shared concurrent queue and
 * return. A single background thread started by Sender.init takes the items in arrival order and
 * sends each one as a url-encoded form POST with the login cookies. A failed request is dropped,
 * and the thread moves on to the next item. The site settings are read from the application config
 * on every access.
 */
using System;
using System.Collections.Concurrent;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using App.Core;
using Microsoft.FSharp.Core;

[CompilationMapping(SourceConstructFlags.Module)]
public static class DMF_Local
{
    /// <summary>
    /// Each of these four properties reads AppSettings on every call, and a key missing from the
    /// config gives null.
    /// </summary>
    public static string TargetApi
    {
        get { return ConfigurationManager.AppSettings["TargetApi"]; }
    }

    public static string Username
    {
        get { return ConfigurationManager.AppSettings["Username"]; }
    }

    public static string Password
    {
        get { return ConfigurationManager.AppSettings["Password"]; }
    }

    public static string LoginScriptUrl
    {
        get { return ConfigurationManager.AppSettings["LoginScriptUrl"]; }
    }

    /// <summary>
    /// One request for the site: a post or a delete of a comment in a pool.
    /// </summary>
    [Serializable]
    public sealed class QueueItem
    {
        /// <summary>
        /// Chooses LocalLogin.DeleteUrl over PostUrl in Send and selects the wording of the log
        /// line.
        /// </summary>
        internal bool isDelete;
        internal string pool;
        internal JsonTypes.LunaComment cmt;

        public QueueItem(bool isDelete, string pool, JsonTypes.LunaComment cmt)
        {
            this.isDelete = isDelete;
            this.pool = pool;
            this.cmt = cmt;
        }
    }

    public static class SendQueue
    {
        /// <summary>
        /// Written by the handler threads and read by the one Sender thread. ConcurrentQueue needs
        /// no lock and keeps first-in, first-out order.
        /// </summary>
        public static ConcurrentQueue<DMF_Local.QueueItem> queue;
        public static int ca;
    }

    public static class Sender
    {
        /// <summary>
        /// Wraps a curried two-argument formatter so that both arguments are URL-encoded first.
        /// </summary>
        public sealed class FormEncoder : OptimizedClosures.FSharpFunc<string, string, string>
        {
            /// <summary>
            /// A curried formatter that takes the pool and then the comment text.
            /// </summary>
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            public FormEncoder(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            /// <summary>
            /// Encoding each argument before formatting keeps characters such as &amp; and = inside
            /// their own form field. For example, "a&amp;b" becomes "a%26b", and HttpUtility turns
            /// a space into "+".
            /// </summary>
            public override string Invoke(string a, string b)
            {
                return FSharpFunc<string, string>.InvokeFast<string>(this.format, HttpUtility.UrlEncode(a), HttpUtility.UrlEncode(b));
            }
        }

        internal static void Send(DMF_Local.QueueItem item)
        {
            // The cmt field carries the comment's ToString text, which the site receives as it is.
            var sendFormat = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("pool=%s&cmt=%s"));
            var body = new UTF8Encoding().GetBytes(FSharpFunc<string, string>.InvokeFast<string>(new DMF_Local.Sender.FormEncoder(sendFormat), item.pool, item.cmt.ToString()));
            var req = (HttpWebRequest)WebRequest.Create(item.isDelete ? LocalLogin.DeleteUrl : LocalLogin.PostUrl);
            // Sends the cookies from the login, so the site treats the request as coming from the
            // logged-in account.
            req.CookieContainer = LocalLogin.Cookies;
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            // ContentLength has to be set before GetRequestStream and has to match the bytes
            // written. The url-encoded body is all ASCII, so its length is one byte per character.
            req.ContentLength = body.LongLength;
            using (Stream reqStream = req.GetRequestStream())
            {
                reqStream.Write(body, 0, body.Length);
            }
            // GetResponse throws a WebException for an error status such as 403 or 404. Only
            // successful requests reach this log line, and failures go to the catch in Run.
            using (var resp = (HttpWebResponse)req.GetResponse())
            {
                Common.Log(Common.LogLevel.Message, (item.isDelete ? "弹幕删除已转发，弹幕池：" : "弹幕已转发，弹幕池：") + item.pool + "，状态：" + ((int)resp.StatusCode).ToString());
            }
        }

        /// <summary>
        /// Sends queued items one at a time in arrival order. A failed request is logged and the
        /// next item is taken.
        /// </summary>
        internal static void Run()
        {
            // The loop never returns. The thread is a background thread, so process exit is what
            // stops it.
            while (true)
            {
                DMF_Local.QueueItem item;
                if (DMF_Local.SendQueue.queue.TryDequeue(out item))
                {
                    try
                    {
                        DMF_Local.Sender.Send(item);
                    }
                    catch (Exception ex)
                    {
                        // The failed item has already been dequeued and is not retried, so that
                        // comment is lost while later items still go out.
                        Common.Log(Common.LogLevel.Error, "弹幕转发失败，弹幕池：" + item.pool + "，" + ex.Message);
                    }
                }
                else
                {
                    // Polls when the queue is empty, so a new item waits up to about 50 ms before
                    // it is sent.
                    Thread.Sleep(50);
                }
            }
        }

        /// <summary>
        /// Reading LocalLogin.Cookies runs LocalLogin's static constructor, which logs in and resets
        /// the queue, before the sender thread starts. A failed login throws out of here.
        /// </summary>
        public static void init()
        {
            CookieContainer cookies = LocalLogin.Cookies;
            // Only one sender thread exists, and that is what keeps requests in the order they
            // were enqueued.
            Thread sender = new Thread(new ThreadStart(DMF_Local.Sender.Run));
            sender.Name = "Sender";
            // As a background thread it does not keep the process alive once the foreground
            // threads end.
            sender.IsBackground = true;
            sender.Start();
        }
    }

    public static void CmtPostHandler(WebSocket.WebSocketHandler handler, JsonTypes.LunaComment cmt)
    {
        // The HTTP request happens later on the Sender thread, so the calling connection never
        // waits on the site.
        DMF_Local.SendQueue.queue.Enqueue(new DMF_Local.QueueItem(false, handler.PoolId, cmt));
        Common.Log(Common.LogLevel.Message, "弹幕已加入发送队列，弹幕池：" + handler.PoolId);
    }

    public static void CmtDeleteHandler(WebSocket.WebSocketHandler handler, JsonTypes.LunaComment cmt)
    {
        DMF_Local.SendQueue.queue.Enqueue(new DMF_Local.QueueItem(true, handler.PoolId, cmt));
        Common.Log(Common.LogLevel.Message, "弹幕删除已加入发送队列，弹幕池：" + handler.PoolId);
    }
}
