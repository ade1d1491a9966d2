// Plain stand-in for the printer driver installer (a device): it records the printer in the config folder.
using System.IO;

namespace Raldator.ClientLibUtils
{
    public static class NovaInstall
    {
        const string RECORD = "printer.install";

        public static void InstallPrinter(string _sDriverFolder, string _sConfigFolder, string _sPrinterName, string _sOutputFolder, string _sPort, bool _bDefault)
        {
            File.WriteAllLines(Path.Combine(_sConfigFolder, RECORD), new[] { "Name=" + _sPrinterName, "Output=" + _sOutputFolder, "Driver=" + _sDriverFolder });
        }

        /// <summary> Gives the install's record the install id, so that it can be told apart at uninstall. </summary>
        public static void RenamePrinterUninstallFiles(string _sConfigFolder, string _sInstallId)
        {
            File.Move(Path.Combine(_sConfigFolder, RECORD), Path.Combine(_sConfigFolder, _sInstallId + "." + RECORD));
        }

        /// <summary> Removes the install's printer, or every printer when no id is given. </summary>
        public static void UninstallPrinter(string _sConfigFolder, string _sInstallId)
        {
            foreach (string sFile in Directory.GetFiles(_sConfigFolder, (_sInstallId ?? "*") + "." + RECORD))
                File.Delete(sFile);
        }
    }
}
