// Stand-in for the maker's Raldator.LibUtils logger: a config's message log, one line a message, also kept for the manager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Raldator.LibUtils
{
    public class FenveviaLogger
    {
        readonly List<string> m_Messages = new List<string>();

        public FenveviaLogger(string _sFilename)
        {
            Filename = _sFilename;
        }

        public string Filename { get; private set; }

        /// <summary> Type is 'I', 'W' or 'E'. Placeholders without an argument are left empty. </summary>
        public void AddMessage(char _cType, string _sFormat, params object[] _args)
        {
            string sLine = string.Format("{0:yyyy-MM-dd HH:mm:ss}|{1}|{2}", DateTime.Now, _cType,
                (_args == null || _args.Length == 0) ? _sFormat : SafeFormat(_sFormat, _args));
            lock (m_Messages)
            {
                m_Messages.Add(sLine);
                File.AppendAllText(Filename, sLine + Environment.NewLine);
            }
        }

        public string[] GetMessages()
        {
            lock (m_Messages)
                return m_Messages.ToArray();
        }

        /// <summary> string.Format that pads missing arguments with "". </summary>
        public static string SafeFormat(string _sFormat, object[] _args)
        {
            int nNeeded = Regex.Matches(_sFormat, @"(?<!\{)\{(\d+)").Cast<Match>()
                .Select(m => int.Parse(m.Groups[1].Value) + 1).DefaultIfEmpty(0).Max();
            object[] args = _args.Concat(Enumerable.Repeat((object)"", Math.Max(0, nNeeded - _args.Length))).ToArray();
            return string.Format(_sFormat, args);
        }
    }
}
