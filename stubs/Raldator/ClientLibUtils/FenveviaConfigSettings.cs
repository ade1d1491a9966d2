// Stand-in for the maker's Raldator.ClientLibUtils settings file: keys and values in a small XML file, saved on each set.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Raldator.ClientLibUtils
{
    public class FenveviaConfigSettings
    {
        readonly Dictionary<string, string> m_Values = new Dictionary<string, string>();

        public FenveviaConfigSettings(string _sFilename)
        {
            Filename = _sFilename;
            if (File.Exists(Filename))
            {
                foreach (XElement e in XDocument.Load(Filename).Root.Elements("add"))
                    m_Values[(string)e.Attribute("key")] = (string)e.Attribute("value");
            }
        }

        public string Filename { get; private set; }

        /// <summary> A missing key reads as "". </summary>
        public string this[string _sKey]
        {
            get
            {
                lock (m_Values)
                {
                    string s;
                    return m_Values.TryGetValue(_sKey, out s) ? s : "";
                }
            }
            set
            {
                lock (m_Values)
                {
                    m_Values[_sKey] = value ?? "";
                    new XDocument(new XElement("settings", m_Values.Select(kv =>
                        new XElement("add", new XAttribute("key", kv.Key), new XAttribute("value", kv.Value))))).Save(Filename);
                }
            }
        }
    }
}
