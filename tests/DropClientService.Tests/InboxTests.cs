/*
 * Checks the inbox path end to end. PDFs dropped in the inbox are posted to the web API server
 * that ApiDrop starts. Rejected posts land in failed, held posts are retried under their submit
 * code, and Word files are converted before posting. Login failures first suspend the config and
 * later disable it. ApiDrop gives one DropTestEnvironment and one Server the same port, so the
 * installed Webservice points at that server, and its Dispose tears both down. Tests drop files
 * and then poll the data folders with WaitForFile, or build a monitor directly and call TryLogin
 * without the service.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Raldator;
using Raldator.LibUtils;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;
using WebApiServer;
using Xunit;

namespace DropClientService.Tests
{
    public class InboxTests
    {
        [Fact]
        public void PdfIsPostedWithTheConfigsTemplateAndFlags()
        {
            using (var d = new ApiDrop())
            {
                // Both flags are written before StartService, so the monitor loads them with the
                // config.
                d.Env.Set("firstclass", "true");
                d.Env.Set("simplex", "true");
                ApiDrop.Pdf(d.Env.Folder("inbox/a.pdf"));
                d.Env.StartService();
                // The posted file's name carries the submit code, and the server names its record
                // and its PDF copy after that code.
                string sCode = Utils.GetSubmitCodeFromFilename(d.WaitForFile("posted"));
                string sRecord = File.ReadAllText(Path.Combine(d.Api.Folder, sCode + ".txt"));
                Assert.Contains("template=Blank", sRecord);
                Assert.Contains("flags=5", sRecord);
                Assert.True(File.Exists(Path.Combine(d.Api.Folder, sCode + ".pdf")));
            }
        }

        [Fact]
        public void RejectedPostFailsAndTimedOutPostIsPostedAgainAsPreviouslySubmitted()
        {
            using (var d = new ApiDrop())
            {
                d.Api.Mode = Server.PostMode.Reject;
                ApiDrop.Pdf(d.Env.Folder("inbox/a.pdf"));
                d.Env.StartService();
                Assert.Contains("_PostRejected", d.WaitForFile("failed"));
                // A rejection is handled as an ordinary failure, not as a monitor error.
                Assert.DoesNotContain("Folder Monitor Error", d.Env.ReadLog());

                // Hold keeps the request for 4 s, longer than the client's 2 s timeout, so the
                // client gives up after the file has already been stamped with a submit code.
                d.Api.Mode = Server.PostMode.Hold;
                ApiDrop.Pdf(d.Env.Folder("inbox/b.pdf"));
                // A b_SC* file in the inbox shows the client stamped the code and left the file
                // for another try.
                string sCode = Utils.GetSubmitCodeFromFilename(d.WaitForFile("inbox", "b_SC*"));
                d.Api.Mode = Server.PostMode.Accept;
                Assert.Equal(sCode, Utils.GetSubmitCodeFromFilename(d.WaitForFile("posted")));
                // Exactly one record exists in the server folder, so the retry didn't make a
                // second one.
                Assert.Single(Directory.GetFiles(d.Api.Folder, "*.txt"));
                // failed still holds only a.pdf from the first part of the test.
                Assert.Single(Directory.GetFiles(d.Env.Folder("failed")));
            }
        }

        [Fact]
        public void WordDocumentIsConvertedPostedAndItsSourceDone()
        {
            using (var d = new ApiDrop())
            {
                string sText = d.Env.Folder("letter.txt");
                File.WriteAllText(sText, "Dear customer");
                // soffice turns the text file into inbox/letter.docx. A private UserInstallation
                // profile under the data path keeps it apart from any other LibreOffice instance.
                var psi = new ProcessStartInfo("soffice", string.Format("-env:UserInstallation={0} --headless --convert-to docx --outdir \"{1}\" \"{2}\"",
                    new Uri(d.Env.Folder("soffice")).AbsoluteUri, d.Env.Folder("inbox"), sText)) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                using (Process p = Process.Start(psi))
                    p.WaitForExit();
                d.Env.StartService();
                string sCode = Utils.GetSubmitCodeFromFilename(d.WaitForFile("posted", "letter_SC*.pdf"));
                Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(d.Api.Folder, sCode + ".pdf")));
                // The source is moved to done with a suffix after its full name, as the pattern
                // letter.docx_*.docx shows.
                Assert.Single(Directory.GetFiles(d.Env.Folder("done"), "letter.docx_*.docx"));
            }
        }

        [Fact]
        public void WrongPasswordSuspendsLoginsAfterThreeFailuresAndDisablesTheConfigAfterFifty()
        {
            // The install gets the password wrong, while the server knows only secret.
            using (var d = new ApiDrop("wrong"))
            {
                FenveviaDropConfigMonitor m = d.Monitor();
                // Four tries log only three Login Failed lines. After the third failure the config
                // is suspended, so the fourth try makes no login.
                for (int i = 0; i < 4; i++)
                    Assert.False(m.InboxFolderMonitor.TryLogin());
                Assert.Equal(3, Regex.Matches(d.Env.ReadLog(), "Login Failed").Count);
                Assert.Contains("Suspending this configuration", d.Env.ReadLog());

                // At most 2000 tries, stopping once Enabled turns false. By then 50 failures are
                // logged, the saved config is disabled, and reload.me has been written for the
                // service to pick up.
                for (int i = 0; i < 2000 && m.Configuration.Enabled; i++)
                    m.InboxFolderMonitor.TryLogin();
                Assert.Equal(50, Regex.Matches(d.Env.ReadLog(), "Login Failed").Count);
                Assert.False(d.Env.Config.Enabled);
                Assert.True(File.Exists(Path.Combine(ProductSettings.CommonDataFolder, "reload.me")));
            }
        }

        [Fact]
        public void UnknownTemplateIsInvalidAndAWorkFolderUnderTheInboxStopsRecursion()
        {
            using (var d = new ApiDrop())
            {
                d.Env.Set("template", "Nope");
                d.Env.Set("recurseinbox", "true");
                // posted now sits inside the inbox and would be rescanned by recursion, so the
                // loaded config reads RecurseInbox as false.
                d.Env.Set("posted", d.Env.Folder("inbox/posted"));
                FenveviaDropConfigMonitor m = d.Monitor();
                Assert.False(m.Configuration.RecurseInbox);
                // Login succeeds, yet the status is InvalidTemplate, because Nope is neither Blank
                // nor Letterhead.
                Assert.True(m.InboxFolderMonitor.TryLogin());
                Assert.Equal(FenveviaDropConfigMonitor.StatusType.InvalidTemplate, m.Status);
            }
        }
    }

    /// <summary>
    /// An install whose Webservice is a web API stand-in started here on a free port, knowing
    /// user:secret and the templates Blank and Letterhead; the client waits 2 s, a held post 4 s.
    /// </summary>
    sealed class ApiDrop : IDisposable
    {
        public readonly DropTestEnvironment Env;
        public readonly Server Api;

        public ApiDrop(string _sPassword = "secret")
        {
            int nPort = DropTestEnvironment.FreePort();
            Env = new DropTestEnvironment("http://127.0.0.1:" + nPort + "/", "user", _sPassword);
            Env.Settings["WebService timeout"] = "2";
            // HoldSeconds 4 is twice the client timeout of 2 set just above, so a held post times
            // out on the client.
            Api = new Server(nPort, Env.Folder("webapi"), new Dictionary<string, string> { { "user", "secret" } }, new[] { "Blank", "Letterhead" }) { HoldSeconds = 4 };
            Api.Start();
        }

        public static void Pdf(string _sFile)
        {
            var b = new PdfDocumentBuilder();
            // One A4 page in points (595 by 842) with a line of Helvetica text gives a valid PDF
            // that the service can load.
            b.AddPage(595, 842).AddText("Dear customer", 12, new PdfPoint(50, 700), b.AddStandard14Font(Standard14Font.Helvetica));
            File.WriteAllBytes(_sFile, b.Build());
        }

        /// <summary> The monitor of the installed config, built and initialised as the service does. </summary>
        public FenveviaDropConfigMonitor Monitor()
        {
            var m = new FenveviaDropConfigMonitor(Env.Config);
            m.Initialise();
            return m;
        }

        /// <summary> The first file in the data folder that matches, waiting for one to come. </summary>
        public string WaitForFile(string _sFolder, string _sPattern = "*")
        {
            string[] a = { };
            // a is captured by the lambda, so the list from the last poll is what gets returned.
            // On a timeout, the folder and pattern become the assert message.
            Assert.True(DropTestEnvironment.WaitFor(() => (a = Directory.GetFiles(Env.Folder(_sFolder), _sPattern)).Length > 0), _sFolder + "/" + _sPattern);
            return a[0];
        }

        public void Dispose()
        {
            // Env is disposed first, so the service stops before the server it posts to.
            Env.Dispose();
            Api.Stop();
        }
    }
}
