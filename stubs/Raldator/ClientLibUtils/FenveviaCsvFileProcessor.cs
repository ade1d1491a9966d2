// Stand-in for the maker's Raldator.ClientLibUtils CSV checks.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Raldator.ClientLibUtils
{
    public static class FenveviaCsvFileProcessor
    {
        /// <summary>
        /// A CSV of addressees is validated when its first non-blank row is a header naming every
        /// field, at least one addressee row follows, and every non-blank row has the header's
        /// field count. Fields are separated by commas; a comma inside double quotes is part of
        /// its field.
        /// </summary>
        public static bool IsValidated(string _sCsvFile)
        {
            string[][] aRows = File.ReadAllLines(_sCsvFile).Where(l => l.Trim().Length > 0)
                .Select(l => Regex.Split(l, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)")).ToArray();
            return aRows.Length > 1 && aRows[0].All(f => f.Trim().Trim('"').Length > 0) && aRows.All(r => r.Length == aRows[0].Length);
        }
    }
}
