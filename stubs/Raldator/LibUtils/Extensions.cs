// Stand-in for the maker's Raldator.LibUtils extension methods.
using System;
using System.IO;
using System.Linq;

namespace Raldator.LibUtils
{
    public static class Extensions
    {
        public static bool IsTrue(this string _s)
        {
            return _s != null && new[] { "true", "1", "yes" }.Contains(_s.Trim().ToLowerInvariant());
        }

        public static bool IsEmpty(this string _s) { return string.IsNullOrEmpty(_s); }

        public static bool NotEmpty(this string _s) { return !string.IsNullOrEmpty(_s); }

        public static bool Has(this string _s, string _sPart)
        {
            return _s != null && _sPart != null && _s.IndexOf(_sPart, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool Ends(this string _s, string _sEnd)
        {
            return _s != null && _s.EndsWith(_sEnd, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Is(this string _s, string _sOther)
        {
            return string.Equals(_s, _sOther, StringComparison.OrdinalIgnoreCase);
        }

        public static string Left(this string _s, int _n) { return _s.Substring(0, Math.Min(_n, _s.Length)); }

        public static string ToYearMonthDayString(this DateTime _dt) { return _dt.ToString("yyyyMMdd"); }

        public static string ToBatchString(this DateTime _dt) { return _dt.ToString("yyyyMMdd_HHmmssfff"); }

        /// <summary>
        /// Files named by the pattern ("*", or a bare name without extension) whose extension is one
        /// of those given.
        /// </summary>
        public static FileInfo[] GetFilesByExtensions(this DirectoryInfo _di, string _sNamePattern, string[] _aExtensions, bool _bRecurse = false)
        {
            return _di.GetFiles(_sNamePattern + ".*", _bRecurse ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly)
                .Where(f => _aExtensions.Any(e => f.Extension.Is(e)))
                .Where(f => _sNamePattern.Contains("*") || Path.GetFileNameWithoutExtension(f.Name) == _sNamePattern)
                .ToArray();
        }

        public static int SetFlag(this int _nFlags, DbaseUtils.PostingFlags _Flag) { return _nFlags | (int)_Flag; }
    }

    public static class DbaseUtils
    {
        [Flags]
        public enum PostingFlags { FirstClass = 1, Colour = 2, Simplex = 4, Previouslysubmitted = 8, ReadOnly = 16 }
    }
}
