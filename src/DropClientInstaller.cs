/*
 * Installs and removes the Drop Folder Windows service as a setup custom action. Install first
 * starts tracing to a temp log and initialises ProductSettings from the BrandName and AppName
 * parameters. This order matters because base.Install then calls OnBeforeInstall, which reads
 * ProductSettings for the service names before the child installers register the service. Install
 * then writes the client config, optionally installs a printer, creates Start Menu, desktop and
 * Startup shortcuts, creates the data folders and starts the service. Uninstall mirrors this:
 * base.Uninstall triggers OnBeforeUninstall, which names and stops the service, and then the
 * printer, shortcuts and config file are removed. Each step catches and logs its own exceptions so
 * that later steps still run.
 */
using Raldator.ClientLibUtils;
using Raldator.LibUtils;
using Raldator; using static Raldator.ProductSettings;
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;

namespace DropClientService
{
    /// <summary>
    /// RunInstaller(true) lets installutil and setup custom actions find this class and run its
    /// Install and Uninstall overrides.
    /// </summary>
    [System.ComponentModel.RunInstaller(true)]
    public class DropClientInstaller : Installer
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Makes the service run under the LocalSystem account, as set in InitializeComponent, with
        /// no user name or password.
        /// </summary>
        private ServiceProcessInstaller serviceProcessInstaller1;
        /// <summary>
        /// Registers the service with automatic start. Its names stay empty until OnBeforeInstall
        /// or OnBeforeUninstall fills them from ProductSettings.
        /// </summary>
        private ServiceInstaller FenveviaDropClientInstaller;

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
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.FenveviaDropClientInstaller = new System.ServiceProcess.ServiceInstaller();
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            // 
            // FenveviaDropClientInstaller
            // 
            this.FenveviaDropClientInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Username = null;
            // 
            // DropClientInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.FenveviaDropClientInstaller,
            this.serviceProcessInstaller1});

        }
        #endregion

        /// <summary>
        /// Only builds the two child installers; they do nothing until Install or Uninstall calls
        /// the matching base method.
        /// </summary>
        public DropClientInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs from inside base.Install, after Install has initialised ProductSettings, so the
        /// names below resolve for the brand given in the parameters. Errors are logged and the
        /// base step still runs.
        /// </summary>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            try
            {
                FenveviaTracer.Trace("() - setting service names");

                // The ServiceInstaller needs ServiceName set before the base install registers the
                // service. The display name and description are what the Services console shows.
                FenveviaDropClientInstaller.DisplayName = ProductSettings.GetServiceDisplayName(Feature.Drop);
                FenveviaDropClientInstaller.ServiceName = ProductSettings.GetServiceName(Feature.Drop);
                FenveviaDropClientInstaller.Description = "The Drop Folder service for " + ProductSettings.ProductName;            
                FenveviaTracer.Trace("() - set service names ok");
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }

            try
            {
                FenveviaTracer.Trace("() - calling base");
                base.OnBeforeInstall(savedState);
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
        }

        /// <summary>
        /// Every parameter comes from Context.Parameters, which hold the installer's command-line
        /// or custom-action arguments; a missing one reads as null. Failures in any step are logged
        /// and not thrown back to the installer.
        /// </summary>
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // Tracing starts first so that every later step, including the ProductSettings
                // set-up, writes to a log in the temp folder.
                FenveviaTracer.Init("Trace", Path.Combine(Path.GetTempPath(), "mkzdropclientinstall.log"));

                // get the brand and version
                ProductSettings.Initialise(Context.Parameters["BrandName"], Context.Parameters["AppName"]);

                FenveviaTracer.Trace("() - Installing " + ProductSettings.GetProductFeatureName(Feature.Drop));

                // write the settings
                try
                {
                    // The common data folder must exist and be open to all users before the config
                    // and log subfolders and the config file are written below. A failure shows a
                    // message box, but the install continues.
                    Utils.CreateDirectoryIfNotExists(ProductSettings.CommonDataFolder);
                    Utils.SetDirectoryAccessAllUsers(ProductSettings.CommonDataFolder);
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                    MessageBox.Show(String.Format("Unable to set access rights on folder {0}", ProductSettings.CommonDataFolder), "Access Denied");
                }

                try
                {
                    FenveviaTracer.Trace("() - calling base");
                    // Runs OnBeforeInstall and then the child installers, which register the
                    // service. It must come after ProductSettings.Initialise and before the
                    // service is started at the end.
                    base.Install(stateSaver);
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }

                // set up path for data folders
                String dataFolder = @"c:\" + ProductSettings.ProductName;
                // The default data root is c:\ followed by the product name: for example, product
                // name Drop gives c:\Drop, with its inbox at c:\Drop\inbox. A non-empty DataPath
                // parameter replaces this default.
                try
                {
                    string cust = Context.Parameters["DataPath"];
                    if (!string.IsNullOrEmpty(cust))
                    {
                        dataFolder = cust;
                        FenveviaTracer.Trace("() - got context value DataPath = " + dataFolder);
                    }
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }

                string webserviceURL = Context.Parameters["Webservice"];
                FenveviaTracer.Trace("() - got context value webserviceURL = " + webserviceURL);

                string userId = Context.Parameters["UserId"];
                FenveviaTracer.Trace("() - got context value userId = " + userId);

                string pwd = Context.Parameters["Password"];
                // Only the fact that a password arrived is traced; its value is stored in the
                // config encrypted.
                FenveviaTracer.Trace("() - got context value password");

                // A fresh braces-format GUID names the config block written below and the printer
                // uninstall files. Because it is new on every run, the folder step later can tell
                // whether this run wrote the block.
                string guid = Guid.NewGuid().ToString("B");

                // Without a Webservice parameter no config is written, so the GUID gets no entries
                // and the data folder step below creates nothing.
                if (!string.IsNullOrEmpty(webserviceURL))
                {
                    try
                    {
                        // The config and log subfolders sit under the common data folder; the
                        // config subfolder is also handed to the printer install.
                        Utils.CreateDirectoryIfNotExists(Path.Combine(ProductSettings.CommonDataFolder, "config"));
                        Utils.CreateDirectoryIfNotExists(Path.Combine(ProductSettings.CommonDataFolder, "log"));

                        FenveviaTracer.Trace("() - Writing Config Setting");

                        FenveviaConfigSettings settings = ClientUtils.OpenClientConfigSettings(Feature.Drop);
                        // Any existing config file is copied to a .bak beside it, overwriting an
                        // older backup, before its values are changed.
                        if(File.Exists(settings.Filename))
                            File.Copy(settings.Filename, settings.Filename + ".bak", true);

                        // These top-level values are overwritten on every install, upgrades
                        // included, unlike the per-config block below.
                        settings["WebService URL"] = webserviceURL;
                        settings["SMTP server"] = "";
                        settings["UseProxy"] = "false";
                        settings["TraceFile-Service"] = @"{error}mkzdropservice.log";
                        settings["commshost"] = "net.pipe://localhost";

                        // only update if not already set, to enable upgrading
                        if (settings["allconfigs"].IsEmpty())
                        {
                            // DefCfg decides how the first config is set up: a true value gives
                            // enabled true and cfgtype 0, and anything else gives enabled false
                            // and cfgtype 1.
                            string enabled = Context.Parameters["DefCfg"];

                            // Each key is the GUID joined by Path.Combine to a name, so the title
                            // key is the GUID, a backslash and title. allconfigs holds the GUID of
                            // this single entry.
                            settings["allconfigs"] = guid;
                            settings[Path.Combine(guid, "title")] = "root";
                            settings[Path.Combine(guid, "parent")] = Guid.Empty.ToString("B");
                            settings[Path.Combine(guid, "enabled")] = enabled.IsTrue() ? "true" : "false";
                            settings[Path.Combine(guid, "cfgtype")] = enabled.IsTrue() ? "0": "1";
                            settings[Path.Combine(guid, "username")] = userId;
                            settings[Path.Combine(guid, "password")] = EncryptDecrypt.Encrypt(pwd);
                            settings[Path.Combine(guid, "template")] = "Blank";
                            // Every folder path is under dataFolder, so the folder step below can
                            // create them all from these keys.
                            settings[Path.Combine(guid, "root")] = dataFolder;
                            settings[Path.Combine(guid, "inbox")] = Path.Combine(dataFolder, "inbox");
                            settings[Path.Combine(guid, "posted")] = Path.Combine(dataFolder, "posted");
                            settings[Path.Combine(guid, "failed")] = Path.Combine(dataFolder, "failed");
                            settings[Path.Combine(guid, "logs")] = Path.Combine(dataFolder, "logs");
                            settings[Path.Combine(guid, "split")] = Path.Combine(dataFolder, "split");
                            settings[Path.Combine(guid, "splittype")] = "0";
                            settings[Path.Combine(guid, "merge")] = Path.Combine(dataFolder, "merge");
                            settings[Path.Combine(guid, "mergetype")] = "0";
                            settings[Path.Combine(guid, "done")] = Path.Combine(dataFolder, "done");
                        }

                        FenveviaTracer.Trace("() - Config Settings Saved ok");
                    }
                    catch (Exception ex)
                    {
                        FenveviaTracer.Error(ex);
                    }
                }

                // Only the exact value 1 installs the printer. The printer points at the inbox
                // under dataFolder and keeps its files in the config subfolder.
                if (Context.Parameters["Printer"] == "1")
                {
                    try
                    {
                        // The printer files are taken from the folder this installer assembly was
                        // loaded from.
                        string assemblyPath = Assembly.GetExecutingAssembly().Location;
                        string assemblyDirPath = Path.GetDirectoryName(assemblyPath);

                        NovaInstall.InstallPrinter(assemblyDirPath,
                            Path.Combine(ProductSettings.CommonDataFolder, "config"),
                            ProductSettings.ProductName + " Drop Folder [inbox]",
                            Path.Combine(dataFolder, "inbox"), "", true);

                        // rename these files so we can uninstall them!
                        NovaInstall.RenamePrinterUninstallFiles(Path.Combine(ProductSettings.CommonDataFolder, "config"), guid);
                    }
                    catch (Exception ex)
                    {
                        FenveviaTracer.Error(ex);
                    }
                }

                // create menu shortcut
                try
                {
                    FenveviaTracer.Trace("() - Creating shortcut");

                    // The link is built once in a random temp file and then force-copied to each
                    // target, so the Start Menu and desktop get the same shortcut to the manager
                    // exe beside this assembly.
                    string tmpFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + ".lnk";
                    String appEntry = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "fenveviaDropClientManager.exe");
                    ClientUtils.CreateShortcut(tmpFile, appEntry, "");

                    FenveviaTracer.Trace("() - created shortcut ok");

                    // This is the all-users Start Menu programs folder plus the Manager feature
                    // subfolder, which is created if it is missing.
                    string container = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    container = Path.Combine(container, @"Microsoft\Windows\Start Menu\Programs");
                    container = Path.Combine(container, ProductSettings.GetProductFeatureSubFolder(Feature.Manager));
                    Utils.CreateDirectoryIfNotExists(container);
                    container = Path.Combine(container, "Manage " + ProductSettings.GetProductFeatureName(Feature.Manager) + ".lnk");
                    Utils.FileForceCopy(tmpFile, container);

                    FenveviaTracer.Trace("() - created menu shortcut ok");

                    // The desktop shortcut is made only when the Desktop parameter is exactly 1;
                    // the Startup shortcut is made regardless.
                    if (Context.Parameters["Desktop"] == "1")
                    {
                        container = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                        container = Path.Combine(container, "Manage " + ProductSettings.GetProductFeatureName(Feature.Manager) + ".lnk");
                        Utils.FileForceCopy(tmpFile, container);

                        FenveviaTracer.Trace("() - created desktop shortcut ok");
                    }

                    // create startup shortcut - all users
                    FenveviaTracer.Trace("() - Creating startup shortcut");

                    // The Startup folder needs a separate link with the -startup argument, so the
                    // first temp file is deleted and a new one is made.
                    File.Delete(tmpFile);
                    tmpFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()) + ".lnk";
                    appEntry = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "fenveviaDropClientManager.exe");
                    ClientUtils.CreateShortcut(tmpFile, appEntry, "-startup");

                    FenveviaTracer.Trace("() - created startup shortcut ok");

                    // put the shortcut into the startup
                    container = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    container = Path.Combine(container, @"Microsoft\Windows\Start Menu\Programs\Startup");
                    container = Path.Combine(container, "Manage " + ProductSettings.GetProductFeatureName(Feature.Manager) + ".lnk");
                    // Uninstall deletes this shortcut by rebuilding the same path and name.
                    Utils.FileForceCopy(tmpFile, container);
                    File.Delete(tmpFile);

                    FenveviaTracer.Trace("() - copied startup shortcut ok");
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }

                try
                {
                    // For example, when Webservice was given and allconfigs was empty, this run's
                    // GUID has an inbox entry and the folders are made. On an upgrade where
                    // allconfigs was already set, the fresh GUID has no entries and nothing is
                    // created.
                    FenveviaConfigSettings settings = ClientUtils.OpenClientConfigSettings(Feature.Drop);

                    // we've put in a new config for this install, so we'll create the data folders
                    // for the other installers, its assumed that the getconfig has already created
                    // the folders they may be referring to ...
                    if (settings[Path.Combine(guid, "inbox")].NotEmpty())
                    {
                        FenveviaTracer.Trace("() - Creating data folders");

                        try
                        {
                            // The data root is created and opened to all users first. If that
                            // fails, a message is shown but the subfolders are still attempted.
                            Utils.CreateDirectoryIfNotExists(dataFolder);
                            Utils.SetDirectoryAccessAllUsers(dataFolder);
                        }
                        catch (Exception ex)
                        {
                            FenveviaTracer.Error(ex);
                            MessageBox.Show(String.Format("Unable to set access rights on folder {0}", dataFolder), "Access Denied");
                        }

                        Utils.CreateDirectoryIfNotExists(settings[Path.Combine(guid, "inbox")]);
                        Utils.CreateDirectoryIfNotExists(settings[Path.Combine(guid, "posted")]);
                        Utils.CreateDirectoryIfNotExists(settings[Path.Combine(guid, "failed")]);
                        Utils.CreateDirectoryIfNotExists(settings[Path.Combine(guid, "logs")]);
                        Utils.CreateDirectoryIfNotExists(settings[Path.Combine(guid, "split")]);
                        Utils.CreateDirectoryIfNotExists(settings[Path.Combine(guid, "merge")]);
                        Utils.CreateDirectoryIfNotExists(settings[Path.Combine(guid, "done")]);

                        FenveviaTracer.Trace("() - data folders created ok");
                    }
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }

                try
                {
                    // Starts the service that base.Install registered. If registration failed, the
                    // start throws and the error is only logged.
                    FenveviaTracer.Trace("() - Starting service " + FenveviaDropClientInstaller.ServiceName);
                    var serviceToStart = new ServiceController(FenveviaDropClientInstaller.ServiceName);
                    serviceToStart.Start();
                    FenveviaTracer.Trace("() - service Started ok");
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
        }

        /// <summary>
        /// Runs from inside base.Uninstall. ServiceName is set again because the ServiceInstaller
        /// starts with it empty and needs it to find the service; the service is then stopped.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            try
            {
                FenveviaTracer.Trace("() - setting service name");

                FenveviaDropClientInstaller.ServiceName = ProductSettings.GetServiceName(Feature.Drop);

                FenveviaTracer.Trace("() - set service name ok");
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }

            try
            {
                FenveviaTracer.Trace("() - calling base");
                base.OnBeforeUninstall(savedState);
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }

            // stop the service!
            try
            {
                // A stop is requested only if the service is not already stopped. Its status is
                // then polled once a second for up to 10 tries, about ten seconds; if it is still
                // running after that, uninstall goes on anyway.
                var serviceToStop = new ServiceController(FenveviaDropClientInstaller.ServiceName);
                if (serviceToStop.Status != ServiceControllerStatus.Stopped)
                {
                    FenveviaTracer.Trace("() - Stopping service " + FenveviaDropClientInstaller.ServiceName);
                    serviceToStop.Stop();
                }

                for (int i = 0; i < 10; i++)
                {
                    Thread.Sleep(1000);
                    serviceToStop.Refresh();
                    if (serviceToStop.Status == ServiceControllerStatus.Stopped)
                    {
                        FenveviaTracer.Trace("() - Service Stopped ok");
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
        }

        /// <summary>
        /// Tracing goes to its own temp log. base.Uninstall runs OnBeforeUninstall and removes the
        /// registered service before the printer, shortcuts and config file are removed.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                FenveviaTracer.Init("Trace", Path.Combine(Path.GetTempPath(), "mkzdropclientuninstall.log"));

                FenveviaTracer.Trace("() - Uninstalling " + ProductSettings.GetProductFeatureName(Feature.Drop));

                try
                {
                    FenveviaTracer.Trace("() - calling base");
                    base.Uninstall(savedState);
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }

                try
                {
                    // Printer removal uses the same config subfolder the install used. A failure
                    // is logged and removal continues.
                    NovaInstall.UninstallPrinter(Path.Combine(ProductSettings.CommonDataFolder, "config"), null);
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }

                // remove the menu shortcut
                string container = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                // Each of the three shortcut paths is rebuilt exactly as Install built it.
                // File.Delete does not throw for a missing file, so the desktop link is deleted
                // whether or not it was made. A missing folder does throw, which jumps to the
                // outer catch and skips the later deletions.
                container = Path.Combine(container, @"Microsoft\Windows\Start Menu\Programs");
                container = Path.Combine(container, ProductSettings.GetProductFeatureSubFolder(Feature.Manager));
                container = Path.Combine(container, "Manage " + ProductSettings.GetProductFeatureName(Feature.Manager) + ".lnk");
                FenveviaTracer.Trace("() - Deleting " + container);
                System.IO.File.Delete(container);
                FenveviaTracer.Trace("() - File.Delete ok");

                // destroy the desktop icon
                container = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
                container = Path.Combine(container, "Manage " + ProductSettings.GetProductFeatureName(Feature.Manager) + ".lnk");
                FenveviaTracer.Trace("() - Deleting " + container);
                System.IO.File.Delete(container);
                FenveviaTracer.Trace("() - File.Delete ok");

                // destroy the startup icon
                container = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                container = Path.Combine(container, @"Microsoft\Windows\Start Menu\Programs\Startup");
                container = Path.Combine(container, "Manage " + ProductSettings.GetProductFeatureName(Feature.Manager) + ".lnk");
                FenveviaTracer.Trace("() - Deleting " + container);
                System.IO.File.Delete(container);
                FenveviaTracer.Trace("() - File.Delete ok");

                //delete config file
                FenveviaConfigSettings settings = ClientUtils.OpenClientConfigSettings(Feature.Drop);
                // Removes the config file that Install wrote, locating it through the same
                // OpenClientConfigSettings call.
                System.IO.File.Delete(settings.Filename);
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
        }
    }
}
