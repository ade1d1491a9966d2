/*
 * Covers the service's lifecycle and the helpers it relies on. It checks install and uninstall
 * through the install host, that only enabled configs run, reloading when reload.me appears,
 * re-reading the trace level, stopping, and archive cleaning by file age. The last two tests need
 * no install. They check the submit code and in-progress filename helpers, and the extension
 * filter on DirectoryInfo. Every installed test uses its own DropTestEnvironment, so its folders
 * and settings are removed on Dispose.
 */
using System;
using System.IO;
using System.Linq;
using Raldator;
using Raldator.ClientLibUtils;
using Raldator.LibUtils;
using Xunit;

namespace DropClientService.Tests
{
    public class ServiceTests
    {
        [Fact]
        public void InstallWritesOneEnabledConfigAndUninstallRemovesTheSettings()
        {
            using (var env = new DropTestEnvironment())
            {
                FenveviaDropConfig[] configs = FenveviaDropConfig.LoadAllConfigs(env.Settings);
                Assert.Single(configs);
                Assert.True(configs[0].Enabled);
                // The password given to the installer is read back as the config's Password.
                Assert.Equal("secret", configs[0].Password);
                Assert.Equal(env.Folder("inbox"), configs[0].InboxFolder);
                Assert.True(Directory.Exists(env.Folder("posted")));

                // Uninstall runs without parameters; Settings is reopened afterwards only for its
                // Filename.
                DropTestEnvironment.Run(false);
                Assert.False(File.Exists(env.Settings.Filename));
            }
        }

        [Fact]
        public void ServiceRunsEnabledConfigsOnlyReloadsOnFlagAndStopsAll()
        {
            using (var env = new DropTestEnvironment())
            {
                // a second, disabled config beside the installed one
                FenveviaConfigSettings settings = env.Settings;
                // The new id is a braced Guid and is appended to the list with ';' as the
                // separator.
                string sFirst = settings["allconfigs"], sSecond = Guid.NewGuid().ToString("B");
                settings[Path.Combine(sSecond, "title")] = "off";
                settings[Path.Combine(sSecond, "enabled")] = "false";
                // A logs folder of its own keeps this config's lines out of env.ReadLog, which
                // reads only the logs folder.
                settings[Path.Combine(sSecond, "logs")] = env.Folder("logs2");
                settings["allconfigs"] = sFirst + ";" + sSecond;

                Assert.Equal(ProductSettings.GetServiceName(ProductSettings.Feature.Drop), env.StartService().ServiceName);
                // Single proves that the disabled config got no monitor.
                FenveviaDropConfigMonitor first = DropClientService.DropConfigMonitors.Single();
                Assert.Equal("root", first.Configuration.Title);
                // FinishedProcessing turning false shows the monitor has started its work.
                Assert.True(DropTestEnvironment.WaitFor(() => !first.FinishedProcessing));

                // a reload stops the old monitor, starts a new one and removes the flag
                string sReload = Path.Combine(ProductSettings.CommonDataFolder, "reload.me");
                File.WriteAllText(sReload, "");
                // The flag file is gone once the service has acted on it, and by then the old
                // monitor has finished.
                Assert.True(DropTestEnvironment.WaitFor(() => !File.Exists(sReload)));
                Assert.True(first.FinishedProcessing);
                FenveviaDropConfigMonitor second = DropClientService.DropConfigMonitors.Single();
                Assert.NotSame(first, second);
                Assert.True(DropTestEnvironment.WaitFor(() => !second.FinishedProcessing));
                // Two Started lines for the same root config, one for each monitor.
                Assert.Equal(2, env.ReadLog().Split('\n').Count(l => l.Contains("Drop Configuration 'root' Started.")));

                // the trace level is re-read from the settings on each tick
                env.Settings["TraceFile-Service"] = "{trace}mkzdropservice.log";
                // Pointing the trace file setting at a file raises the level to Trace within 10 s.
                Assert.True(DropTestEnvironment.WaitFor(() => FenveviaTracer.TraceLevel == FenveviaTracer.Level.Trace, 10));

                env.StopService();
                Assert.True(second.FinishedProcessing);
                Assert.Contains("Drop Configuration 'root' Stopped.", env.ReadLog());
            }
        }

        [Fact]
        public void CleanArchiveDeletesOnlyFilesOverSixtyDaysOld()
        {
            using (var env = new DropTestEnvironment())
            {
                string sOld = Path.Combine(env.Folder("posted"), "old.pdf"), sRecent = Path.Combine(env.Folder("failed"), "recent.pdf");
                File.WriteAllText(sOld, "");
                File.WriteAllText(sRecent, "");
                // 61 and 59 days fall on either side of the 60-day limit.
                File.SetLastWriteTime(sOld, DateTime.Now.AddDays(-61));
                File.SetLastWriteTime(sRecent, DateTime.Now.AddDays(-59));

                // CleanArchive is called on a monitor built from the config without Initialise.
                new FenveviaDropConfigMonitor(env.Config).CleanArchive();

                Assert.False(File.Exists(sOld));
                Assert.True(File.Exists(sRecent));
            }
        }

        [Fact]
        public void SubmitCodeAndInProgressSuffixSurviveTheRenames()
        {
            string sCode = Utils.CreateSubmitCode(ProductSettings.Feature.DropClient);
            // A name that already holds brackets and a space checks that the code is still found
            // past them.
            string sStamped = FenveviaFolderMonitor.AddInProgressSuffix(Utils.AppendSubmitCodeToFilename("/in/[Cust 1] letter.pdf", sCode));

            Assert.Equal(sCode, Utils.GetSubmitCodeFromFilename(sStamped));
            // A name with .ip but no submit code gives an empty string.
            Assert.Equal("", Utils.GetSubmitCodeFromFilename("/in/[Cust 1] letter.pdf.ip"));
            // Adding the suffix a second time leaves the name unchanged.
            Assert.Equal(sStamped, FenveviaFolderMonitor.AddInProgressSuffix(sStamped));
            // Stripping the suffix brings back the .pdf extension.
            Assert.EndsWith(".pdf", FenveviaFolderMonitor.StripInProgressSuffix(sStamped));
        }

        [Fact]
        public void GetFilesByExtensionsTakesAllOrOneBareName()
        {
            var di = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "DropTestFiles" + Guid.NewGuid().ToString("N")));
            try
            {
                foreach (string s in new[] { "a.pdf", "a.csv", "a.pdf.ip", "ab.pdf", "sub/c.docx" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(di.FullName, s)));
                    File.WriteAllText(Path.Combine(di.FullName, s), "");
                }
                string[] exts = { ".pdf", ".doc", ".docx", ".rtf" };

                // Without recursion only a.pdf and ab.pdf match. a.csv has the wrong extension,
                // a.pdf.ip ends in .ip, and c.docx sits in a subfolder.
                Assert.Equal(new[] { "a.pdf", "ab.pdf" }, di.GetFilesByExtensions("*", exts).Select(f => f.Name).OrderBy(n => n));
                // Passing true searches the subfolder too, adding c.docx for a total of 3.
                Assert.Equal(3, di.GetFilesByExtensions("*", exts, true).Length);
                // A bare name matches only that name plus an extension, so ab.pdf is left out.
                Assert.Equal("a.pdf", di.GetFilesByExtensions("a", exts).Single().Name);
            }
            finally
            {
                di.Delete(true);
            }
        }
    }
}
