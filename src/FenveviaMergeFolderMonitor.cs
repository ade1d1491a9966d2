using Raldator.LibUtils;
using Raldator.ClientLibUtils;

using System;
using System.IO;
using System.Net;
using System.Xml.XPath;
using System.Threading;

namespace DropClientService
{
  /// <summary>
  /// Watches the merge folder for CSV files and posts each one, with its matching base letter when
  /// the merge type is BaseLetter, through a background poster. The outcome is handled in
  /// OnMergeFinished.
  /// </summary>
  public class FenveviaMergeFolderMonitor : FenveviaInboxFolderMonitor
  {
    ///
    /// <summary> Constructor </summary>
    ///
    public FenveviaMergeFolderMonitor(FenveviaDropConfigMonitor _DCM)
      : base(_DCM)
    {
      FenveviaTracer.Trace("(_Config=[{0}])", _DCM.Configuration.ToTitleAndFolderString());
    }

    public override void Initialise()
    {
      base.Initialise();

      Utils.CreateDirectoryIfNotExists(DropConfig.MergeFolder);
    }

    ///
    /// <summary> Public method to start monitoring folder</summary>
    ///
    public void StartProcessing()
    {
      // Each monitor gets its own named thread, and the instance is passed as the start parameter
      // because the worker method is static.
      ParameterizedThreadStart pThreadStart = new ParameterizedThreadStart(MergeFolderMonitor_doWork);
      Thread pThread = new Thread(pThreadStart);
      pThread.Name = string.Format("FolderMon_{0}", this.Title);
      pThread.Start(this);
    }

    /// <summary>
    /// Callback from the background poster once a post completes. A null _PLEX means success. A
    /// message containing "not logged in" or "has timed out" leaves the file in place to be
    /// retried. Any other error moves it to the failed folder with the error code in its name.
    /// </summary>
    private void OnMergeFinished(FenveviaClientLetterInfo _CLI, FenveviaClientLetterInfo[] _aAttachments,
      int _Count, string _sAddressFile, string _sSubmitCode, FenveviaPostLetterException _PLEX)
    {
      FenveviaTracer.Trace("() [{0}]", this.DropConfig.ToTitleAndFolderString());

      try
      {
        if (_PLEX == null)
        {
          // Move the source addressee file we just merged to the 'Processed' sub-folder
          Utils.FileForceMove(_sAddressFile,
            Path.Combine(this.DropConfig.PostedFolder,
              GetSubmitCodeStampedFilename(_sAddressFile, _sSubmitCode)));

          FenveviaTracer.Info("() [{0}] - merge file '{1}' ({2} items) with SubmitCode '{3}' posted successfully",
            this.DropConfig.Title, _sAddressFile, _Count, _sSubmitCode);

          // _CLI is null in CsvOnly mode because no base letter goes with the CSV, so only the
          // address file is moved.
          if (_CLI != null && File.Exists(_CLI.PdfFileName))
          {
            Utils.FileForceMove(_CLI.PdfFileName,
              Path.Combine(this.DropConfig.PostedFolder,
                GetSubmitCodeStampedFilename(_CLI)));
          }

          // StripInProgressSuffix is applied so the log shows the name the user dropped, not the
          // in-progress name.
          this.Parent.Logger.AddMessage('I', Properties.Resources.MergeMonitor_msg_Success,
            Path.GetFileName(StripInProgressSuffix(_sAddressFile)), _sSubmitCode, _Count);
          this.Parent.Status = FenveviaDropConfigMonitor.StatusType.Good;
          lock (this.Parent) this.Parent.FilesPosted++;
        }
        else
        {
          // The inner message is appended only when it has content, so the text ends with " : "
          // when there is none.
          string sExtendedMessage = string.Format("{0} : {1}", _PLEX.Message, (_PLEX.InnerMessage.NotEmpty() ? _PLEX.InnerMessage : ""));

          // The error is classified by matching message text. If the wording of these messages
          // changes, the error falls through to the failed-folder branch.
          if (_PLEX.Message.Has("not logged in"))
          {
            this.Parent.Status = FenveviaDropConfigMonitor.StatusType.NotLoggedIn;

            // Rename back, but don't change timestamp so we'll pick it up and retry again
            Utils.FileForceMove(_sAddressFile, StripInProgressSuffix(_sAddressFile));

            FenveviaTracer.Error("() [{0}] - merge files '{1}' with SubmitCode '{2}' cannot be posted because {3}",
              this.DropConfig.Title, _sAddressFile, _sSubmitCode, sExtendedMessage);

            if (_CLI != null && File.Exists(_CLI.PdfFileName))
            {
              Utils.FileForceMove(_CLI.PdfFileName, StripInProgressSuffix(_CLI.PdfFileName));
            }
            this.Parent.Logger.AddMessage('W', Properties.Resources.InboxMonitor_msg_PostNotLoggedIn,
              Path.GetFileName(StripInProgressSuffix(_sAddressFile)), _sSubmitCode, this.DropConfig.Username);
          }
          else if (_PLEX.Message.Has("has timed out"))
          {
            // Timed out (Error 993) - this error usually occurs when a CSV file is still being written to by the customer's system
            // when we are trying to post the merge.  We'll rename the file (appending a timestamp) so we pick it up and retry again
            this.Parent.Status = FenveviaDropConfigMonitor.StatusType.NotLoggedIn;

            // Append the timestamp even though we retry again so the retired (still in progress) file doesn't get confused with any
            // newly processed merge file that uses the same file name.
            Utils.FileForceMove(_sAddressFile, Path.Combine(Path.GetDirectoryName(_sAddressFile), GetSubmitCodeStampedFilename(_sAddressFile, _sSubmitCode)));

            FenveviaTracer.Error("() [{0}] - merge files '{1}' with SubmitCode '{2}' cannot be posted because {3}",
              this.DropConfig.Title, _sAddressFile, _sSubmitCode, sExtendedMessage);

            if (_CLI != null && File.Exists(_CLI.PdfFileName))
            {
              Utils.FileForceMove(_CLI.PdfFileName, Path.Combine(Path.GetDirectoryName(_CLI.PdfFileName), GetSubmitCodeStampedFilename(_CLI)));
            }
            this.Parent.Logger.AddMessage('W', Properties.Resources.MergeMonitor_msg_PostTimedOut,
              Path.GetFileName(StripInProgressSuffix(_sAddressFile)), _sSubmitCode);
          }
          else
          {
            // The error code goes into the failed file name so the failures of different files can
            // be told apart in the folder.
            this.Parent.Status = FenveviaDropConfigMonitor.StatusType.PostFailure;
            lock (this.Parent) this.Parent.FilesFailed++;
            Utils.FileForceMove(_sAddressFile,
              Path.Combine(this.DropConfig.FailedFolder, GetSubmitCodeStampedFilename(_sAddressFile, _sSubmitCode, _PLEX.Code)));

            FenveviaTracer.Error("() [{0}] - merge file '{1}' with SubmitCode '{2}' post failed. {3}",
              this.DropConfig.Title, _sAddressFile, _sSubmitCode, sExtendedMessage);

            if (_CLI != null && File.Exists(_CLI.PdfFileName))
            {
              Utils.FileForceMove(_CLI.PdfFileName, Path.Combine(this.DropConfig.FailedFolder, GetSubmitCodeStampedFilename(_CLI, _PLEX.Code)));
            }

            this.Parent.Logger.AddMessage('E', Properties.Resources.MergeMonitor_msg_PostFail,
              Path.GetFileName(StripInProgressSuffix(_sAddressFile)), _sSubmitCode, sExtendedMessage);
          }
        }
      }
      catch (Exception _ex)
      {
        // Any exception while moving or logging is caught here so it cannot escape into the
        // poster's thread. The files may then be left under their in-progress names.
        FenveviaTracer.Error(_ex);
        this.Parent.Logger.AddMessage('E', Properties.Resources.FolderMonitor_msg_UnexpectedError,
          this.DropConfig.Title, _ex.Message);
      }

      FenveviaTracer.Trace("() - return");
    }

    /// <summary>
    /// Worker loop that runs until m_bStopNow is seen. FinishedProcessing stays false while the
    /// loop runs and is set true in the finally block, even after an unexpected exception.
    /// </summary>
    private static void MergeFolderMonitor_doWork(object _obj)
    {
      bool bRun = true;
      FenveviaMergeFolderMonitor MFM = (FenveviaMergeFolderMonitor)_obj;

      FenveviaTracer.Trace("([{0}])", MFM.Title);

      MFM.FinishedProcessing = false;

      Utils.ChangeThreadPriority("MergeFolderMonitorThreadPriority");

      try
      {
        while (bRun)
        {
          try
          {
            // Check for Stop signal before we proceed
            if (FenveviaFolderMonitor.m_bStopNow)
            {
              FenveviaTracer.Info("() [{0}] - Stop requested", MFM.DropConfig.ToTitleAndFolderString());
              bRun = false;
              // Setting bRun to false and continuing makes the while condition end the loop on the
              // next pass.
              Thread.Sleep(100);     // Give main thread a chance before looping around again
              continue;
            }

            try
            {
              DateTime dtTimer = DateTime.Now;

              // Try to login.  Just return if we fail
              if (MFM.TryLogin() == true)
              {
                DirectoryInfo diMerge = new DirectoryInfo(MFM.DropConfig.MergeFolder);
                // Only *.csv files are listed, so files that carry the in-progress suffix are not
                // picked up again.
                FileInfo[] aMergeFiles = diMerge.GetFiles("*.csv");

                if (aMergeFiles.Length > 0)
                {
                  FenveviaTracer.Info("() [{0}] - {1} items found in folder", MFM.Title, aMergeFiles.Length);

                  // Process files in oldest-first order
                  Array.Sort(aMergeFiles,
                    delegate(FileInfo _a, FileInfo _b)
                    {
                      return _a.LastWriteTime.CompareTo(_b.LastWriteTime); // to sort ascending
                    }
                  );

                  for (int nItem = 0; nItem < aMergeFiles.Length; nItem++)
                  {
                    String sCurrentCsvFile = aMergeFiles[nItem].FullName;

                    // Files still locked, for example while being written, are skipped on this
                    // pass and retried on the next.
                    if (Utils.FileTryGetExclusiveAccess(sCurrentCsvFile) == true)
                    {
                      FenveviaClientLetterInfo CLIBase = null;

                      // An unvalidated CSV is only warned about and is still posted.
                      if (!FenveviaCsvFileProcessor.IsValidated(sCurrentCsvFile))
                      {
                        MFM.Parent.Logger.AddMessage('W', "Config '{0}' The CSV file has not been validated: {1}", MFM.Title, Path.GetFileName(sCurrentCsvFile));
                      }

                      if (MFM.DropConfig.MergeType == FenveviaDropConfig.PdfMergeType.BaseLetter)
                      {
                        // Right-size the base letter filename and then try to find an exact match
                        CLIBase = GetMatchingLetter(MFM, diMerge, sCurrentCsvFile);
                      }

                      // In BaseLetter mode a CSV with no matching letter is left untouched and is
                      // looked for again on every cycle.
                      if (MFM.DropConfig.MergeType == FenveviaDropConfig.PdfMergeType.CsvOnly ||
                          ((MFM.DropConfig.MergeType == FenveviaDropConfig.PdfMergeType.BaseLetter) && (CLIBase != null)))
                      {
                        // Set up 'in-progress' file names by appending the 'processing extension' to the original filename so we don't process twice
                        // (may not be necessary as each thread applies an exclusive lock before proceeding)
                        // We don't need to do this for any lodged attachments because they will be wrapped in an FenveviaLetterGroup object and moved together
                        // with processing is complete (if successful)
                        String sCurrentFileInProgress = AddInProgressSuffix(sCurrentCsvFile);
                        // The rename happens before the post so that the next scan, which lists
                        // only *.csv, does not pick the same file up again.
                        Utils.FileForceMove(sCurrentCsvFile, sCurrentFileInProgress);

                        int PostFlags = MFM.getPostFlagsInt();

                        string sExistingSubmitCode = Utils.GetSubmitCodeFromFilename(sCurrentCsvFile);

                        // A file name that already carries a SubmitCode, such as one renamed after
                        // a timeout, is posted again under that code with the ReadOnly flag. It
                        // does not get a new code.
                        if (sExistingSubmitCode.NotEmpty())
                        {
                          PostFlags = PostFlags.SetFlag(DbaseUtils.PostingFlags.ReadOnly);
                        }
                        else
                        {
                          // Create a new Submit Code
                          sExistingSubmitCode = Utils.CreateSubmitCode(Raldator.ProductSettings.Feature.inbox);
                        }

                        FenveviaTracer.Trace("() - posting merge file '{0}'", sCurrentCsvFile);

                        // Start a member function thread to Post the letter & attachments to the web server
                        FenveviaBackgroundPoster PostLetter = new FenveviaBackgroundPoster(
                                CLIBase, sCurrentFileInProgress, MFM.Template, null, 
                                PostFlags, sExistingSubmitCode,
                                MFM.Parent.WebServerAPI,
                                MFM.OnMergeFinished);
                      }
                    }

                    // Checking for a stop request between files lets a long batch be cut short.
                    if (FenveviaFolderMonitor.m_bStopNow)  // Check whether service has been stopped
                    { break; }

                    Thread.Sleep(10);     // Avoid mem thrashing
                  }

                  FenveviaTracer.Info("() [{0}] - Finished processing (merging) {1} merge files. Time taken {2}", MFM.Title, aMergeFiles.Length, FenveviaTracer.TimeDiff(dtTimer));
                }
              }
            }
            catch (DirectoryNotFoundException _ex)
            {
              // If the merge folder has been deleted, it is recreated and scanning resumes on the
              // next cycle.
              FenveviaTracer.Info(_ex);
              Utils.CreateDirectoryIfNotExists(MFM.DropConfig.MergeFolder);
            }
            catch (WebException _wx)
            {
              FenveviaTracer.Error(_wx);
              MFM.Parent.Status = FenveviaDropConfigMonitor.StatusType.WebError;
              MFM.Parent.Logger.AddMessage('E', Properties.Resources.FolderMonitor_msg_UnexpectedError, MFM.Title, _wx.Message);
            }

            // Snooze for a tad - check for shutdown every 0.5 seconds for 5 seconds
            for (int nTime = 0; nTime < 10; nTime++)
            {
              Thread.Sleep(500);
              if (FenveviaFolderMonitor.m_bStopNow)
              { break; }
            }
          }
          catch (Exception _ex)
          {
            FenveviaTracer.Error(_ex);
            MFM.Parent.Status = FenveviaDropConfigMonitor.StatusType.ServiceError;
            MFM.Parent.Logger.AddMessage('E', Properties.Resources.FolderMonitor_msg_UnexpectedError, MFM.Title, _ex.Message);
          }
        }
      }
      finally
      {
        MFM.FinishedProcessing = true;
      }

      FenveviaTracer.Trace("() [{0}] - return", MFM.Title);
    }

    /// <summary>
    /// Looks for a letter file with the same base name as the CSV, in pdf, doc, docx or rtf format.
    /// The first match is locked, converted from Word if needed, renamed with the in-progress
    /// suffix and loaded. Returns null when there is no match, the file is locked, conversion gives
    /// no file, or any exception occurs; a letter that fails to load goes to the failed folder.
    /// </summary>
    protected static FenveviaClientLetterInfo GetMatchingLetter(FenveviaMergeFolderMonitor _MFM,
      DirectoryInfo _diMerge, string _sCurrentCsvFileName)
    {
      FenveviaTracer.Trace("(_sCurrentCsvFileName={0})", _sCurrentCsvFileName);
      FenveviaClientLetterInfo CLIBase = null;

      try
      {
        // Check for any matching document files by looking for pdf/doc/docx/rtf with a simple filename match only
        //  ("[Customer_Prefix] [Mail_Item_ID] Fri Apr 09 01.41.20 CDT 2010 - Original Metadata.pdf")

        // Get the array of files that match the passed extensions
        String sBaseLetterFilenameNoExtension = Path.GetFileNameWithoutExtension(_sCurrentCsvFileName);
        FileInfo[] aMatchesArray = _diMerge.GetFilesByExtensions(sBaseLetterFilenameNoExtension,
                      new string[] { ".pdf", ".doc", ".docx", ".rtf" }, false);

        // When more than one extension matches, only the first entry is used. Any others stay in
        // the folder.
        if (aMatchesArray.Length >= 1)
        {
          // We should have matched just one document file
          String sMatchingLetterFileName = aMatchesArray[0].FullName;
          FenveviaTracer.Trace("() - Found matching letter name '{0}'", sMatchingLetterFileName);

          if (Utils.FileTryGetExclusiveAccess(sMatchingLetterFileName))
          {
            if (ClientUtils.IsWordDoc(sMatchingLetterFileName))
            {
              sMatchingLetterFileName = _MFM.ConvertWordDoc(sMatchingLetterFileName);
            }
            // ConvertWordDoc may return an empty name, which means there is no usable letter and
            // null is returned.
            if (sMatchingLetterFileName.NotEmpty())
            {
              // Set up 'in-progress' file names by appending the 'processing extension' to the original filename so we don't process twice
              // (may not be necessary as each thread applied an exclusive lock before proceding)
              // We don't need to do this for any lodged attachments because they will be wrapped in an FenveviaLetterGroup object and moved together
              // with processing is complete (if successful)
              String sMatchingLetterFileNameInProgress = AddInProgressSuffix(sMatchingLetterFileName);
              Utils.FileForceMove(sMatchingLetterFileName, sMatchingLetterFileNameInProgress);

              // Load the base letter so we can post the metadata from it
              CLIBase = new FenveviaClientLetterInfo(sMatchingLetterFileNameInProgress);
              CLIBase.LoadFromPdfFile(false);
              CLIBase.Name = Path.GetFileNameWithoutExtension(sMatchingLetterFileNameInProgress);
            }
          }
        }
      }
      catch (Exception _ex)
      {
        FenveviaTracer.Error(_ex);
        // A letter that fails to load after its rename goes to the failed folder, with the error logged.
        if (CLIBase != null)
        {
          Utils.FileForceMove(CLIBase.PdfFileName, Path.Combine(_MFM.DropConfig.FailedFolder, _MFM.GetTimeStampedFilename(CLIBase.PdfFileName)));
          _MFM.Parent.Logger.AddMessage('E', "Config '{0}' The base letter could not be loaded: {1} {2}", _MFM.Title, Path.GetFileName(StripInProgressSuffix(CLIBase.PdfFileName)), _ex.Message);
          CLIBase = null;
        }
      }

      FenveviaTracer.Trace("() - returns {0}", CLIBase);
      return CLIBase;
    }
  }

}
