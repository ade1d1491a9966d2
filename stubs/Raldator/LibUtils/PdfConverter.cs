// Stand-in for the maker's Raldator.LibUtils Word to PDF converter: LibreOffice does the converting.
using System;
using System.Diagnostics;
using System.IO;

namespace Raldator.LibUtils
{
    public static class PdfConverter
    {
        /// <summary> Writes the PDF beside the document and returns its path. </summary>
        public static string ConvertWordToPdf(string _sFilename)
        {
            string sOutDir = Path.GetDirectoryName(Path.GetFullPath(_sFilename));
            var psi = new ProcessStartInfo("soffice", string.Format("--headless --convert-to pdf --outdir \"{0}\" \"{1}\"", sOutDir, _sFilename))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            psi.EnvironmentVariables["HOME"] = Path.Combine(Path.GetTempPath(), "soffice-home");
            string sPdf = Path.Combine(sOutDir, Path.GetFileNameWithoutExtension(_sFilename) + ".pdf");
            using (Process p = Process.Start(psi))
            {
                string sError = p.StandardError.ReadToEnd() + p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0 || !File.Exists(sPdf))
                    throw new IOException(string.Format("Conversion of '{0}' to PDF failed: {1}", _sFilename, sError.Trim()));
            }
            return sPdf;
        }
    }
}
