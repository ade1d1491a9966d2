// Stand-in for the maker's Raldator.ClientLibUtils XML processing: control file, processing classes, release schedule.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Raldator.LibUtils;

namespace Raldator.ClientLibUtils
{
    public class FenveviaOutputInfo
    {
        public enum ScheduledReleaseType { None, Custom }

        /// <summary> When the last release was; release times up to it are done. </summary>
        private DateTime m_dtLastRelease;

        public FenveviaOutputInfo(int _nId)
        {
        }

        public ScheduledReleaseType ReleaseType { get; set; }
        /// <summary> Times of day, ';' or ',' between them, such as "09:00;13:30". </summary>
        public string ReleaseTimeString { get; set; }
        /// <summary> Today's release times, earliest first; null when there is no schedule. </summary>
        public List<DateTime> ReleaseTimes { get; set; }

        /// <summary>
        /// Builds ReleaseTimes for today from ReleaseTimeString (a time that isn't one throws).
        /// _bFromMidnight true starts the day's schedule at midnight, so a time already gone by
        /// today is due at once; false starts it now, so only the times still to come are.
        /// </summary>
        public void MakeReleaseTimes(bool _bFromMidnight)
        {
            ReleaseTimes = ReleaseTimeString.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(s => s.Trim().NotEmpty())
                .Select(s => DateTime.Today + TimeSpan.Parse(s.Trim(), CultureInfo.InvariantCulture))
                .OrderBy(dt => dt).ToList();
            m_dtLastRelease = _bFromMidnight ? DateTime.Today : DateTime.Now;
        }

        /// <summary>
        /// True when a release time has come since the last release, which then becomes now: each
        /// release time gives one release.
        /// </summary>
        public bool TimedReleaseRequired()
        {
            DateTime dtNow = DateTime.Now;
            if (ReleaseTimes == null || !ReleaseTimes.Any(dt => dt > m_dtLastRelease && dt <= dtNow))
                return false;
            m_dtLastRelease = dtNow;
            return true;
        }
    }

    public class FenveviaAttachmentInfo
    {
        /// <summary> _sXmlFileName: the XML control file that the config names. </summary>
        public FenveviaAttachmentInfo(string _sXmlFileName, int _nId)
        {
            XmlFileName = _sXmlFileName;
        }

        public string XmlFileName { get; private set; }
    }

    /// <summary> Thrown by a processing class when the file should be tried again on a later cycle. </summary>
    public class FenveviaRetryXmlProcessingException : Exception
    {
        public FenveviaRetryXmlProcessingException(string _sMessage) : base(_sMessage) { }
    }

    /// <summary>
    /// A customer's processing class derives from this and has a constructor taking the letter
    /// and the settings.
    /// </summary>
    public abstract class FenveviaXmlAttachmentProcessor
    {
        protected FenveviaXmlAttachmentProcessor(FenveviaClientLetterInfo _CLI, FenveviaConfigSettings _Settings)
        {
            Letter = _CLI;
            Settings = _Settings;
        }

        /// <summary> The file being processed. </summary>
        protected FenveviaClientLetterInfo Letter { get; private set; }
        /// <summary> The Drop settings. </summary>
        protected FenveviaConfigSettings Settings { get; private set; }

        /// <summary>
        /// Creates the class that the settings name under _sKey: its full name, or for a class in
        /// another assembly in the service's folder "Namespace.Class, Assembly". Throws when the
        /// key has no class or the name is no processing class.
        /// </summary>
        public static FenveviaXmlAttachmentProcessor LoadExternalXmlAttachmentProcessor(string _sKey, FenveviaClientLetterInfo _CLI, FenveviaConfigSettings _Settings)
        {
            string sClassName = _Settings[_sKey];
            Type tClass = sClassName.IsEmpty() ? null : Type.GetType(sClassName, false);
            if (tClass == null || tClass.IsAbstract || !typeof(FenveviaXmlAttachmentProcessor).IsAssignableFrom(tClass))
                throw new TypeLoadException(string.Format("The settings' '{0}' names no XML processing class: '{1}'", _sKey, sClassName));
            return (FenveviaXmlAttachmentProcessor)Activator.CreateInstance(tClass, _CLI, _Settings);
        }

        /// <summary> Returns 0 for success. </summary>
        public abstract int OnPreSubmit(XmlNode _Node);
    }
}
