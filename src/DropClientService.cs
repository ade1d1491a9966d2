/*
 * Runs the drop-folder work as a Windows service. OnStart opens the comms host, clears any reload
 * flag file, starts a five-second timer and builds one monitor per enabled config. Each tick
 * checks for a reload.me file in the common data folder; if it is there, all monitors are stopped,
 * rebuilt from the current config and the file is deleted, and every tick refreshes the trace
 * level. The static DropConfigMonitors list is shared with FenveviaDropServerComms, which reads it
 * under a lock to report statuses and messages. The timer object also serves as the lock that
 * keeps a reload and OnStop from running at once.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Timers;
using Raldator.ClientLibUtils;
using Raldator.LibUtils;
using System.Threading;
using System.Configuration;
using Raldator; using static Raldator.ProductSettings;


namespace DropClientService
{
    public class DropClientService : ServiceBase
    {
        /// <summary>
        /// A call with no argument binds to this constructor, not the optional-parameter one, so
        /// tracing set-up, the service name and the monitor list are only done when a bool is
        /// passed.
        /// </summary>
        public DropClientService()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Tracing is set up twice: first from the app config settings, then from the
        /// TraceFile-Service value in the client config, which replaces the first set-up once it
        /// loads. The flag argument is not read.
        /// </summary>
        public DropClientService(bool _bDebugMode = false)
        {
            FenveviaTracer.Init(ConfigurationManager.AppSettings, traceToEventLog:true);
            FenveviaConfigSettings settings = ClientUtils.OpenClientConfigSettings(Feature.Drop);
            FenveviaTracer.Init(settings["TraceFile-Service"], traceToEventLog: true);
            InitializeComponent();
            ServiceName = ProductSettings.GetServiceName(Feature.Drop);

            // The list is static so FenveviaDropServerComms can read the live monitors without
            // holding a reference to the service.
            DropConfigMonitors = new List<FenveviaDropConfigMonitor>();
        }

        /// <summary>
        /// Fires every five seconds on a thread-pool thread, and also serves as the lock object
        /// shared by reloads and OnStop.
        /// </summary>
        System.Timers.Timer m_UpdateTimer;
        public static List<FenveviaDropConfigMonitor> DropConfigMonitors { get; protected set; }
        FenveviaDropServerComms m_ClientServerComms;


        /// <summary>
        /// Runs the same start-up the service control manager would, for use outside it; OnStart
        /// does not read the array.
        /// </summary>
        public void DebugStartup()
        {
            string[] args = new string[2];
            OnStart(args);
        }

        protected override void OnStart(string[] args)
        {
            // The comms host is opened before any monitor exists, so its queries return empty
            // arrays until CreateAndStartThreads adds monitors.
            m_ClientServerComms = new FenveviaDropServerComms();
            m_ClientServerComms.Initialise(typeof(FenveviaDropServerComms));

            // A reload flag left from before start is removed, since the monitors built below read
            // the current config anyway.
            File.Delete(Path.Combine(ProductSettings.CommonDataFolder, "reload.me"));

            // Create a timer with a 5 second interval.
            m_UpdateTimer = new System.Timers.Timer(5000);
            // Hook up the Elapsed event for the timer. 
            m_UpdateTimer.Elapsed += OnUpdateTimer;
            m_UpdateTimer.Enabled = true;
            GC.KeepAlive(m_UpdateTimer);

            CreateAndStartThreads();
        }

        /// <summary>
        /// The timer is disposed first so no new tick starts, and the lock waits for any reload in
        /// progress before the monitors are stopped. Comms close last.
        /// </summary>
        protected override void OnStop()
        {
            m_UpdateTimer.Dispose();
            lock (m_UpdateTimer) StopAllThreads();

            if (m_ClientServerComms != null)
                m_ClientServerComms.Shutdown();
        }

        
        /// <summary>
        /// When reload.me appears, a tick within about five seconds stops every monitor, rebuilds
        /// them from the config and deletes the file in finally. Because the file is deleted even
        /// when the rebuild fails, a failed rebuild is not retried on the next tick.
        /// </summary>
        void OnUpdateTimer(Object source, ElapsedEventArgs e)
        {
            // notify client to reload!
            string reload = Path.Combine(ProductSettings.CommonDataFolder, "reload.me");
            // A tick that comes while a reload still runs waits for it, then finds the flag gone.
            lock (m_UpdateTimer)
            if (File.Exists(reload))
            {
                try
                {
                    StopAllThreads();

                    CreateAndStartThreads();
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }
                finally
                {
                    File.Delete(reload);
                }
            }

            // This runs outside the lock, so every tick reopens the settings and a changed trace
            // level takes effect within about five seconds.
            FenveviaConfigSettings settings = ClientUtils.OpenClientConfigSettings(Feature.Drop);
            FenveviaTracer.RefreshAppSettingsTraceLevel(settings, "TraceFile-Service");
        }

        /// <summary>
        /// Needs DropConfigMonitors to be non-null, and runs both from OnStart and from a reload
        /// under the timer lock. The list is cleared, then each enabled config's monitor is
        /// initialised, added and started. Disabled configs get no monitor and are not listed.
        /// </summary>
        void CreateAndStartThreads()
        {
            FenveviaTracer.Info("()");

            FenveviaConfigSettings settings = ClientUtils.OpenClientConfigSettings(Feature.Drop);

            // start the exception logger
            m_ExcepMonitor = new FenveviaExceptionMonitor(settings);
            m_ExcepMonitor.SmtpSender.EmailInfo = ClientUtils.GetSmtpInfo(settings, null);
            m_ExcepMonitor.StartProcessing();

            // load each task and thread it!
            FenveviaDropConfig[] configs = FenveviaDropConfig.LoadAllConfigs(settings);
            lock (DropConfigMonitors) DropConfigMonitors.Clear();
            try
            {
                foreach (FenveviaDropConfig config in configs) 
                {
                    FenveviaDropConfigMonitor monitor = new FenveviaDropConfigMonitor(config);

                    // avoid the possibility of one failed initialization breaking all other monitors
                    try
                    {
                        if (monitor.Configuration.Enabled)
                        {
                            monitor.Initialise();

                            lock (DropConfigMonitors) DropConfigMonitors.Add(monitor);

                            monitor.StartProcessing();
                        }
                    }
                    catch (Exception ex)
                    {
                        FenveviaTracer.Error(ex);
                        // After a monitor fails, a one-second pause comes before the next config
                        // is tried.
                        Thread.Sleep(1000);
                    }
                }
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }

            FenveviaTracer.Info("() - return");
        }

        /// <summary>
        /// The exception monitor and every listed monitor are asked to stop first. The list is then
        /// polled every 100 ms until each monitor reports FinishedProcessing. There is no timeout,
        /// and an empty list ends at once because 0 equals the count.
        /// </summary>
        void StopAllThreads()
        {
            FenveviaTracer.Info("()");

            m_ExcepMonitor.StopProcessing();

            foreach (FenveviaDropConfigMonitor monitor in DropConfigMonitors)
            {
                monitor.StopProcessing();
            }

            for(;;)
            {
                int count = 0;
                foreach (FenveviaDropConfigMonitor monitor in DropConfigMonitors)
                {
                    if (monitor.FinishedProcessing)
                        count++;
                }

                if (count == DropConfigMonitors.Count)
                    break;

                Thread.Sleep(100);
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        FenveviaExceptionMonitor m_ExcepMonitor;

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }

        #endregion
    }



    /// <summary>
    /// Answers the comms host's status and message queries from the service's static monitor list,
    /// locking it so a reload cannot clear it mid-read.
    /// </summary>
    public class FenveviaDropServerComms : FenveviaServerComms
    {
        public FenveviaDropServerComms()
        {
        }

        /// <summary>
        /// Returns one status string per monitor, in list order.
        /// </summary>
        public override string[] GetMonitorStatuses()
        {
            List<string> arr = new List<string>();

            lock (DropClientService.DropConfigMonitors)
            foreach (FenveviaDropConfigMonitor monitor in DropClientService.DropConfigMonitors)
                arr.Add(monitor.ToStatusString());

            return arr.ToArray();
        }

        public override string[] GetMessages()
        {
            List<string> arr = new List<string>();

            // Messages from all monitors are joined in list order into one flat array.
            lock (DropClientService.DropConfigMonitors)
            foreach (FenveviaDropConfigMonitor monitor in DropClientService.DropConfigMonitors)
                arr.AddRange(monitor.Logger.GetMessages());

            return arr.ToArray();
        }
    }
}
