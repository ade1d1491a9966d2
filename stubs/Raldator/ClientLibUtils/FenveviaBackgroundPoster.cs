// Stand-in for the maker's Raldator.ClientLibUtils background poster: posts on its own thread, then calls back.
using System;
using System.Threading;

namespace Raldator.ClientLibUtils
{
    public delegate void PostFinishedHandler(FenveviaClientLetterInfo _CLI, FenveviaClientLetterInfo[] _aAttachments, FenveviaPostLetterException _PLEX);

    public delegate void MergeFinishedHandler(FenveviaClientLetterInfo _CLI, FenveviaClientLetterInfo[] _aAttachments,
        int _Count, string _sAddressFile, string _sSubmitCode, FenveviaPostLetterException _PLEX);

    /// <summary>
    /// No caller posts attachments (all pass null): they are handed back to the callback as given.
    /// </summary>
    public class FenveviaBackgroundPoster
    {
        /// <summary> Posts a letter under its own SubmitCode. </summary>
        public FenveviaBackgroundPoster(FenveviaClientLetterInfo _CLI, FenveviaClientTemplateInfo _Template, FenveviaClientLetterInfo[] _aAttachments,
            int _nFlags, string _sComment, string _sReference, FenveviaWebApiWrapper _Api, PostFinishedHandler _Callback)
        {
            Start(() => _Api.PostLetter(_CLI, _Template, _nFlags, _sComment, _sReference), plex => _Callback(_CLI, _aAttachments, plex));
        }

        /// <summary> Posts a merge: the CSV of addressees, with its base letter unless that is null. </summary>
        public FenveviaBackgroundPoster(FenveviaClientLetterInfo _CLIBase, string _sAddressFile, FenveviaClientTemplateInfo _Template, FenveviaClientLetterInfo[] _aAttachments,
            int _nFlags, string _sSubmitCode, FenveviaWebApiWrapper _Api, MergeFinishedHandler _Callback)
        {
            int nCount = 0;
            Start(() => nCount = _Api.PostMerge(_CLIBase, _sAddressFile, _Template, _nFlags, _sSubmitCode),
                plex => _Callback(_CLIBase, _aAttachments, nCount, _sAddressFile, _sSubmitCode, plex));
        }

        public bool Finished { get; private set; }

        void Start(Action _Post, Action<FenveviaPostLetterException> _Callback)
        {
            new Thread(() =>
            {
                FenveviaPostLetterException plex = null;
                try
                {
                    _Post();
                }
                catch (FenveviaPostLetterException e)
                {
                    plex = e;
                }
                catch (Exception e)
                {
                    plex = new FenveviaPostLetterException(e.Message, FenveviaPostLetterException.ErrorCodes.Unknown);
                }
                try
                {
                    _Callback(plex);
                }
                finally
                {
                    Finished = true;
                }
            }) { IsBackground = true, Name = "BackgroundPoster" }.Start();
        }
    }
}
