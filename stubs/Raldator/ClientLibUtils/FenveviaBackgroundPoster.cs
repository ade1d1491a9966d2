// Stand-in for the maker's Raldator.ClientLibUtils background poster: posts on its own thread, then calls back.
using System;

namespace Raldator.ClientLibUtils
{
    public delegate void PostFinishedHandler(FenveviaClientLetterInfo _CLI, FenveviaClientLetterInfo[] _aAttachments, FenveviaPostLetterException _PLEX);

    public delegate void MergeFinishedHandler(FenveviaClientLetterInfo _CLI, FenveviaClientLetterInfo[] _aAttachments,
        int _Count, string _sAddressFile, string _sSubmitCode, FenveviaPostLetterException _PLEX);

    public class FenveviaBackgroundPoster
    {
        public FenveviaBackgroundPoster(FenveviaClientLetterInfo _CLI, FenveviaClientTemplateInfo _Template, FenveviaClientLetterInfo[] _aAttachments,
            int _nFlags, string _sComment, string _sReference, FenveviaWebApiWrapper _Api, PostFinishedHandler _Callback)
        {
            throw new NotImplementedException();
        }

        public FenveviaBackgroundPoster(FenveviaClientLetterInfo _CLIBase, string _sAddressFile, FenveviaClientTemplateInfo _Template, FenveviaClientLetterInfo[] _aAttachments,
            int _nFlags, string _sSubmitCode, FenveviaWebApiWrapper _Api, MergeFinishedHandler _Callback)
        {
            throw new NotImplementedException();
        }

        public bool Finished { get; private set; }
    }
}
