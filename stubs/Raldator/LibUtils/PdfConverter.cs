// Stand-in for the maker's Raldator.LibUtils Word to PDF converter: LibreOffice does the converting.
using System;
using System.Diagnostics;
using System.IO;

namespace Raldator.LibUtils
{
    public static class PdfConverter
    {
        static readonly object m_Lock = new object();

        /// <summary>
        /// Writes the PDF beside the document and returns its path. One conversion at a time, with
        /// a LibreOffice profile of its own in the local temp folder, so that no other soffice
        /// (another install's, or the user's) takes the job over or locks the profile.
        /// </summary>
        public static string ConvertWordToPdf(string _sFilename)
        {
            string sOutDir = Path.GetDirectoryName(Path.GetFullPath(_sFilename));
            string sProfile = new Uri(Path.Combine(ProductSettings.LocalTempFolder, "soffice-profile")).AbsoluteUri;
            var psi = new ProcessStartInfo("soffice", string.Format("-env:UserInstallation={0} --headless --convert-to pdf --outdir \"{1}\" \"{2}\"",
                sProfile, sOutDir, Path.GetFullPath(_sFilename)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            string sPdf = Path.Combine(sOutDir, Path.GetFileNameWithoutExtension(_sFilename) + ".pdf");
            lock (m_Lock)
            {
                using (Process p = Process.Start(psi))
                {
                    var error = p.StandardError.ReadToEndAsync();
                    string sError = p.StandardOutput.ReadToEnd() + error.Result;
                    p.WaitForExit();
                    if (p.ExitCode != 0 || !File.Exists(sPdf))
                        throw new IOException(string.Format("Conversion of '{0}' to PDF failed: {1}", _sFilename, sError.Trim()));
                }
            }
            return sPdf;
        }
    }
}
