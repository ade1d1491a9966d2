/*
 * Drives the merge folder under two merge types. Under mergetype 1 CSVs are posted on their own.
 * Under mergetype 2 a CSV waits for a PDF of the same name and is posted together with it. Results
 * are read from the posted and failed folders, the server's record files and the log.
 */
using System.IO;
using System.Linq;
using Raldator.LibUtils;
using WebApiServer;
using Xunit;

namespace DropClientService.Tests
{
    public class MergeTests
    {
        [Fact]
        public void CsvOnlyIsPostedAndCountedAndAnUnvalidatedCsvIsWarnedAboutAndPosted()
        {
            using (var d = new ApiDrop())
            {
                d.Env.Set("mergetype", "1");
                // good.csv has three data rows. The quoted comma stays inside its field and the
                // blank line is skipped, so the server records answer=3.
                File.WriteAllText(d.Env.Folder("merge/good.csv"), "name,street,town\nAnn,\"1, High St\",Leeds\nBob,2 Low St,York\n\nCy,3 Mid St,Hull\n");
                // The one row has three fields under a two-field header, so the file is logged as
                // not validated but is still posted.
                File.WriteAllText(d.Env.Folder("merge/bad.csv"), "name,town\nAnn,1 High St,Leeds\n");
                d.Env.StartService();
                // Both CSVs reach posted.
                Assert.True(DropTestEnvironment.WaitFor(() => Directory.GetFiles(d.Env.Folder("posted")).Length == 2));
                string sCode = Utils.GetSubmitCodeFromFilename(d.WaitForFile("posted", "good_SC*.csv"));
                Assert.Contains("answer=3", File.ReadAllText(Path.Combine(d.Api.Folder, sCode + ".txt")));
                string sLog = d.Env.ReadLog();
                Assert.Contains("Merged 'good.csv' pages from '" + sCode + "' to '3'", sLog);
                Assert.Contains("has not been validated: bad.csv", sLog);
                Assert.DoesNotContain("validated: good.csv", sLog);
            }
        }

        [Fact]
        public void BaseLetterMergeWaitsForItsLetterAndARejectedMergeFailsBoth()
        {
            using (var d = new ApiDrop())
            {
                d.Env.Set("mergetype", "2");
                File.WriteAllText(d.Env.Folder("merge/m.csv"), "name,town\nAnn,Leeds\n");
                d.Env.StartService();
                // For 6 seconds nothing is posted, because the CSV waits while m.pdf is missing.
                Assert.False(DropTestEnvironment.WaitFor(() => Directory.GetFiles(d.Env.Folder("posted")).Length > 0, 6));
                ApiDrop.Pdf(d.Env.Folder("merge/m.pdf"));
                string sCode = Utils.GetSubmitCodeFromFilename(d.WaitForFile("posted", "m_SC*.csv"));
                // The letter is posted under the CSV's submit code, which appears in brackets in
                // its name.
                Assert.True(File.Exists(d.Env.Folder("posted/m_SC[" + sCode + "].pdf")));
                Assert.True(File.Exists(Path.Combine(d.Api.Folder, sCode + ".pdf")));

                // a letter that isn't a PDF goes to Failed and its CSV waits
                File.WriteAllText(d.Env.Folder("merge/x.csv"), "name,town\nCy,Hull\n");
                File.WriteAllText(d.Env.Folder("merge/x.pdf"), "");
                Assert.NotNull(d.WaitForFile("failed", "x.pdf_*.pdf"));
                Assert.Contains("The base letter could not be loaded: x.pdf", d.Env.ReadLog());
                // merge is left holding only the CSV.
                Assert.Equal(new[] { "x.csv" }, Directory.GetFiles(d.Env.Folder("merge")).Select(Path.GetFileName));

                d.Api.Mode = Server.PostMode.Reject;
                File.WriteAllText(d.Env.Folder("merge/r.csv"), "name,town\nBob,York\n");
                ApiDrop.Pdf(d.Env.Folder("merge/r.pdf"));
                // With the server rejecting, both r.csv and r.pdf go to failed, named with
                // _PostRejected and a submit code.
                Assert.True(DropTestEnvironment.WaitFor(() => Directory.GetFiles(d.Env.Folder("failed"), "r.*_PostRejected_SC*").Length == 2));
            }
        }
    }
}
