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
        internal static readonly System.Net.CookieContainer Cookies;
        internal static int InitializeCount;

        /// <summary>
        /// Runs once, on first touch of any LocalLogin member, and does a blocking HTTP login. If
        /// the login throws or fails, the type initializer fails and every later use of LocalLogin
        /// rethrows that failure.
        /// </summary>
        static LocalLogin()
        {
            var api = DMF_Local.TargetApi;
            var username = DMF_Local.Username;
            var password = DMF_Local.Password;
            var url = DMF_Local.LoginScriptUrl;
            string postUrl = "http://localhost/" + DMF_Local.TargetApi + "/dmpost";
            LocalLogin.PostUrl = postUrl;
            var DMpostUrl = postUrl;
            string deleteUrl = "http://localhost/" + DMF_Local.TargetApi + "/dmdelete";
            LocalLogin.DeleteUrl = deleteUrl;
            var DMdeleteUrl = deleteUrl;
            // The send queue is reset here, so it must run before anything enqueues into
            // DMF_Local.SendQueue.
            DMF_Local.SendQueue.queue = new ConcurrentQueue<DMF_Local.QueueItem>();
            DMF_Local.SendQueue.ca = 1;
            Common.Log(Common.LogLevel.Message, "初始化本地登录");

            CookieContainer loginCookies;
            CookieContainer cookies = new CookieContainer();
            // Builds a curried "authid=%s&authpw=%s" formatter. FormEncoder wraps it, and the
            // result is applied to username then password in that order.
            var loginFormat = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("authid=%s&authpw=%s"));
            var urlEncodedStr = new UTF8Encoding().GetBytes(FSharpFunc<string, string>.InvokeFast<string>(new DMF_Local.Sender.FormEncoder(loginFormat), DMF_Local.Username, DMF_Local.Password));
            var loginReq = (HttpWebRequest)WebRequest.Create(DMF_Local.LoginScriptUrl);
            loginReq.CookieContainer = cookies;
            loginReq.Method = "POST";
            loginReq.ContentType = "application/x-www-form-urlencoded";
            // Redirects are turned off so the 302 from the login script stays visible. It is the
            // only status treated as success, and its Set-Cookie lands in the container.
            loginReq.AllowAutoRedirect = false;
            loginReq.ContentLength = urlEncodedStr.LongLength;
            var reqStream = loginReq.GetRequestStream();
            reqStream.Write(urlEncodedStr, 0, urlEncodedStr.Length);
            reqStream.Close();
            var loginResp = (HttpWebResponse)loginReq.GetResponse();
            var loginStatus = (int)loginResp.StatusCode;
            loginResp.Close();
            // Any other status, a 200 included, counts as a failed login and raises, so no cookies
            // are published.
            if (loginStatus != 302)
            {
                Common.Log(Common.LogLevel.Error, "本地登录失败");
                Operators.FailWith<Unit>("");
            }
            else
            {
                Common.Log(Common.LogLevel.Message, "本地登录成功");
            }
            var loginSessionCookie = cookies;
            // The same container used for the login request is published, so later requests that
            // use it send the session cookies.
            LocalLogin.Cookies = loginCookies = loginSessionCookie;
        }
    }
}
