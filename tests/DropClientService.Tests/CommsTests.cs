/*
 * Drives the running service through its net.tcp comms endpoint and through its SMTP fail
 * notifications. The first test posts one PDF, switches the API server to reject, drops a second
 * PDF, and then asks the service over WCF for its monitor statuses and its message list. The
 * second test runs a tiny SMTP listener on a loopback port, points the service at it with fail
 * notification on, and waits for a mail about a rejected post. The listener thread and the test
 * share the mail list under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading;
using Raldator.ClientLibUtils;
using WebApiServer;
using Xunit;

namespace DropClientService.Tests
{
    public class CommsTests
    {
        [Fact]
        public void ManagerGetsEachMonitorsStatusAndTheMessagesOverWcf()
        {
            using (var d = new ApiDrop())
            {
                // This address overrides the one DropTestEnvironment set, so the test knows where
                // to dial. It is written before StartService, so the service listens on it.
                string sAddress = "net.tcp://127.0.0.1:" + DropTestEnvironment.FreePort() + "/";
                d.Env.Settings["commshost"] = sAddress;
                ApiDrop.Pdf(d.Env.Folder("inbox/good.pdf"));
                d.Env.StartService();
                // Waiting for good.pdf to reach posted before switching the mode keeps the first
                // file out of the rejection.
                d.WaitForFile("posted");
                d.Api.Mode = Server.PostMode.Reject;
                ApiDrop.Pdf(d.Env.Folder("inbox/bad.pdf"));
                d.WaitForFile("failed");

                // A plain NetTcpBinding with security off, dialled at the same address the service
                // was given.
                var factory = new ChannelFactory<IFenveviaServerComms>(new NetTcpBinding(SecurityMode.None), sAddress);
                IFenveviaServerComms comms = factory.CreateChannel();
                // index ~ title ~ status ~ posted ~ failed ~ last web API error
                string[] aStatuses = comms.GetMonitorStatuses();
                Assert.Single(aStatuses);
                // The index filter skips field 2, the status, so the fields compared are index,
                // title, posted count and failed count: 0, root, 1, 1.
                Assert.Equal(new[] { "0", "root", "1", "1" }, aStatuses[0].Split('~').Where((f, i) => i != 2).Take(4));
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
            // Connections are served one at a time. listener.Stop in the finally block makes
            // AcceptTcpClient throw SocketException, which ends the loop quietly. IsBackground
            // keeps the thread from holding the process open.
            new Thread(() => { try { for (;;) ServeSmtp(listener.AcceptTcpClient(), aMails); } catch (SocketException) { } }) { IsBackground = true }.Start();
            try
            {
                using (var d = new ApiDrop())
                {
                    d.Env.Settings["SMTP server"] = "127.0.0.1";
                    // Port 0 let the OS choose the port, so the chosen one is read back from
                    // LocalEndpoint.
                    d.Env.Settings["SMTP port"] = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
                    d.Env.Set("notifyfails", "true");
                    d.Env.Set("notifyfailtime", "1");
                    d.Env.Set("notifyemail", "ops@example.com");
                    d.Api.Mode = Server.PostMode.Reject;
                    d.Env.StartService();
                    // The monitor exists only after StartService, so its event interval can be
                    // shortened only here, keeping the notify check well inside the 30 second
                    // wait.
                    DropClientService.DropConfigMonitors[0].EventMonitor.Interval = 2;
                    ApiDrop.Pdf(d.Env.Folder("inbox/bad.pdf"));

                    // aMails is filled on the listener thread, so it is read under the same lock
                    // that ServeSmtp takes.
                    Assert.True(DropTestEnvironment.WaitFor(() => { lock (aMails) return aMails.Any(); }, 30));
                    // The first entry holds the whole dialogue, both the envelope commands and the
                    // body, so the recipient and the body text can both be found in it.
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
                // Every client line is kept; a null line means the client closed the connection.
                while ((sLine = reader.ReadLine()) != null)
                {
                    sMail += sLine + "\n";
                    // After DATA the body is read up to the lone dot line, which ends it and is
                    // not stored; the dot then gets the reply below.
                    if (sLine.StartsWith("DATA"))
                    {
                        writer.WriteLine("354 go on");
                        while ((sLine = reader.ReadLine()) != null && sLine != ".")
                            sMail += sLine + "\n";
                    }
                    // Every command, and the end of the body, is answered 250 except QUIT, which
                    // gets 221.
                    writer.WriteLine(sLine.StartsWith("QUIT") ? "221 bye" : "250 ok");
                    if (sLine.StartsWith("QUIT"))
                        break;
                }
                // The mail is added only once the dialogue ends, by QUIT or by the client closing.
                lock (_aMails)
                    _aMails.Add(sMail);
            }
        }
    }
}
