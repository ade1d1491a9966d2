/*
 * Builds a throwaway install for each test by calling the install host's Main with a random brand,
 * so settings, logs and data folders don't clash. Settings and Config reopen the installed
 * settings on each access, so a write made through Set or Settings is seen by the next read.
 * StartService and StopService run the service in this process, and Dispose stops it before it
 * deletes the common data, data path and local temp folders. The assembly attribute makes tests
 * run one at a time, which matters because DropClientService.DropConfigMonitors is static and
 * shared between them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Raldator;
using Raldator.ClientLibUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DropClientService.Tests
{
    /// <summary>
    /// One install under a brand of its own, so that its settings, logs and data folders are the
    /// test's alone; removed again on Dispose.
    /// </summary>
    public sealed class DropTestEnvironment : IDisposable
    {
        public readonly string DataPath;
        DropClientService m_Service;

        public DropTestEnvironment(string _sWebservice = "http://127.0.0.1:9/", string _sUserId = "user", string _sPassword = "secret")
        {
            // Eight hex characters of a fresh Guid, as in DropTest3f2a9c1b, give each instance its
            // own brand and data path.
            string sBrand = "DropTest" + Guid.NewGuid().ToString("N").Substring(0, 8);
            DataPath = Path.Combine(Path.GetTempPath(), sBrand);
            // Run asserts that the installer returns 0, so a failed install fails the constructor.
            Run(true, "/BrandName=" + sBrand, "/AppName=Mail", "/Webservice=" + _sWebservice, "/UserId=" + _sUserId,
                "/Password=" + _sPassword, "/DataPath=" + DataPath, "/DefCfg=true");
            // Mono serves no net.pipe client and its listener writes to the console: net.tcp here.
            Settings["commshost"] = "net.tcp://127.0.0.1:" + FreePort() + "/";
        }

        /// <summary>
        /// Binds port 0 so the OS picks an unused loopback port, then frees that port for the
        /// caller to bind.
        /// </summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int nPort = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return nPort;
        }

        /// <summary> Runs the installer through the install host. </summary>
        public static void Run(bool _bInstall, params string[] _aParameters)
        {
            // The verb comes first, followed by the /Key=Value parameters.
            Assert.Equal(0, InstallHost.Program.Main(new[] { _bInstall ? "install" : "uninstall" }.Concat(_aParameters).ToArray()));
        }

        /// <summary>
        /// Each get opens a new settings object, so code that writes several keys holds one
        /// instance, as Set does.
        /// </summary>
        public FenveviaConfigSettings Settings { get { return ClientUtils.OpenClientConfigSettings(ProductSettings.Feature.Drop); } }

        /// <summary>
        /// Only the first config in the list is returned.
        /// </summary>
        public FenveviaDropConfig Config { get { return FenveviaDropConfig.LoadAllConfigs(Settings)[0]; } }

        /// <summary> Sets a key of the installed config, such as "mergetype". </summary>
        public void Set(string _sKey, string _sValue)
        {
            FenveviaConfigSettings settings = Settings;
            // With one installed config, allconfigs holds just that config's id, so the key
            // becomes the id joined to the name by Path.Combine.
            settings[Path.Combine(settings["allconfigs"], _sKey)] = _sValue;
        }

        public string Folder(string _sName) { return Path.Combine(DataPath, _sName); }

        public string ReadLog()
        {
            string sLogs = Folder("logs");
            return string.Concat(Directory.GetFiles(sLogs, "*.log").Select(f =>
            {
                // FileShare.ReadWrite lets the log be read while the service still has it open for
                // writing.
                using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    return r.ReadToEnd();
            }));
        }

        public DropClientService StartService()
        {
            // m_Service is kept so that StopService and Dispose can stop the same instance later.
            m_Service = new DropClientService(true);
            m_Service.DebugStartup();
            return m_Service;
        }

        public void StopService()
        {
            if (m_Service == null)
                return;
            // OnStop is non-public, so it is called through reflection, and it runs before
            // Dispose.
            typeof(DropClientService).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_Service, null);
            m_Service.Dispose();
            m_Service = null;
        }

        /// <summary>
        /// Polls every 200 ms and returns true as soon as the condition holds. Even with _nSeconds
        /// at 0 the condition is still tried once before the deadline is checked.
        /// </summary>
        public static bool WaitFor(Func<bool> _Condition, int _nSeconds = 30)
        {
            DateTime dtEnd = DateTime.Now.AddSeconds(_nSeconds);
            while (!_Condition())
            {
                if (DateTime.Now > dtEnd)
                    return false;
                Thread.Sleep(200);
            }
            return true;
        }

        public void Dispose()
        {
            StopService();
            // CommonDataFolder and LocalTempFolder are removed as well, so a reload.me flag or
            // temp files can't leak into the next test.
            foreach (string sFolder in new[] { ProductSettings.CommonDataFolder, DataPath, ProductSettings.LocalTempFolder })
            {
                if (Directory.Exists(sFolder))
                    Directory.Delete(sFolder, true);
            }
        }
    }
}
