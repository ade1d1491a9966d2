// Stand-in for the maker's Raldator.ClientLibUtils CSV checks.
using System;

namespace Raldator.ClientLibUtils
{
    public static class FenveviaCsvFileProcessor
    {
        public static bool IsValidated(string _sCsvFile)
        {
            throw new NotImplementedException();
        }
    }
}
