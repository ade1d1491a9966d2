// Stand-in for the MSI host: runs DropClientInstaller with the "/Name=value" parameters of its command line.
//   mono InstallHost.exe install /Webservice=http://127.0.0.1:8580/ /UserId=u /Password=p /DataPath=/tmp/drop /DefCfg=true
//   mono InstallHost.exe uninstall
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Reflection;

namespace InstallHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 0 || !(args[0] == "install" || args[0] == "uninstall"))
            {
                Console.Error.WriteLine("usage: InstallHost.exe install|uninstall [/Name=value ...]");
                return 2;
            }
            var installer = new DropClientService.DropClientInstaller();
            installer.Context = new InstallContext();
            foreach (string sArg in args)
            {
                int nEquals = sArg.IndexOf('=');
                if (sArg.StartsWith("/") && nEquals > 0)
                    installer.Context.Parameters[sArg.Substring(1, nEquals - 1)] = sArg.Substring(nEquals + 1);
            }
            // Windows always has the all users Startup folder that the installer copies into.
            Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", "Startup"));
            // Mono's Installer neither calls the Before events nor parses the parameters: the host does.
            var state = new Hashtable();
            bool bInstall = args[0] == "install";
            typeof(Installer).GetMethod(bInstall ? "OnBeforeInstall" : "OnBeforeUninstall", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(installer, new object[] { state });
            if (bInstall)
                installer.Install(state);
            else
                installer.Uninstall(state);
            return 0;
        }
    }
}
