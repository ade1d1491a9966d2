// Stand-in for the maker's Raldator.LibUtils tracer: levelled trace lines, prefixed with the caller, appended to one file.
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Raldator.ClientLibUtils;

namespace Raldator.LibUtils
{
    public static class FenveviaTracer
    {
        public enum Level { None, Error, Info, Trace }

        static readonly object m_Lock = new object();
        public static Level TraceLevel { get; private set; }
        public static string TraceFile { get; private set; }
        static bool m_bToEventLog;

        public static void Init(string _sLevel, string _sFile)
        {
            Level level;
            TraceLevel = Enum.TryParse(_sLevel, true, out level) ? level : Level.Error;
            TraceFile = _sFile;
            m_bToEventLog = false;
        }

        /// <summary> The app settings' "TraceFile" holds a setting such as "{info}drop.log". </summary>
        public static void Init(NameValueCollection _AppSettings, bool traceToEventLog)
        {
            Init(_AppSettings["TraceFile"], traceToEventLog);
        }

        /// <summary> "{level}file": the file lies in the common data folder's log folder. </summary>
        public static void Init(string _sTraceSetting, bool traceToEventLog)
        {
            Match m = Regex.Match(_sTraceSetting ?? "", @"^\{(\w*)\}(.*)$");
            string sFile = m.Success ? m.Groups[2].Value : _sTraceSetting;
            if (string.IsNullOrEmpty(sFile))
                sFile = "trace.log";
            string sLogFolder = Path.Combine(ProductSettings.CommonDataFolder, "log");
            Utils.CreateDirectoryIfNotExists(sLogFolder);
            Init(m.Success ? m.Groups[1].Value : "error", Path.Combine(sLogFolder, sFile));
            m_bToEventLog = traceToEventLog;
        }

        /// <summary> Re-reads the level from the braces of the settings' trace value. </summary>
        public static void RefreshAppSettingsTraceLevel(FenveviaConfigSettings _Settings, string _sKey)
        {
            Match m = Regex.Match(_Settings[_sKey], @"^\{(\w*)\}");
            Level level;
            if (m.Success && Enum.TryParse(m.Groups[1].Value, true, out level))
                TraceLevel = level;
        }

        public static string TimeDiff(DateTime _dtStart)
        {
            return string.Format("{0:0.000}s", (DateTime.Now - _dtStart).TotalSeconds);
        }

        public static void Trace(string _sFormat, params object[] _args) { Write(Level.Trace, _sFormat, _args); }
        public static void Info(string _sFormat, params object[] _args) { Write(Level.Info, _sFormat, _args); }
        public static void Error(string _sFormat, params object[] _args) { Write(Level.Error, _sFormat, _args); }
        public static void Info(Exception _ex) { Write(Level.Info, "() {0}", new object[] { _ex }); }
        public static void Error(Exception _ex) { Write(Level.Error, "() {0}", new object[] { _ex }); }

        static void Write(Level _level, string _sFormat, object[] _args)
        {
            if (_level > TraceLevel || string.IsNullOrEmpty(TraceFile))
                return;
            MethodBase caller = new StackFrame(2).GetMethod();
            string sText = (_args == null || _args.Length == 0) ? _sFormat : FenveviaLogger.SafeFormat(_sFormat, _args);
            string sLine = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-5} [{2}] {3}.{4}{5}", DateTime.Now, _level,
                Thread.CurrentThread.ManagedThreadId, caller == null ? "" : caller.DeclaringType.Name, caller == null ? "" : caller.Name, sText);
            lock (m_Lock)
            {
                try
                {
                    File.AppendAllText(TraceFile, sLine + Environment.NewLine);
                }
                catch (IOException)
                {
                }
            }
            if (m_bToEventLog && _level == Level.Error)
                Console.Error.WriteLine(sLine);
        }
    }
}
