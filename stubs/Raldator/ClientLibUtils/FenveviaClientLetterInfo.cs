// Stand-in for the maker's Raldator.ClientLibUtils letter: a PDF file and what is posted with it.
using System;
using System.IO;
using UglyToad.PdfPig;

namespace Raldator.ClientLibUtils
{
    public partial class FenveviaClientLetterInfo
    {
        public FenveviaClientLetterInfo(string _sPdfFileName)
        {
            PdfFileName = _sPdfFileName;
            Name = Path.GetFileNameWithoutExtension(_sPdfFileName);
            SubmitCode = "";
        }

        public string PdfFileName { get; set; }
        public string Name { get; set; }
        public string SubmitCode { get; set; }
        public bool PreviouslySubmitted { get; set; }
        public int PageCount { get; set; }

        /// <summary>
        /// Opens the PDF (throwing when it is not one) and reads its page count. No caller reads a
        /// letter's text, so _bLoadText asks for nothing more.
        /// </summary>
        public void LoadFromPdfFile(bool _bLoadText = true)
        {
            using (PdfDocument doc = PdfDocument.Open(PdfFileName))
                PageCount = doc.NumberOfPages;
        }
    }
}
