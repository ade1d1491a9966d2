// Stand-in for the maker's Raldator.ClientLibUtils client helpers.
using System;
using System.IO;
using System.Linq;
using Raldator.LibUtils;

namespace Raldator.ClientLibUtils
{
    public static class ClientUtils
    {
        /// <summary>
        /// Drop, DropClient and inbox all open the one Drop settings file in the common data
        /// folder's config folder, which is created when asked.
        /// </summary>
        public static FenveviaConfigSettings OpenClientConfigSettings(ProductSettings.Feature _Feature, bool _bCreateFolder = true)
        {
            string sFolder = Path.Combine(ProductSettings.CommonDataFolder, "config");
            if (_bCreateFolder)
                Utils.CreateDirectoryIfNotExists(sFolder);
            return new FenveviaConfigSettings(Path.Combine(sFolder, ProductSettings.Feature.Drop.ToString().ToLowerInvariant() + ".config"));
        }

        /// <summary>
        /// The shell's shortcut is part of the host: this stand-in writes a plain text file naming
        /// the target and its arguments.
        /// </summary>
        public static void CreateShortcut(string _sLinkFile, string _sTarget, string _sArguments)
        {
            File.WriteAllText(_sLinkFile, string.Format("[Shortcut]{0}Target={1}{0}Arguments={2}{0}", Environment.NewLine, _sTarget, _sArguments));
        }

        /// <summary>
        /// The settings' "SMTP server", "SMTP port" (25 when empty) and "SMTP from", unless a
        /// sender address is given.
        /// </summary>
        public static FenveviaSmtpInfo GetSmtpInfo(FenveviaConfigSettings _Settings, string _sFrom)
        {
            int nPort;
            return new FenveviaSmtpInfo
            {
                Server = _Settings["SMTP server"],
                Port = int.TryParse(_Settings["SMTP port"], out nPort) ? nPort : 25,
                From = _sFrom ?? _Settings["SMTP from"]
            };
        }

        public static bool IsWordDoc(string _sFilename)
        {
            return new[] { ".doc", ".docx", ".rtf" }.Any(e => Path.GetExtension(_sFilename).Is(e));
        }
    }
}
