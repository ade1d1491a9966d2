// Stand-in for the maker's Raldator.ClientLibUtils web API client.
using System;
using System.Collections.Generic;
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

    public class FenveviaWebApiWrapper
    {
        /// <summary> An empty URL takes the Drop settings' "WebService URL". </summary>
        public FenveviaWebApiWrapper(ProductSettings.Feature _Feature, string _sUrl)
        {
            Url = _sUrl.NotEmpty() ? _sUrl : ClientUtils.OpenClientConfigSettings(_Feature)["WebService URL"];
            LastErrorMessage = "";
        }

        public string Url { get; private set; }
        public bool LoggedIn { get; private set; }
        public string LastErrorMessage { get; private set; }

        public void GetSystemOptions(bool _bForceLogin)
        {
            throw new NotImplementedException();
        }

        public void Login(string _sUsername, string _sPassword)
        {
            throw new NotImplementedException();
        }

        public List<FenveviaClientTemplateInfo> GetTemplates()
        {
            throw new NotImplementedException();
        }
    }
}
