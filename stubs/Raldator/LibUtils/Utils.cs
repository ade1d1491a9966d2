// Stand-in for the maker's Raldator.LibUtils file and thread helpers.
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace Raldator.LibUtils
{
    public static class Utils
    {
        static readonly Random m_Random = new Random();

        public static void CreateDirectoryIfNotExists(string _sPath)
        {
            if (!Directory.Exists(_sPath))
                Directory.CreateDirectory(_sPath);
        }

        /// <summary> Gives every user full access: an ACL rule on Windows, the mode bits elsewhere. </summary>
        public static void SetDirectoryAccessAllUsers(string _sPath)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                using (Process p = Process.Start(new ProcessStartInfo("chmod", "a+rwx \"" + _sPath + "\"") { UseShellExecute = false }))
                    p.WaitForExit();
                return;
            }
            DirectoryInfo di = new DirectoryInfo(_sPath);
            DirectorySecurity ds = di.GetAccessControl();
            ds.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            di.SetAccessControl(ds);
        }

        public static void FileForceCopy(string _sSource, string _sTarget)
        {
            File.Copy(_sSource, _sTarget, true);
        }

        /// <summary> Moves the file, replacing any file already at the target. </summary>
        public static void FileForceMove(string _sSource, string _sTarget)
        {
            if (_sSource == _sTarget)
                return;
            if (File.Exists(_sTarget))
                File.Delete(_sTarget);
            File.Move(_sSource, _sTarget);
        }

        /// <summary> True when nothing else holds the file open. </summary>
        public static bool FileTryGetExclusiveAccess(string _sFilename)
        {
            try
            {
                using (new FileStream(_sFilename, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public static void DeleteFilesOlderThan(DirectoryInfo _di, DateTime _dtOlderThan)
        {
            if (!_di.Exists)
                return;
            foreach (FileInfo fi in _di.GetFiles())
            {
                if (fi.LastWriteTime < _dtOlderThan)
                    fi.Delete();
            }
        }

        public static string CreateSubmitCode(ProductSettings.Feature _Feature)
        {
            lock (m_Random)
                return string.Format("{0}{1:yyMMddHHmmss}{2:X4}", _Feature.ToString().Left(2).ToUpperInvariant(), DateTime.Now, m_Random.Next(0x10000));
        }

        const string SUBMIT_CODE_PATTERN = @"_SC\[([A-Za-z0-9]+)\]";

        /// <summary> "a.pdf" becomes "a_SC[code].pdf". </summary>
        public static string AppendSubmitCodeToFilename(string _sFilename, string _sSubmitCode)
        {
            string sExt = Path.GetExtension(_sFilename);
            return _sFilename.Left(_sFilename.Length - sExt.Length) + "_SC[" + _sSubmitCode + "]" + sExt;
        }

        /// <summary> The code that AppendSubmitCodeToFilename put in the name, or "". </summary>
        public static string GetSubmitCodeFromFilename(string _sFilename)
        {
            Match m = Regex.Match(Path.GetFileName(_sFilename), SUBMIT_CODE_PATTERN);
            return m.Success ? m.Groups[1].Value : "";
        }

        /// <summary> Sets the current thread's priority from the named app setting, when it holds one. </summary>
        public static void ChangeThreadPriority(string _sAppSettingKey)
        {
            ThreadPriority priority;
            if (Enum.TryParse(ConfigurationManager.AppSettings[_sAppSettingKey], true, out priority))
                Thread.CurrentThread.Priority = priority;
        }

        /// <summary>
        /// True once in the first hour after each midnight; the flag remembers that it was given.
        /// </summary>
        public static bool IsJustAfterMidnight(ref bool _bAfterMidnight)
        {
            bool bInHour = DateTime.Now.Hour == 0;
            bool bFirst = bInHour && !_bAfterMidnight;
            _bAfterMidnight = bInHour;
            return bFirst;
        }
    }
}
