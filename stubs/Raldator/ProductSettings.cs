// Stand-in for the maker's Raldator library: product names and the folders derived from them.
using System;
using System.IO;

namespace Raldator
{
    public static class ProductSettings
    {
        public enum Feature { Drop, Manager, DropClient, DropClientService, inbox }

        static string m_Brand = "Fenvevia";
        static string m_App = "Mail";

        /// <summary> Sets the brand and application names; an empty value keeps the default. </summary>
        public static void Initialise(string _sBrand, string _sApp)
        {
            if (!string.IsNullOrEmpty(_sBrand)) m_Brand = _sBrand;
            if (!string.IsNullOrEmpty(_sApp)) m_App = _sApp;
        }

        public static string ProductName { get { return m_Brand + " " + m_App; } }

        public static string CommonDataFolder
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), m_Brand, m_App); }
        }

        public static string LocalTempFolder { get { return Path.Combine(Path.GetTempPath(), m_Brand + m_App); } }

        public static string GetServiceName(Feature _f) { return (m_Brand + m_App + _f + "Service").Replace(" ", ""); }

        public static string GetServiceDisplayName(Feature _f) { return GetProductFeatureName(_f) + " Service"; }

        public static string GetProductFeatureName(Feature _f) { return ProductName + " " + _f; }

        public static string GetProductFeatureSubFolder(Feature _f) { return Path.Combine(ProductName, _f.ToString()); }
    }
}
