// Stand-in for the web API server: an HttpListener on 127.0.0.1 that logs users in, gives its
// templates, and stores in its folder the letters and merges posted to it.
//   mono WebApiServer.exe PORT FOLDER [/account=USER:PASSWORD]... [/template=NAME]... [/reject | /hold[=SECONDS]]
// Without /account it knows user:secret; without /template, the templates Blank and Letterhead.
// /reject refuses every post; /hold answers each post only after SECONDS (130 when bare: past the
// client's default timeout of 100 s). The install's Webservice parameter names it:
// /Webservice=http://127.0.0.1:PORT/
// Protocol: POST /login, /templates, /letter or /merge with form fields; plain-text answers:
// 200 the result, 401 "not logged in", 403 a refused login's reason, 422 a refused post's reason.
// A letter is stored as CODE.pdf, a merge as CODE.csv (and CODE.pdf for its base letter), each with
// CODE.txt holding its fields (submitcode, template, flags, name, ...) and the answer given.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace WebApiServer
{
    public class Server
    {
        public enum PostMode { Accept, Reject, Hold }

        const int PREVIOUSLY_SUBMITTED = 8, READ_ONLY = 16;     // the client's posting flags

        readonly HttpListener m_Listener = new HttpListener();
        readonly Dictionary<string, string> m_Accounts;
        readonly string[] m_aTemplates;
        readonly ConcurrentDictionary<string, string> m_Sessions = new ConcurrentDictionary<string, string>();
        readonly object m_StoreLock = new object();

        public Server(int _nPort, string _sFolder, Dictionary<string, string> _Accounts, string[] _aTemplates)
        {
            Url = string.Format("http://127.0.0.1:{0}/", _nPort);
            Folder = _sFolder;
            m_Accounts = _Accounts;
            m_aTemplates = _aTemplates;
            HoldSeconds = 130;
            m_Listener.Prefixes.Add(Url);
        }

        public string Url { get; private set; }
        public string Folder { get; private set; }
        public PostMode Mode { get; set; }
        public int HoldSeconds { get; set; }

        public static int Main(string[] _aArgs)
        {
            int nPort;
            if (_aArgs.Length < 2 || !int.TryParse(_aArgs[0], out nPort))
            {
                Console.Error.WriteLine("usage: WebApiServer.exe PORT FOLDER [/account=USER:PASSWORD]... [/template=NAME]... [/reject | /hold[=SECONDS]]");
                return 2;
            }
            Func<string, string[]> values = k => _aArgs.Where(a => a.StartsWith("/" + k + "=")).Select(a => a.Substring(k.Length + 2)).ToArray();
            string[] aAccounts = values("account"), aTemplates = values("template"), aHold = values("hold");
            var server = new Server(nPort, _aArgs[1],
                (aAccounts.Length > 0 ? aAccounts : new[] { "user:secret" }).ToDictionary(a => a.Split(':')[0], a => a.Substring(a.IndexOf(':') + 1)),
                aTemplates.Length > 0 ? aTemplates : new[] { "Blank", "Letterhead" });
            if (_aArgs.Contains("/reject"))
                server.Mode = PostMode.Reject;
            if (_aArgs.Contains("/hold") || aHold.Length > 0)
                server.Mode = PostMode.Hold;
            if (aHold.Length > 0)
                server.HoldSeconds = int.Parse(aHold[0]);
            server.Start();
            Console.WriteLine("Web API stand-in at {0} ({1} posts), storing in {2}", server.Url, server.Mode, Path.GetFullPath(server.Folder));
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        public void Start()
        {
            Directory.CreateDirectory(Folder);
            m_Listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext ctx;
                    try
                    {
                        ctx = m_Listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;     // stopped
                    }
                    ThreadPool.QueueUserWorkItem(o => Answer(ctx));
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_Listener.Close();
        }

        class Refusal : Exception
        {
            public Refusal(int _nStatus, string _sReason) : base(_sReason) { Status = _nStatus; }
            public int Status { get; private set; }
        }

        void Answer(HttpListenerContext _Ctx)
        {
            int nStatus = 200;
            string sText;
            try
            {
                string sBody;
                using (var r = new StreamReader(_Ctx.Request.InputStream, Encoding.UTF8))
                    sBody = r.ReadToEnd();
                Dictionary<string, string> f = sBody.Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(new[] { '=' }, 2))
                    .ToDictionary(p => WebUtility.UrlDecode(p[0]), p => p.Length > 1 ? WebUtility.UrlDecode(p[1]) : "");
                Func<string, string> field = k => f.ContainsKey(k) ? f[k] : "";
                string sPath = _Ctx.Request.Url.AbsolutePath.Trim('/');
                string sPassword;
                if (sPath == "login")
                {
                    if (!m_Accounts.TryGetValue(field("user"), out sPassword))
                        throw new Refusal(403, string.Format("login refused: unknown user '{0}'", field("user")));
                    if (sPassword != field("password"))
                        throw new Refusal(403, string.Format("login refused: wrong password for user '{0}'", field("user")));
                    sText = Guid.NewGuid().ToString("N");
                    m_Sessions[sText] = field("user");
                }
                else if (!m_Sessions.ContainsKey(field("session")))
                    throw new Refusal(401, "not logged in");
                else if (sPath == "templates")
                    sText = string.Join("\n", m_aTemplates);
                else if (sPath == "letter" || sPath == "merge")
                    sText = Store(sPath, f);
                else
                    throw new Refusal(404, "no such request: " + sPath);
            }
            catch (Refusal e)
            {
                nStatus = e.Status;
                sText = e.Message;
            }
            catch (Exception e)
            {
                nStatus = 400;
                sText = e.Message;
            }
            try
            {
                byte[] aText = Encoding.UTF8.GetBytes(sText);
                _Ctx.Response.StatusCode = nStatus;
                _Ctx.Response.ContentType = "text/plain; charset=utf-8";
                _Ctx.Response.ContentLength64 = aText.Length;
                _Ctx.Response.OutputStream.Write(aText, 0, aText.Length);
                _Ctx.Response.Close();
            }
            catch (Exception)
            {
                // the client gave up waiting (a held post)
            }
        }

        /// <summary>
        /// Stores a letter (answering its submit code) or a merge (answering its addressee count:
        /// the CSV's non-blank rows after the header). A submit code already held is refused unless
        /// the post is flagged as a repeat (Previouslysubmitted for a letter, ReadOnly for a merge):
        /// then it is the same post again and gets the first answer.
        /// </summary>
        string Store(string _sKind, Dictionary<string, string> _Fields)
        {
            if (Mode == PostMode.Reject)
                throw new Refusal(422, "post refused: the server is set to reject posts");
            string sCode = _Fields["submitcode"];
            if (!Regex.IsMatch(sCode, "^[A-Za-z0-9]+$"))
                throw new Refusal(422, "post refused: bad submit code '" + sCode + "'");
            string sFile = Path.Combine(Folder, sCode), sAnswer;
            lock (m_StoreLock)
            {
                if (File.Exists(sFile + ".txt"))
                {
                    if ((int.Parse(_Fields["flags"]) & (_sKind == "letter" ? PREVIOUSLY_SUBMITTED : READ_ONLY)) == 0)
                        throw new Refusal(422, string.Format("post refused: submit code '{0}' is already held", sCode));
                    sAnswer = File.ReadAllLines(sFile + ".txt").Last().Substring("answer=".Length);
                }
                else
                {
                    if (_Fields.ContainsKey("pdf"))
                        File.WriteAllBytes(sFile + ".pdf", Convert.FromBase64String(_Fields["pdf"]));
                    if (_sKind == "merge")
                        File.WriteAllText(sFile + ".csv", _Fields["csv"]);
                    sAnswer = _sKind == "letter" ? sCode
                        : Math.Max(0, _Fields["csv"].Split('\n').Count(l => l.Trim().Length > 0) - 1).ToString();
                    File.WriteAllLines(sFile + ".txt", new[] { "kind=" + _sKind }
                        .Concat(_Fields.Where(p => p.Key != "session" && p.Key != "pdf" && p.Key != "csv").Select(p => p.Key + "=" + p.Value))
                        .Concat(new[] { "answer=" + sAnswer }));
                }
            }
            if (Mode == PostMode.Hold)
                Thread.Sleep(HoldSeconds * 1000);
            return sAnswer;
        }
    }
}
