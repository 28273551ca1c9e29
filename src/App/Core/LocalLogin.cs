/*
 * Logs in to a local web endpoint once, the first time LocalLogin is used, and keeps the session
 * cookies for later requests. The static constructor builds the post and delete URLs from
 * DMF_Local.TargetApi and sets DMF_Local.SendQueue to a new empty concurrent queue. It then posts
 * the form-encoded Username and Password to DMF_Local.LoginScriptUrl. Cookies is set only if that
 * post is answered with 302 Found.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Text;
using System.Web;
using Microsoft.FSharp.Core;

namespace App.Core
{
    static class LocalLogin
    {
        internal static readonly string PostUrl;
        internal static readonly string DeleteUrl;
        internal static readonly CookieContainer Cookies;
        internal static int InitializeCount;

        static LocalLogin()
        {
            LocalLogin.PostUrl = "http://localhost/" + DMF_Local.TargetApi + "/dmpost";
            LocalLogin.DeleteUrl = "http://localhost/" + DMF_Local.TargetApi + "/dmdelete";
            DMF_Local.SendQueue.queue = new ConcurrentQueue<DMF_Local.QueueItem>();
            DMF_Local.SendQueue.ca = 1;
            Common.Log(Common.LogLevel.Message, "初始化本地登录");

            CookieContainer cookies = new CookieContainer();
            // The format takes two strings in curried form. It is passed to
            // DMF_Local.Sender.FormEncoder together with Username and Password, and the resulting
            // text is sent as the UTF-8 body.
            var loginFormat = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("authid=%s&authpw=%s"));
            var loginForm = new UTF8Encoding().GetBytes(FSharpFunc<string, string>.InvokeFast<string>(new DMF_Local.Sender.FormEncoder(loginFormat), DMF_Local.Username, DMF_Local.Password));
            var loginReq = (HttpWebRequest)WebRequest.Create(DMF_Local.LoginScriptUrl);
            loginReq.CookieContainer = cookies;
            loginReq.Method = "POST";
            loginReq.ContentType = "application/x-www-form-urlencoded";
            // Redirects are turned off so the 302 reply itself is read here rather than followed.
            // Its cookies land in the container.
            loginReq.AllowAutoRedirect = false;
            loginReq.ContentLength = loginForm.LongLength;
            var reqStream = loginReq.GetRequestStream();
            reqStream.Write(loginForm, 0, loginForm.Length);
            reqStream.Close();
            var loginResp = (HttpWebResponse)loginReq.GetResponse();
            var loginStatus = loginResp.StatusCode;
            loginResp.Close();
            // Any status other than 302 counts as failure. FailWith throws, and because this is a
            // static constructor, the first use of LocalLogin surfaces it as
            // TypeInitializationException. HttpWebRequest also throws a WebException for 4xx and
            // 5xx replies before this check is reached.
            if (loginStatus != HttpStatusCode.Found)
            {
                Common.Log(Common.LogLevel.Error, "本地登录失败");
                Operators.FailWith<Unit>("");
            }
            else
            {
                Common.Log(Common.LogLevel.Message, "本地登录成功");
            }
            // Assigned only after a successful login, so Cookies is never left holding a
            // half-built session.
            LocalLogin.Cookies = cookies;
        }
    }
}
