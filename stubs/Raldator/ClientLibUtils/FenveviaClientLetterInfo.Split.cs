// Stand-in for the maker's Raldator.ClientLibUtils letter splitting.
using System;
using System.Drawing;

namespace Raldator.ClientLibUtils
{
    public partial class FenveviaClientLetterInfo
    {
        public FenveviaClientSplitLetterInfo[] SplitPdfByPageCount(int _nPages)
        {
            throw new NotImplementedException();
        }

        public FenveviaClientSplitLetterInfo[] SplitPdfByKeyword(string _sKeyword, RectangleF _Rect)
        {
            throw new NotImplementedException();
        }
    }

    public class FenveviaClientSplitLetterInfo
    {
        public FenveviaClientLetterInfo ExtractLetterInfo()
        {
            throw new NotImplementedException();
        }
    }
}
