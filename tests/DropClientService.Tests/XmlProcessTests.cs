/*
 * Checks the service's XML-driven processing of a dropped file, plus release-time scheduling. Drop
 * writes a control file with one node under the key CopyKey, turns on the xmlprocess settings,
 * maps CopyKey to a processor class name, drops a.txt into the xml folder and starts the service.
 * Each test then polls the folders or the log for one outcome: processed and moved, retried while
 * locked, failed, or left alone. The last test calls the release-time methods of
 * FenveviaOutputInfo directly and does not start the service.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Raldator.ClientLibUtils;
using Xunit;

namespace DropClientService.Tests
{
    public class XmlProcessTests
    {
        /// <summary>
        /// Drop stores this as the value for CopyKey. The first test expects a copy in the node's
        /// folder attribute, which shows that the named class does the processing.
        /// </summary>
        const string Processor = "Raldator.ClientLibUtils.CopyToFolderXmlProcessor";

        /// <summary>
        /// Turns XML processing on with a control file whose node has _sAttributes and the key
        /// "CopyKey", names _sClass (unless null) under that key, drops xml/a.txt, starts the service.
        /// </summary>
        static string Drop(DropTestEnvironment _Env, string _sAttributes, string _sClass)
        {
            string sControl = _Env.Folder("control.xml");
            // _sAttributes is inserted as-is, so callers pass a whole attribute such as
            // folder='...', or an empty string for none.
            File.WriteAllText(sControl, "<fenveviaAttachments><fenveviaAttachment key='CopyKey' " + _sAttributes + "/></fenveviaAttachments>");
            _Env.Set("xmlprocess", _Env.Folder("xml"));
            _Env.Set("xmlprocessout", _Env.Folder("xmlout"));
            _Env.Set("xmlprocessfile", sControl);
            _Env.Set("xmlprocesstype", "1");
            // Passing null leaves CopyKey unmapped, which the KeyWithNoClass test depends on.
            if (_sClass != null)
                _Env.Settings["CopyKey"] = _sClass;
            Directory.CreateDirectory(_Env.Folder("xml"));
            string sFile = Path.Combine(_Env.Folder("xml"), "a.txt");
            File.WriteAllText(sFile, "letter");
            // The service starts only after a.txt exists, so the first cycle already sees it.
            _Env.StartService();
            return sFile;
        }

        static string Copies(DropTestEnvironment _Env)
        {
            // CreateDirectory also returns an existing directory, so calling this more than once
            // in a test is harmless.
            return Directory.CreateDirectory(_Env.Folder("copies")).FullName;
        }

        [Fact]
        public void FileIsProcessedByTheNamedClassAndMovedToTheOutFolder()
        {
            using (var env = new DropTestEnvironment())
            {
                string sFile = Drop(env, "folder='" + Copies(env) + "'", Processor);
                // The moved file keeps its name, followed by an underscore, a suffix and the .txt
                // extension.
                Assert.True(DropTestEnvironment.WaitFor(() => Directory.Exists(env.Folder("xmlout")) &&
                    Directory.GetFiles(env.Folder("xmlout"), "a.txt_*.txt").Length == 1));
                Assert.False(File.Exists(sFile));
                Assert.Equal("letter", File.ReadAllText(Path.Combine(env.Folder("copies"), "a.txt")));
            }
        }

        [Fact]
        public void LockedTargetLeavesTheFileUnderItsNameForTheNextCycle()
        {
            using (var env = new DropTestEnvironment())
            {
                string sTarget = Path.Combine(Copies(env), "a.txt");
                File.WriteAllText(sTarget, "old");
                // FileShare.None holds the target locked until the using block ends, so the copy
                // cannot replace it.
                using (new FileStream(sTarget, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    string sFile = Drop(env, "folder='" + env.Folder("copies") + "'", Processor);
                    // Two retry messages show that at least two cycles passed while the target was
                    // locked.
                    Assert.True(DropTestEnvironment.WaitFor(() => Regex.Matches(env.ReadLog(), "will be retried").Count >= 2));
                    Assert.True(File.Exists(sFile));
                }
            }
        }

        [Fact]
        public void NodeWithoutFolderGivesFailedFile()
        {
            using (var env = new DropTestEnvironment())
            {
                string sFile = Drop(env, "", Processor);
                // A failed file stays in the xml folder, renamed with a suffix and a .FAILED
                // ending.
                Assert.True(DropTestEnvironment.WaitFor(() => Directory.GetFiles(env.Folder("xml"), "a.txt_*.txt.FAILED").Length == 1));
                Assert.False(File.Exists(sFile));
            }
        }

        [Fact]
        public void KeyWithNoClassLeavesTheFileAsItWas()
        {
            using (var env = new DropTestEnvironment())
            {
                string sFile = Drop(env, "folder='" + Copies(env) + "'", null);
                Assert.True(DropTestEnvironment.WaitFor(() => env.ReadLog().Contains("does not contain a key/value pair for 'CopyKey'")));
                // Exactly one file remains, the original, so it was neither renamed nor moved.
                Assert.Equal(new[] { sFile }, Directory.GetFiles(env.Folder("xml")));
            }
        }

        [Fact]
        public void ReleaseIsDueOnceWhenAReleaseTimeHasCome()
        {
            // If fewer than 10 seconds remain before midnight, the test sleeps past it. For
            // example, at 23:59:55 the 11-second sleep gives 00:00:06, and dtDue is 00:00:08 on
            // the same day.
            if (DateTime.Now.TimeOfDay > TimeSpan.FromDays(1) - TimeSpan.FromSeconds(10))
                Thread.Sleep(11000);    // the release time below must fall today
            DateTime dtDue = DateTime.Now.AddSeconds(2);
            // Two release times separated by "; ": midnight and dtDue as HH:mm:ss.
            var OI = new FenveviaOutputInfo(0) { ReleaseTimeString = "00:00; " + dtDue.ToString("HH:mm:ss") };

            OI.MakeReleaseTimes(false);     // from now: midnight has gone by
            Assert.False(OI.TimedReleaseRequired());
            // Sleeps until the due moment, about two seconds.
            Thread.Sleep(dtDue - DateTime.Now);
            Assert.True(OI.TimedReleaseRequired());
            // A due release is reported once and then consumed, so the second call is false.
            Assert.False(OI.TimedReleaseRequired());

            OI.MakeReleaseTimes(true);      // from midnight: the times gone by are due at once
            Assert.True(OI.TimedReleaseRequired());
        }
    }
}
