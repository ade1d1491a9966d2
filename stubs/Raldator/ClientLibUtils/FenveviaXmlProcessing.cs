// Stand-in for the maker's Raldator.ClientLibUtils XML processing: control file, processing classes, release schedule.
using System;
using System.Collections.Generic;
using System.Xml;

namespace Raldator.ClientLibUtils
{
    public class FenveviaOutputInfo
    {
        public enum ScheduledReleaseType { None, Custom }

        public FenveviaOutputInfo(int _nId)
        {
        }

        public ScheduledReleaseType ReleaseType { get; set; }
        public string ReleaseTimeString { get; set; }
        public List<DateTime> ReleaseTimes { get; set; }

        public void MakeReleaseTimes(bool _bFromNow)
        {
            throw new NotImplementedException();
        }

        public bool TimedReleaseRequired()
        {
            throw new NotImplementedException();
        }
    }

    public class FenveviaAttachmentInfo
    {
        public FenveviaAttachmentInfo(string _sXmlFileName, int _nId)
        {
            XmlFileName = _sXmlFileName;
        }

        public string XmlFileName { get; private set; }
    }

    public class FenveviaRetryXmlProcessingException : Exception
    {
        public FenveviaRetryXmlProcessingException(string _sMessage) : base(_sMessage) { }
    }

    public abstract class FenveviaXmlAttachmentProcessor
    {
        public static FenveviaXmlAttachmentProcessor LoadExternalXmlAttachmentProcessor(string _sKey, FenveviaClientLetterInfo _CLI, FenveviaConfigSettings _Settings)
        {
            throw new NotImplementedException();
        }

        /// <summary> Returns 0 for success. </summary>
        public abstract int OnPreSubmit(XmlNode _Node);
    }
}
