using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Raldator.ClientLibUtils;
using Xunit;

namespace DropClientService.Tests
{
    public class CommsTests
    {
        /// <summary> Calls the Inbox's callback as the poster does when the web API answers. </summary>
        static void PostFinished(DropTestEnvironment _env, string _sName, FenveviaPostLetterException _PLEX)
        {
            string sFile = _env.Folder(_sName);
            File.WriteAllText(sFile, "%PDF-1.4");
            var inbox = DropClientService.DropConfigMonitors[0].InboxFolderMonitor;
            inbox.GetType().GetMethod("OnPostFinished", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(inbox, new object[] { new FenveviaClientLetterInfo(sFile) { SubmitCode = "SC1" }, new FenveviaClientLetterInfo[0], _PLEX });
        }

        static FenveviaPostLetterException Rejected()
        {
            return new FenveviaPostLetterException("rejected", FenveviaPostLetterException.ErrorCodes.PostRejected);
        }

        [Fact]
        public void ManagerGetsEachMonitorsStatusAndTheMessagesOverWcf()
        {
            using (var env = new DropTestEnvironment())
            {
                string sAddress = "net.tcp://127.0.0.1:" + DropTestEnvironment.FreePort() + "/";
                env.Settings["commshost"] = sAddress;
                env.StartService();
                PostFinished(env, "good.pdf", null);
                PostFinished(env, "bad.pdf", Rejected());

                var factory = new ChannelFactory<IFenveviaServerComms>(new NetTcpBinding(SecurityMode.None), sAddress);
                IFenveviaServerComms comms = factory.CreateChannel();
                // index ~ title ~ status (4: PostFailure) ~ posted ~ failed ~ last web API error
                string[] aStatuses = comms.GetMonitorStatuses();
                Assert.Single(aStatuses);
                Assert.StartsWith("0~root~4~1~1~", aStatuses[0]);
                string[] aMessages = comms.GetMessages();
                Assert.Contains(aMessages, m => m.Contains("good.pdf"));
                Assert.Contains(aMessages, m => m.Contains("bad.pdf"));
                factory.Close();
            }
        }

        [Fact]
        public void FailedPostIsMailedToNotifyEmailWithinTheInterval()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var aMails = new List<string>();
            new Thread(() => { try { for (;;) ServeSmtp(listener.AcceptTcpClient(), aMails); } catch (SocketException) { } }) { IsBackground = true }.Start();
            try
            {
                using (var env = new DropTestEnvironment())
                {
                    env.Settings["SMTP server"] = "127.0.0.1";
                    env.Settings["SMTP port"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
                    env.Set("notifyfails", "true");
                    env.Set("notifyfailtime", "1");
                    env.Set("notifyemail", "ops@example.com");
                    env.StartService();
                    DropClientService.DropConfigMonitors[0].EventMonitor.Interval = 2;
                    PostFinished(env, "bad.pdf", Rejected());

                    Assert.True(DropTestEnvironment.WaitFor(() => { lock (aMails) return aMails.Any(); }, 20));
                    Assert.Contains("RCPT TO:<ops@example.com>", aMails[0]);
                    Assert.Contains("Letters failed to post", aMails[0]);
                    Assert.Contains("bad.pdf", aMails[0]);
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        /// <summary> Just enough SMTP to take one mail; the whole dialogue is kept. </summary>
        static void ServeSmtp(TcpClient _Client, List<string> _aMails)
        {
            using (_Client)
            using (var reader = new StreamReader(_Client.GetStream()))
            using (var writer = new StreamWriter(_Client.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
            {
                string sMail = "", sLine;
                writer.WriteLine("220 localhost");
                while ((sLine = reader.ReadLine()) != null)
                {
                    sMail += sLine + "\n";
                    if (sLine.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        while ((sLine = reader.ReadLine()) != null && sLine != ".")
                            sMail += sLine + "\n";
                    }
                    writer.WriteLine(sLine.StartsWith("QUIT") ? "221 bye" : "250 ok");
                    if (sLine.StartsWith("QUIT"))
                        break;
                }
                lock (_aMails)
                    _aMails.Add(sMail);
            }
        }
    }
}
