// Stand-in for the comment site at http://localhost/ that DMF_Local logs in to and forwards
// comments to. It is not that site: it keeps one account (given as arguments), sessions and
// comments in memory, and prints what it receives.
//   mono StubSite.exe <name> <password>
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

public static class StubSite
{
    static readonly HashSet<string> sessions = new HashSet<string>();
    // The comments stored under each pool, in arrival order.
    public static readonly Dictionary<string, List<string>> comments = new Dictionary<string, List<string>>();

    public static void Main(string[] argv)
    {
        HttpListener listener = new HttpListener();
        listener.Prefixes.Add("http://localhost:80/");
        listener.Start();
        Console.WriteLine("stand-in site on http://localhost/, account " + argv[0]);
        while (true)
        {
            HttpListenerContext ctx = listener.GetContext();
            string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
            var form = HttpUtility.ParseQueryString(body);
            Cookie session = ctx.Request.Cookies["session"];
            bool loggedIn = session != null && sessions.Contains(session.Value);
            string path = ctx.Request.Url.AbsolutePath;
            int status = 200;
            string text = "ok";
            if (ctx.Request.HttpMethod == "POST" && path == "/login")
            {
                if (form["authid"] == argv[0] && form["authpw"] == argv[1])
                {
                    string id = Guid.NewGuid().ToString("N");
                    sessions.Add(id);
                    ctx.Response.AddHeader("Set-Cookie", "session=" + id + "; path=/");
                    ctx.Response.AddHeader("Location", "/");
                    status = 302;
                    Console.WriteLine("login: " + form["authid"]);
                }
                else
                {
                    text = "login failed";
                    Console.WriteLine("login failed: " + form["authid"]);
                }
            }
            else if (ctx.Request.HttpMethod == "POST" && (path.EndsWith("/dmpost") || path.EndsWith("/dmdelete")))
            {
                lock (comments)
                {
                    string pool = form["pool"] ?? "";
                    if (!comments.ContainsKey(pool))
                        comments[pool] = new List<string>();
                    if (!loggedIn)
                        status = 403;
                    else if (path.EndsWith("/dmpost"))
                    {
                        comments[pool].Add(form["cmt"]);
                        Console.WriteLine("post [" + pool + "] " + form["cmt"]);
                    }
                    else if (comments[pool].Remove(form["cmt"]))
                        Console.WriteLine("delete [" + pool + "] " + form["cmt"]);
                    else
                        status = 404;
                }
            }
            else
                status = 404;
            ctx.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}
