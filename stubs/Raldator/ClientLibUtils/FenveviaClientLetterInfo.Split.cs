// Stand-in for the maker's Raldator.ClientLibUtils letter splitting: PdfPig reads the pages and writes each letter.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Raldator.LibUtils;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;
using UglyToad.PdfPig.Writer;

namespace Raldator.ClientLibUtils
{
    public partial class FenveviaClientLetterInfo
    {
        /// <summary> Every _nPages pages make a letter; the last takes what is left. </summary>
        public FenveviaClientSplitLetterInfo[] SplitPdfByPageCount(int _nPages)
        {
            if (_nPages < 1)
                throw new ArgumentOutOfRangeException("_nPages", _nPages, "The split page count must be at least 1");
            using (PdfDocument doc = PdfDocument.Open(PdfFileName))
                return MakeLetters(doc.NumberOfPages, Enumerable.Range(0, (doc.NumberOfPages + _nPages - 1) / _nPages).Select(i => 1 + i * _nPages));
        }

        /// <summary>
        /// A letter starts at each page whose text inside _Rect (points from the page's bottom-left)
        /// holds _sKeyword; pages before the first such page make a letter of their own.
        /// </summary>
        public FenveviaClientSplitLetterInfo[] SplitPdfByKeyword(string _sKeyword, RectangleF _Rect)
        {
            using (PdfDocument doc = PdfDocument.Open(PdfFileName))
            {
                IEnumerable<int> starts = doc.GetPages().Where(p => GetTextInRect(p, _Rect).Contains(_sKeyword)).Select(p => p.Number);
                return MakeLetters(doc.NumberOfPages, new[] { 1 }.Concat(starts).Distinct());
            }
        }

        FenveviaClientSplitLetterInfo[] MakeLetters(int _nPageCount, IEnumerable<int> _FirstPages)
        {
            int[] firsts = _FirstPages.Concat(new[] { _nPageCount + 1 }).ToArray();
            return Enumerable.Range(0, firsts.Length - 1)
                .Select(i => new FenveviaClientSplitLetterInfo(this, i + 1, firsts[i], firsts[i + 1] - 1)).ToArray();
        }

        /// <summary>
        /// The letters whose centre lies inside _Rect, in the page's order; a gap wider than the
        /// letter's width divided by PdfPrintUtils.SpaceWidthDivisor, or a new line, reads as a space.
        /// </summary>
        static string GetTextInRect(Page _Page, RectangleF _Rect)
        {
            var sb = new StringBuilder();
            Letter prev = null;
            foreach (Letter l in _Page.Letters.Where(l => _Rect.Contains((float)l.BoundingBox.Centroid.X, (float)l.BoundingBox.Centroid.Y)))
            {
                if (prev != null && (l.StartBaseLine.Y != prev.EndBaseLine.Y
                    || l.StartBaseLine.X - prev.EndBaseLine.X > prev.Width / PdfPrintUtils.SpaceWidthDivisor))
                    sb.Append(' ');
                sb.Append(l.Value);
                prev = l;
            }
            return sb.ToString();
        }
    }

    /// <summary> Pages _nFirstPage to _nLastPage (1-based) of a letter, as part _nPart of its split. </summary>
    public class FenveviaClientSplitLetterInfo
    {
        readonly FenveviaClientLetterInfo m_Source;
        readonly int m_nPart;
        readonly int m_nFirstPage;
        readonly int m_nLastPage;

        public FenveviaClientSplitLetterInfo(FenveviaClientLetterInfo _Source, int _nPart, int _nFirstPage, int _nLastPage)
        {
            m_Source = _Source;
            m_nPart = _nPart;
            m_nFirstPage = _nFirstPage;
            m_nLastPage = _nLastPage;
        }

        /// <summary>
        /// Writes the pages to "name_part.pdf" in the local temp folder, name being the source's
        /// file name without its in-progress ".ip" and its extension.
        /// </summary>
        public FenveviaClientLetterInfo ExtractLetterInfo()
        {
            string sName = Path.GetFileName(m_Source.PdfFileName);
            if (sName.Ends(".ip"))
                sName = sName.Left(sName.Length - ".ip".Length);
            string sFile = Path.Combine(ProductSettings.LocalTempFolder, string.Format("{0}_{1}.pdf", Path.GetFileNameWithoutExtension(sName), m_nPart));
            using (PdfDocument doc = PdfDocument.Open(m_Source.PdfFileName))
            using (var builder = new PdfDocumentBuilder())
            {
                for (int p = m_nFirstPage; p <= m_nLastPage; p++)
                    builder.AddPage(doc, p);
                File.WriteAllBytes(sFile, builder.Build());
            }
            return new FenveviaClientLetterInfo(sFile) { PageCount = m_nLastPage - m_nFirstPage + 1 };
        }
    }
}
