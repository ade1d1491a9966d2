// Stand-in for a customer's own XML processing class (customer code, not the maker's): copies the file to the node's folder.
using System.IO;
using System.Xml;
using Raldator.LibUtils;

namespace Raldator.ClientLibUtils
{
    /// <summary>
    /// Named in the Drop settings as "Raldator.ClientLibUtils.CopyToFolderXmlProcessor" under
    /// the control file's key. Each node's "folder" attribute names where the file is copied.
    /// </summary>
    public class CopyToFolderXmlProcessor : FenveviaXmlAttachmentProcessor
    {
        public CopyToFolderXmlProcessor(FenveviaClientLetterInfo _CLI, FenveviaConfigSettings _Settings)
            : base(_CLI, _Settings)
        {
        }

        /// <summary> 1 when the node names no folder; a retry when the copy there is locked. </summary>
        public override int OnPreSubmit(XmlNode _Node)
        {
            string sFolder = ((XmlElement)_Node).GetAttribute("folder");
            if (sFolder.IsEmpty())
                return 1;

            // The letter is the in-progress file, "name.ext.ip", so its Name is the file's own name.
            string sTarget = Path.Combine(sFolder, Letter.Name);
            if (File.Exists(sTarget) && !Utils.FileTryGetExclusiveAccess(sTarget))
                throw new FenveviaRetryXmlProcessingException(string.Format("'{0}' is locked", sTarget));

            File.Copy(Letter.PdfFileName, sTarget, true);
            return 0;
        }
    }
}
