// Stand-in for the maker's Raldator.ClientLibUtils drop configuration: one config's keys, "{guid}/key", in the Drop settings.
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using Raldator.LibUtils;

namespace Raldator.ClientLibUtils
{
    public class FenveviaDropConfig
    {
        public enum PdfSplitType { None, SplitByPageCount, SplitByKeyword }
        public enum PdfMergeType { None, CsvOnly, BaseLetter }
        public enum PdfXmlProcessType { None, PreSubmit }

        public string Id { get; private set; }
        public int Index { get; private set; }
        public string Title { get; set; }
        public bool Enabled { get; set; }
        public string Username { get; set; }
        /// <summary> Plain text here; stored encrypted. </summary>
        public string Password { get; set; }
        public string TemplateName { get; set; }
        public string InboxFolder { get; set; }
        public string PostedFolder { get; set; }
        public string FailedFolder { get; set; }
        public string DoneFolder { get; set; }
        public string LogFolder { get; set; }
        public string SplitFolder { get; set; }
        public string MergeFolder { get; set; }
        public string XmlProcessFolder { get; set; }
        public string XmlProcessOutFolder { get; set; }
        public string XmlProcessFile { get; set; }
        public string XmlProcessTimeString { get; set; }
        public bool RecurseInbox { get; set; }
        public PdfSplitType SplitType { get; set; }
        public int SplitPages { get; set; }
        public string SplitKeyword { get; set; }
        /// <summary> Left, bottom, width and height in points, from the page's bottom-left corner. </summary>
        public RectangleF SplitRect { get; set; }
        public PdfMergeType MergeType { get; set; }
        public PdfXmlProcessType XmlProcessType { get; set; }
        public bool NotifyFails { get; set; }
        public int NotifyFailTime { get; set; }
        public string NotifyEmail { get; set; }
        public bool FirstClass { get; set; }
        public bool Colour { get; set; }
        public bool Simplex { get; set; }

        /// <summary> Every config listed, ';' between ids, under the settings' "allconfigs". </summary>
        public static FenveviaDropConfig[] LoadAllConfigs(FenveviaConfigSettings _Settings)
        {
            return _Settings["allconfigs"].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select((id, i) => Load(_Settings, id.Trim(), i)).ToArray();
        }

        static FenveviaDropConfig Load(FenveviaConfigSettings _Settings, string _sId, int _nIndex)
        {
            Func<string, string> v = k => _Settings[Path.Combine(_sId, k)];
            Func<string, int> n = k => { int i; int.TryParse(v(k), out i); return i; };
            float[] r = v("splitrect").Split(',').Select(s => { float f; float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out f); return f; })
                .Concat(new float[4]).ToArray();
            return new FenveviaDropConfig
            {
                Id = _sId,
                Index = _nIndex,
                Title = v("title"),
                Enabled = v("enabled").IsTrue(),
                Username = v("username"),
                Password = v("password").IsEmpty() ? "" : EncryptDecrypt.Decrypt(v("password")),
                TemplateName = v("template"),
                InboxFolder = v("inbox"),
                PostedFolder = v("posted"),
                FailedFolder = v("failed"),
                DoneFolder = v("done"),
                LogFolder = v("logs"),
                SplitFolder = v("split"),
                MergeFolder = v("merge"),
                XmlProcessFolder = v("xmlprocess"),
                XmlProcessOutFolder = v("xmlprocessout"),
                XmlProcessFile = v("xmlprocessfile"),
                XmlProcessTimeString = v("xmlprocesstimes"),
                RecurseInbox = v("recurseinbox").IsTrue(),
                SplitType = (PdfSplitType)n("splittype"),
                SplitPages = n("splitpages"),
                SplitKeyword = v("splitkeyword"),
                SplitRect = new RectangleF(r[0], r[1], r[2], r[3]),
                MergeType = (PdfMergeType)n("mergetype"),
                XmlProcessType = (PdfXmlProcessType)n("xmlprocesstype"),
                NotifyFails = v("notifyfails").IsTrue(),
                NotifyFailTime = n("notifyfailtime"),
                NotifyEmail = v("notifyemail"),
                FirstClass = v("firstclass").IsTrue(),
                Colour = v("colour").IsTrue(),
                Simplex = v("simplex").IsTrue()
            };
        }

        public void Save(FenveviaConfigSettings _Settings)
        {
            Action<string, object> set = (k, o) => _Settings[Path.Combine(Id, k)] =
                o is bool ? o.ToString().ToLowerInvariant() : o is Enum ? Convert.ToInt32(o).ToString() : Convert.ToString(o, CultureInfo.InvariantCulture);
            set("title", Title); set("enabled", Enabled); set("username", Username);
            set("password", EncryptDecrypt.Encrypt(Password)); set("template", TemplateName);
            set("inbox", InboxFolder); set("posted", PostedFolder); set("failed", FailedFolder); set("done", DoneFolder);
            set("logs", LogFolder); set("split", SplitFolder); set("merge", MergeFolder);
            set("xmlprocess", XmlProcessFolder); set("xmlprocessout", XmlProcessOutFolder); set("xmlprocessfile", XmlProcessFile);
            set("xmlprocesstimes", XmlProcessTimeString); set("recurseinbox", RecurseInbox);
            set("splittype", SplitType); set("splitpages", SplitPages); set("splitkeyword", SplitKeyword);
            set("splitrect", string.Join(",", new[] { SplitRect.X, SplitRect.Y, SplitRect.Width, SplitRect.Height }.Select(f => f.ToString(CultureInfo.InvariantCulture))));
            set("mergetype", MergeType); set("xmlprocesstype", XmlProcessType);
            set("notifyfails", NotifyFails); set("notifyfailtime", NotifyFailTime); set("notifyemail", NotifyEmail);
            set("firstclass", FirstClass); set("colour", Colour); set("simplex", Simplex);
        }

        public string ToTitleAndFolderString()
        {
            return string.Format("'{0}' [{1}]", Title, InboxFolder);
        }
    }
}
