// Stand-in for the maker's Raldator.ClientLibUtils web API client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Raldator.LibUtils;

namespace Raldator.ClientLibUtils
{
    public class FenveviaTemplateInfo
    {
        public string Name { get; set; }

        public static FenveviaTemplateInfo Find(FenveviaTemplateInfo[] _aTemplates, string _sName)
        {
            return Array.Find(_aTemplates, t => t.Name.Is(_sName));
        }
    }

    public class FenveviaClientTemplateInfo : FenveviaTemplateInfo
    {
    }

    public class FenveviaPostLetterException : Exception
    {
        public enum ErrorCodes { Unknown, PDFConverterError, PostRejected, TimedOut, NotLoggedIn, WebError }

        public FenveviaPostLetterException(string _sMessage, ErrorCodes _Code, string _sInnerMessage = "")
            : base(_sMessage)
        {
            Code = _Code;
            InnerMessage = _sInnerMessage;
        }

        public string InnerMessage { get; private set; }
        public ErrorCodes Code { get; private set; }
    }

    /// <summary>
    /// Talks to the web API: a form POST to Url + "login", "templates", "letter" or "merge", with a
    /// plain-text answer (see stubs/WebApiServer). A request waits at most the Drop settings'
    /// "WebService timeout" seconds (100 when unset).
    /// </summary>
    public class FenveviaWebApiWrapper
    {
        string m_sSession = "";

        /// <summary> An empty URL takes the Drop settings' "WebService URL". </summary>
        public FenveviaWebApiWrapper(ProductSettings.Feature _Feature, string _sUrl)
        {
            FenveviaConfigSettings settings = ClientUtils.OpenClientConfigSettings(_Feature);
            Url = _sUrl.NotEmpty() ? _sUrl : settings["WebService URL"];
            int nSeconds;
            TimeoutSeconds = int.TryParse(settings["WebService timeout"], out nSeconds) ? nSeconds : 100;
            LastErrorMessage = "";
        }

        public string Url { get; private set; }
        public int TimeoutSeconds { get; private set; }
        public bool LoggedIn { get; private set; }
        public string LastErrorMessage { get; private set; }

        /// <summary>
        /// The server has no system options that a caller reads; a forced call drops the session so
        /// that the next Login makes a new one.
        /// </summary>
        public void GetSystemOptions(bool _bForceLogin)
        {
            if (_bForceLogin)
            {
                LoggedIn = false;
                m_sSession = "";
            }
        }

        /// <summary> A refused login leaves LoggedIn false and the reason in LastErrorMessage. </summary>
        public void Login(string _sUsername, string _sPassword)
        {
            try
            {
                m_sSession = Call("login", "user", _sUsername, "password", _sPassword);
                LoggedIn = true;
            }
            catch (FenveviaPostLetterException)
            {
                LoggedIn = false;
            }
        }

        public List<FenveviaClientTemplateInfo> GetTemplates()
        {
            return Call("templates").Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => new FenveviaClientTemplateInfo { Name = s }).ToList();
        }

        /// <summary> Posts the letter's PDF; the server answers its submit code. </summary>
        public void PostLetter(FenveviaClientLetterInfo _CLI, FenveviaClientTemplateInfo _Template, int _nFlags, string _sComment, string _sReference)
        {
            Call("letter", "submitcode", _CLI.SubmitCode, "template", _Template == null ? "" : _Template.Name, "flags", _nFlags.ToString(),
                "name", _CLI.Name, "comment", _sComment, "reference", _sReference, "pdf", Convert.ToBase64String(File.ReadAllBytes(_CLI.PdfFileName)));
        }

        /// <summary>
        /// Posts the CSV of addressees, with its base letter when there is one (the letter takes the
        /// merge's SubmitCode); returns the addressee count.
        /// </summary>
        public int PostMerge(FenveviaClientLetterInfo _CLIBase, string _sCsvFile, FenveviaClientTemplateInfo _Template, int _nFlags, string _sSubmitCode)
        {
            if (_CLIBase != null)
                _CLIBase.SubmitCode = _sSubmitCode;
            var aFields = new List<string> { "submitcode", _sSubmitCode, "template", _Template == null ? "" : _Template.Name, "flags", _nFlags.ToString(),
                "name", Path.GetFileNameWithoutExtension(_sCsvFile), "csv", File.ReadAllText(_sCsvFile) };
            if (_CLIBase != null)
                aFields.AddRange(new[] { "letter", _CLIBase.Name, "pdf", Convert.ToBase64String(File.ReadAllBytes(_CLIBase.PdfFileName)) });
            return int.Parse(Call("merge", aFields.ToArray()));
        }

        /// <summary>
        /// POSTs the name, value pairs (and the session) and returns the answer. A failure sets
        /// LastErrorMessage and throws: TimedOut ("has timed out"), NotLoggedIn ("not logged in"),
        /// PostRejected for a refused login or post, else WebError.
        /// </summary>
        string Call(string _sRequest, params string[] _aNameValues)
        {
            string[] a = _aNameValues.Concat(new[] { "session", m_sSession }).ToArray();
            string sBody = string.Join("&", Enumerable.Range(0, a.Length / 2).Select(i => WebUtility.UrlEncode(a[2 * i]) + "=" + WebUtility.UrlEncode(a[2 * i + 1])));
            try
            {
                var req = (HttpWebRequest)WebRequest.Create(Url.TrimEnd('/') + "/" + _sRequest);
                req.Method = "POST";
                req.ContentType = "application/x-www-form-urlencoded";
                req.Timeout = req.ReadWriteTimeout = TimeoutSeconds * 1000;
                byte[] aBody = Encoding.UTF8.GetBytes(sBody);
                using (Stream s = req.GetRequestStream())
                    s.Write(aBody, 0, aBody.Length);
                using (WebResponse resp = req.GetResponse())
                using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    LastErrorMessage = "";
                    return r.ReadToEnd();
                }
            }
            catch (WebException e)
            {
                var resp = e.Response as HttpWebResponse;
                FenveviaPostLetterException plex;
                if (e.Status == WebExceptionStatus.Timeout)
                    plex = new FenveviaPostLetterException(string.Format("The {0} request has timed out", _sRequest), FenveviaPostLetterException.ErrorCodes.TimedOut, e.Message);
                else if (resp == null)
                    plex = new FenveviaPostLetterException(e.Message, FenveviaPostLetterException.ErrorCodes.WebError);
                else
                {
                    using (var r = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        plex = new FenveviaPostLetterException(r.ReadToEnd(),
                            resp.StatusCode == HttpStatusCode.Unauthorized ? FenveviaPostLetterException.ErrorCodes.NotLoggedIn
                            : (int)resp.StatusCode == 403 || (int)resp.StatusCode == 422 ? FenveviaPostLetterException.ErrorCodes.PostRejected
                            : FenveviaPostLetterException.ErrorCodes.WebError);
                    resp.Close();
                }
                LastErrorMessage = plex.Message;
                throw plex;
            }
        }
    }
}
