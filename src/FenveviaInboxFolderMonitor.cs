/*
 * Watches one drop configuration's inbox folder on its own thread and posts the documents it finds
 * there. Each poll of InboxFolderMonitor_doWork first calls TryLogin, which logs in, loads the
 * configured template, and pauses or disables the configuration after repeated failures. Only when
 * TryLogin reports a login does the poll list the inbox, oldest files first, and hand each file to
 * a FenveviaBackgroundPoster, running up to m_NumThreads of them at once. Every poster reports
 * back through OnPostFinished, which moves the file to the posted or failed folder or back under a
 * usable name, and updates the parent's status and counters. The stop flag m_bStopNow lives on the
 * base class and is checked between steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Raldator;
using Raldator.ClientLibUtils;
using Raldator.LibUtils;
using System.Configuration;
using System.Net;
using DropClientService.Properties;

namespace DropClientService
{
    /// <summary>
    /// Adds login throttling and multi-threaded posting to the base folder monitor. Initialise
    /// creates the posted and failed folders that OnPostFinished moves files into and checks
    /// whether inbox recursion is allowed, so it belongs before StartProcessing.
    /// </summary>
    public class FenveviaInboxFolderMonitor : FenveviaFolderMonitor
    {

        /// <summary>
        /// Compared against m_TotalFailedLogins. Only a successful login resets that counter, so
        /// suspensions do not clear it.
        /// </summary>
        public const int MAX_FAILED_LOGINS_DISABLE = 50;  // 50 and disable
        /// <summary>
        /// Compared against m_CurrentFailedLogins, which is reset both on a successful login and
        /// when a suspension starts.
        /// </summary>
        public const int MAX_FAILED_LOGINS_SUSPEND = 3;   // 3 and take a break for 5 minutes     
        /// <summary>
        /// Used only in the log text. The real pause length is set in TryLogin as a count of polls.
        /// </summary>
        public const int SUSPEND_MINUTES = 5; // suspend minutes



        protected int m_CurrentFailedLogins = 0;
        protected int m_TotalFailedLogins = 0;
        /// <summary>
        /// Number of polls left before TryLogin tries to log in again. While this is non-zero, each
        /// call decrements it instead of attempting a login.
        /// </summary>
        protected int m_SuspendedLoginCountDown = 0;
        /// <summary>
        /// Passed by ref to Utils.IsJustAfterMidnight on every poll, so that helper can keep its
        /// state from one poll to the next.
        /// </summary>
        bool m_bAfterMidnight = false;


        public FenveviaInboxFolderMonitor(FenveviaDropConfigMonitor _DCM)
            : base(_DCM)
        {
            FenveviaTracer.Trace("(_Config=[{0}])", _DCM.Configuration.ToTitleAndFolderString());
        }

        override public void Initialise()
        {
            base.Initialise();
            // OnPostFinished moves files into these two folders, so both are created up front.
            Utils.CreateDirectoryIfNotExists(this.DropConfig.PostedFolder);
            Utils.CreateDirectoryIfNotExists(this.DropConfig.FailedFolder);

            // A recursive inbox scan would also list any processing folder that sits inside the
            // inbox. Files already moved to the posted, failed, done or other folders would then
            // be picked up and posted again.
            if (DropConfig.RecurseInbox)
            {
                // check for potential wipe outs - if wipe outs not empty self.disable inbox recursion
                if (DropConfig.PostedFolder.Has(DropConfig.InboxFolder) ||
                    DropConfig.FailedFolder.Has(DropConfig.InboxFolder) ||
                    DropConfig.DoneFolder.Has(DropConfig.InboxFolder) ||
                    DropConfig.SplitFolder.Has(DropConfig.InboxFolder) ||
                    DropConfig.MergeFolder.Has(DropConfig.InboxFolder) ||
                    DropConfig.XmlProcessFolder.Has(DropConfig.InboxFolder) ||
                    DropConfig.XmlProcessOutFolder.Has(DropConfig.InboxFolder))
                {
                    FenveviaTracer.Info("() [{0}] - One or more of the config folders is a sub-folder of the Inbox, disabling recursion",
                        this.DropConfig.Title);
                    Parent.Logger.AddMessage('W',"Config '{0}' One or more of the config folders is a sub-folder of the Inbox, disabling Inbox Recursion",
                        DropConfig.Title, Parent.WebServerAPI.LastErrorMessage);
                    // Clearing the flag on DropConfig makes the later GetFilesByExtensions calls
                    // in InboxFolderMonitor_doWork list only the top level of the inbox.
                    DropConfig.RecurseInbox = false;
                }
            }
        }

        /// <summary>
        /// Each call starts a new named thread that runs InboxFolderMonitor_doWork with this
        /// instance as its argument. The thread keeps polling until m_bStopNow is set.
        /// </summary>
        public void StartProcessing()
        {
            var t = new Thread(InboxFolderMonitor_doWork);
            t.Name = string.Format("FolderMon_{0}", Title);
            t.Start(this);
        }

        /// <summary>
        /// Called once per poll, and its result decides whether that poll scans and posts. It
        /// returns the web API's LoggedIn flag, so a good login with a missing template still
        /// returns true.
        /// </summary>
        public bool TryLogin()
        {
            // While the parent is in ServiceError (set by the poll loop's catch-all), no login is
            // attempted and the current LoggedIn value is returned unchanged.
            if (Parent.Status == FenveviaDropConfigMonitor.StatusType.ServiceError)
            {
            }         
            else if (m_SuspendedLoginCountDown == 0)
            {
                try
                {
                    FenveviaTracer.Trace("() [{0}] - Logging in user {1}", this.DropConfig.Title, this.DropConfig.Username);
                    //**********************************************************
                    // get system options forces a refresh of the HOA and force a login
                    Parent.WebServerAPI.GetSystemOptions(true);
                    // Exceptions from either call are only traced. Success is judged afterwards
                    // from LoggedIn, not from whether a call threw.
                    Parent.WebServerAPI.Login(DropConfig.Username, DropConfig.Password);
                    //**********************************************************
                }
                catch (Exception e)
                {
                    FenveviaTracer.Error(e);
                }
                if (Parent.WebServerAPI.LoggedIn)
                {
                    // reset if login success         
                    Parent.Status = FenveviaDropConfigMonitor.StatusType.Good;
                    // A success clears both counters, so the suspend and disable thresholds count
                    // only failures since the last good login.
                    m_CurrentFailedLogins = 0;
                    m_TotalFailedLogins = 0;

                    FenveviaTracer.Trace("() [{0}] - Login success for user {1}", this.DropConfig.Title, this.DropConfig.Username);
                    Parent.Logger.AddMessage('I', Resources.InboxMonitor_msg_LoginSuccess, DropConfig.Title, Parent.WebServerAPI.LastErrorMessage);

                    try
                    {
                        // get template for this config on successful login
                        var ti = Parent.WebServerAPI.GetTemplates();
                        FenveviaTracer.Trace("() [{0}] - Got {1} templates", this.DropConfig.Title, ti.Count);
                        // If GetTemplates or Find throws, this assignment is skipped and Template
                        // keeps whatever value it held from an earlier login.
                        Template = (FenveviaClientTemplateInfo)FenveviaTemplateInfo.Find(ti.ToArray(), DropConfig.TemplateName);
                        ti.Clear();
                    }
                    catch (Exception er)
                    {
                        FenveviaTracer.Error(er);
                        // The error text decides between NotLoggedIn and WebError.
                        if (Parent.WebServerAPI.LastErrorMessage.Has("not logged in"))
                        {
                            Parent.Status = FenveviaDropConfigMonitor.StatusType.NotLoggedIn;
                        }
                        else 
                        {
                            Parent.Status = FenveviaDropConfigMonitor.StatusType.WebError;
                        }
                    }
                    
                    
                    // This check runs even after an exception, so a null Template replaces the
                    // status set in the catch with InvalidTemplate.
                    if (Template == null)
                    {
                        Parent.Status = FenveviaDropConfigMonitor.StatusType.InvalidTemplate;
                        Parent.Logger.AddMessage('E', Resources.InboxMonitor_msg_InvalidTemplate, this.DropConfig.Title, this.DropConfig.TemplateName);
                        //error getting template
                    }
                }
                else
                {
                        // Both counters rise together on each failure.
                        m_CurrentFailedLogins++;
                        m_TotalFailedLogins++;

                        FenveviaTracer.Error("() [{0}] - Login failed: {1}.  CurrentFails={2}, TotalFails={3}",
                                        this.DropConfig.Title, Parent.WebServerAPI.LastErrorMessage, m_CurrentFailedLogins, m_TotalFailedLogins);
                        this.Parent.Logger.AddMessage('E', Resources.InboxMonitor_msg_LoginFail, this.DropConfig.Title, DropConfig.Username);

                        // The disable check comes first, so a failure that meets both thresholds
                        // disables the configuration. Example with no successes: failures 3, 6, …,
                        // 48 each bring the current count to 3 and suspend. Failure 49 brings it
                        // to 1, and failure 50 brings it to 2, but the total reaches 50 and the
                        // configuration is disabled.
                        if (m_TotalFailedLogins >= MAX_FAILED_LOGINS_DISABLE)
                        {
                            FenveviaTracer.Error("() - m_TotalFailedLogins exceeds {0}, Disabling config", MAX_FAILED_LOGINS_DISABLE);
                            this.Parent.Logger.AddMessage('E', "Config '{0}' {1} consecutive login failures have occurred for Username: {2}.  Disabling this configuration",
                                this.DropConfig.Title, MAX_FAILED_LOGINS_DISABLE, DropConfig.Username);
                            // disable config
                            this.Parent.Configuration.Enabled = false;
                            // Enabled is cleared and then saved to the client settings, so the
                            // configuration stays off when the settings are read again.
                            var _settings = ClientUtils.OpenClientConfigSettings(ProductSettings.Feature.DropClient, false);
                            this.Parent.Configuration.Save(_settings);

                            // signal the service to restart-reload the configuration
                            StreamWriter writer=null;
                            try
                            {
                                FenveviaTracer.Trace("() - signalling service to reload configuration");
                                // The signal is an empty reload.me file in the common data folder.
                                // A failure to write it is only traced, and the finally block
                                // closes the writer either way.
                                writer = new StreamWriter(Path.Combine(ProductSettings.CommonDataFolder, "reload.me"));
                                writer.Write("");
                            }
                            catch (Exception e)
                            {
                                FenveviaTracer.Error(e);
                            }
                            finally
                            {
                                if (writer != null)
                                    writer.Close();
                            }
                        }
                        else if (m_CurrentFailedLogins >= MAX_FAILED_LOGINS_SUSPEND)
                        {
                            // take a break for a few minutes
                            FenveviaTracer.Info("() - m_CurrentFailedLogins exceeds {0}, suspending config for {1} secs",
                                MAX_FAILED_LOGINS_SUSPEND, SUSPEND_MINUTES * 60);
                            this.Parent.Logger.AddMessage('W', "Config '{0}' {1} consecutive login failures for Username: {2}.  Suspending this configuration for {3} minutes",
                                this.DropConfig.Title, MAX_FAILED_LOGINS_SUSPEND, DropConfig.Username, SUSPEND_MINUTES);
                            // Sixty polls in total. Each later call decrements the count by one,
                            // so the 61st call after this one attempts a login again.
                            m_SuspendedLoginCountDown = 5 * 12; //(each poll is 5 seconds, so sixty polls = 5 minutes)
                            m_CurrentFailedLogins = 0;
                        }
                }
            }
            else
            {
                // Decrements by one, clamped at zero.
                m_SuspendedLoginCountDown = Math.Max(0, m_SuspendedLoginCountDown = m_SuspendedLoginCountDown - 1);
                FenveviaTracer.Trace("() [{0}] - m_SuspendedLoginCountDown={1}", this.DropConfig.Title, m_SuspendedLoginCountDown);
            }

            return Parent.WebServerAPI.LoggedIn;        // contact in use
        }
        
        /// <summary>
        /// Callback from a FenveviaBackgroundPoster, and it may run on the poster's thread. A null
        /// _PLEX means success.
        /// </summary>
        private void OnPostFinished(FenveviaClientLetterInfo _CLI, FenveviaClientLetterInfo[] _aAttachments, FenveviaPostLetterException _PLEX)
        {
            FenveviaTracer.Trace("() [{0}]", this.DropConfig.ToTitleAndFolderString());
            // There are three outcomes. On success the file goes to the posted folder. On a "not
            // logged in" or "has timed out" failure the file stays out of the failed folder. On
            // any other failure the file goes to the failed folder with the error code in its
            // name.
            try
            {
                if (_PLEX == null) // success
                {
                    FenveviaTracer.Info("() [{0}] - file '{1}' with SubmitCode '{2}' posted successfully", this.DropConfig.Title, _CLI.PdfFileName, _CLI.SubmitCode);
                    //move complete files to POSTED folder
                    Utils.FileForceMove(_CLI.PdfFileName, Path.Combine(DropConfig.PostedFolder, GetSubmitCodeStampedFilename(_CLI)));
                    Parent.Logger.AddMessage('I', Resources.InboxMonitor_msg_PostSuccess,
                                            StripInProgressSuffix(_CLI.PdfFileName), _CLI.SubmitCode);
                    Parent.Status = FenveviaDropConfigMonitor.StatusType.Good;
                    // Callbacks from different posters may run on their own threads, so the shared
                    // counters are incremented under a lock on Parent.
                    lock (Parent) Parent.FilesPosted++;
                }
                else // failure
                {
                    // The cases below match on _PLEX.Message only. The inner message is added just
                    // for the log text.
                    var strPLEXMessage = string.Format("{0} : {1}", _PLEX.Message, _PLEX.InnerMessage.NotEmpty() ? _PLEX.InnerMessage : "");
                    // not logged in?
                    if (_PLEX.Message.Has("not logged in"))
                    {
                        Parent.Status = FenveviaDropConfigMonitor.StatusType.NotLoggedIn;
                        FenveviaTracer.Error("() [{0}] - file '{1}' with SubmitCode '{2}' cannot be posted because {3}",
                            this.DropConfig.Title, _CLI.PdfFileName, _CLI.SubmitCode, strPLEXMessage);
                        // The in-progress suffix is removed, so the file returns to its plain name
                        // in the folder it was posted from. FilesFailed is not incremented here.
                        Utils.FileForceMove(_CLI.PdfFileName, StripInProgressSuffix(_CLI.PdfFileName));
                        Parent.Logger.AddMessage('W', Resources.InboxMonitor_msg_PostNotLoggedIn,
                                StripInProgressSuffix(_CLI.PdfFileName), _CLI.SubmitCode, DropConfig.Username);
                    }
                    else if (_PLEX.Message.Has("has timed out"))
                    {
                        Parent.Status = FenveviaDropConfigMonitor.StatusType.TimedOut;
                        FenveviaTracer.Error("() [{0}] - file '{1}' with SubmitCode '{2}' cannot be posted because {3}",
                            this.DropConfig.Title, _CLI.PdfFileName, _CLI.SubmitCode, strPLEXMessage);
                        // The file stays in the folder it was posted from, renamed by
                        // GetSubmitCodeStampedFilename, and goes to neither the posted nor the
                        // failed folder. FilesFailed is not incremented here.
                        Utils.FileForceMove(_CLI.PdfFileName, Path.Combine(Path.GetDirectoryName(_CLI.PdfFileName), GetSubmitCodeStampedFilename(_CLI)));
                        Parent.Logger.AddMessage('W', Resources.InboxMonitor_msg_PostTimedOut, StripInProgressSuffix(_CLI.PdfFileName), _CLI.SubmitCode);
                    }
                    else
                    {
                        Parent.Status = FenveviaDropConfigMonitor.StatusType.PostFailure;
                        lock (Parent) Parent.FilesFailed++;
                        FenveviaTracer.Error("() [{0}] - file '{1}'  with SubmitCode '{2}' post failed. {3}",
                            this.DropConfig.Title, _CLI.PdfFileName, _CLI.SubmitCode, strPLEXMessage);
                        // The failure code is stamped into the file name alongside the submit
                        // code.
                        Utils.FileForceMove(_CLI.PdfFileName, Path.Combine(DropConfig.FailedFolder, GetSubmitCodeStampedFilename(_CLI, _PLEX.Code)));
                        var strMessage = string.Format(Resources.InboxMonitor_msg_PostFail,StripInProgressSuffix(_CLI.PdfFileName), _CLI.SubmitCode, strPLEXMessage);
                        Parent.Logger.AddMessage('E', strMessage);
                        // EventMonitor is optional, and the error is sent there only when one is
                        // attached.
                        if (Parent.EventMonitor != null) Parent.EventMonitor.AddError(strMessage);
                    }
                }
            }
            catch (Exception err)
            {
                // The exception is logged, but the file stays where it was. If a move itself
                // threw, the file keeps its in-progress name.
                FenveviaTracer.Error(err);
                this.Parent.Logger.AddMessage('E', Resources.FolderMonitor_msg_UnexpectedError, this.DropConfig.Title, err.Message);
            }
            FenveviaTracer.Trace("() - return");
        }

        /// <summary>
        /// Thread body started by StartProcessing. The argument is the monitor itself, which lets
        /// the method be static.
        /// </summary>
        static void InboxFolderMonitor_doWork(object _obj)
        {
            var folderMon = (FenveviaInboxFolderMonitor)_obj;
            FenveviaTracer.Trace("([{0}])", folderMon.Title);

            // tell parent service whether we are running
            folderMon.FinishedProcessing = false;
            bool RunLoop = true;

            Utils.ChangeThreadPriority("InboxFolderMonitorThreadPriority");

            try
            {
                // Each pass is one poll: stop check, login, scan and post, a five-second wait,
                // then the midnight cleanup check. Exceptions inside a pass are caught at the
                // bottom, so one bad poll does not end the thread; only m_bStopNow does.
                do
                {
                    try
                    {
                    // Do we need to stop ?
                    if ((FenveviaFolderMonitor.m_bStopNow == true))
                        {
                            FenveviaTracer.Info("() [{0}] - Stop requested", folderMon.DropConfig.ToTitleAndFolderString());
                            RunLoop = false;
                            Thread.Sleep(100);
                        }
                        else // run a directory list & o the lot
                        {
                            try
                            {

                                var timer = DateTime.Now;
                                // check login
                                if (folderMon.TryLogin())
                                {
                                    // get a list of current files in Inbox
                                    var dInfo = new DirectoryInfo(folderMon.DropConfig.InboxFolder);
                                    // Only these four extensions are listed. Subfolders are
                                    // included only if RecurseInbox was still set after the check
                                    // in Initialise.
                                    var fileInfos = dInfo.GetFilesByExtensions("*", new string[] { ".pdf", ".doc", ".docx", ".rtf" }, folderMon.DropConfig.RecurseInbox);

                                    // if we got some documents process 'em
                                    if (fileInfos.Length > 0)
                                    {
                                        //DateSorted FileInfos instead
                                        FenveviaTracer.Info("() [{0}] - {1} items found in folder", folderMon.Title, fileInfos.Length);
                                        // Sorted by LastWriteTime, oldest first, so files are
                                        // handed out in the order they were written.
                                        Array.Sort(fileInfos, (a, b) => a.LastWriteTime.CompareTo(b.LastWriteTime));

                                        var i = 0;
                                        // One slot per posting thread. A slot is free when it is
                                        // empty or when its poster reports Finished.
                                        var BPs = new FenveviaBackgroundPoster[folderMon.m_NumThreads];
                                        for (int j = 0; j < BPs.Length; j++) { BPs[j] = null; }

                                        // Hands out files until every one has been given a slot,
                                        // checking the slots every 10 ms. It does not wait for the
                                        // last posters to finish, and the array is dropped when
                                        // the poll ends.
                                        while (i < fileInfos.Length)
                                        {

                                            // do the posts until all threads are in use
                                            for (int x = 0; (x < BPs.Length) && (i < fileInfos.Length); x++)
                                            {
                                                if ((BPs[x] == null) || (BPs[x].Finished == true))
                                                {
                                                    //take it out of current iteration
                                                    BPs[x] = null;

                                                    //take the next file to process
                                                    var pdfFileName = fileInfos[i].FullName;
                                                    // The index moves on even if the file is then
                                                    // skipped. A locked file or a failed conversion is
                                                    // retried only on a later poll.
                                                    i++;



                                                    // Check access then post
                                                    if (Utils.FileTryGetExclusiveAccess(pdfFileName))
                                                    {
                                                        // check word doc first
                                                        if (ClientUtils.IsWordDoc(pdfFileName))
                                                        {
                                                            // The converted name replaces the original, and an
                                                            // empty result causes the file to be skipped by the
                                                            // check below.
                                                            pdfFileName = folderMon.ConvertWordDoc(pdfFileName);
                                                        }

                                                        // was it a valid pdf file?
                                                        if (pdfFileName.NotEmpty())
                                                        {
                                                            //rename with in progress tag
                                                            var dummyFileName = AddInProgressSuffix(pdfFileName);
                                                            // The file is renamed before loading and posting,
                                                            // and that in-progress name is the one
                                                            // OnPostFinished later moves or restores.
                                                            Utils.FileForceMove(pdfFileName, dummyFileName);

                                                            //load from renamed file
                                                            var clientLetterInfo = new FenveviaClientLetterInfo(dummyFileName);

                                                            try
                                                            {
                                                                // A load failure is ignored, and the letter is
                                                                // posted with whatever was loaded.
                                                                clientLetterInfo.LoadFromPdfFile();
                                                            }
                                                            catch
                                                            {
                                                            }

                                                            // The name sent with the letter drops the suffix
                                                            // that the file on disk still carries.
                                                            clientLetterInfo.Name = StripInProgressSuffix(clientLetterInfo.Name);

                                                            var _PostFlags = folderMon.getPostFlagsInt();
                                                            var submitCode = Utils.GetSubmitCodeFromFilename(clientLetterInfo.PdfFileName);

                                                            // If the file name already contains a submit code,
                                                            // that code is reused and the letter is marked as
                                                            // previously submitted. Otherwise a fresh code is
                                                            // created.
                                                            if (submitCode.NotEmpty())
                                                            {
                                                                clientLetterInfo.PreviouslySubmitted = true;
                                                                _PostFlags = _PostFlags.SetFlag(DbaseUtils.PostingFlags.Previouslysubmitted);
                                                                clientLetterInfo.SubmitCode = submitCode;
                                                            }
                                                            else
                                                            {
                                                                clientLetterInfo.SubmitCode = Utils.CreateSubmitCode(ProductSettings.Feature.DropClient);
                                                            }

                                                            FenveviaTracer.Info("() - Posting file '{0}' with SubmitCode '{1}'", clientLetterInfo.PdfFileName, clientLetterInfo.SubmitCode);
                                                            // Storing the poster in the slot marks the slot busy
                                                            // until the poster's Finished flag is set.
                                                            // folderMon.OnPostFinished is the callback handed to
                                                            // the poster.
                                                            BPs[x] = new FenveviaBackgroundPoster(clientLetterInfo, folderMon.Template, null,
                                                                _PostFlags, "", null,
                                                                folderMon.Parent.WebServerAPI, folderMon.OnPostFinished);
                                                        } // valid pdf file
                                                    } // Access file
                                                }// Bps[x] == null
                                            } // for bgposters

                                            // if we told US to stop the day is not saved - well tough shit bye bye :)
                                            if (FenveviaFolderMonitor.m_bStopNow)
                                            {
                                                // Files not yet handed out have not been renamed, so
                                                // they stay in the inbox under their own names for
                                                // the next run.
                                                break;
                                            }

                                            Thread.Sleep(10);

                                        } // while loop

                                        FenveviaTracer.Info("() [{0}] - Finished processing (posting) {1} inbox files. Time taken {2}", 
                                            folderMon.Title, fileInfos.Length, FenveviaTracer.TimeDiff(timer));
                                    } // Count > 0
                                } // try login
                            }
                            catch (DirectoryNotFoundException ie)
                            {
                                FenveviaTracer.Info(ie);
                                // A missing inbox is recreated, and the poll carries on to the
                                // wait below.
                                Utils.CreateDirectoryIfNotExists(folderMon.DropConfig.InboxFolder);
                            }
                            catch (WebException ex)
                            {
                                FenveviaTracer.Error(ex);
                                // Web failures that escape TryLogin and the posters mark the
                                // parent WebError without ending the thread.
                                folderMon.Parent.Status = FenveviaDropConfigMonitor.StatusType.WebError;
                                folderMon.Parent.Logger.AddMessage('E', Resources.FolderMonitor_msg_UnexpectedError, folderMon.Title, ex.Message);
                            }

                            // // sleep for 5seconds, stop if signalled
                            for (int sleeps = 0; sleeps < 10; sleeps++)
                            {
                                // Ten half-second sleeps make up the five-second poll interval and
                                // notice a stop request within about half a second.
                                Thread.Sleep(500);
                                if (FenveviaFolderMonitor.m_bStopNow)
                                    break;
                            }

                            // if it's after midnight do some cleanup
                            if (Utils.IsJustAfterMidnight(ref folderMon.m_bAfterMidnight))
                            {
                                // after midnight so do cleanup.
                                folderMon.Parent.CleanArchive();
                            }
                        } // (m_bStopNow)
                    }
                    catch (Exception t)
                    {
                        FenveviaTracer.Error(t);
                        // ServiceError also makes TryLogin skip login attempts on later polls
                        // until something else changes the status.
                        folderMon.Parent.Status = FenveviaDropConfigMonitor.StatusType.ServiceError;
                        folderMon.Parent.Logger.AddMessage('E', Resources.FolderMonitor_msg_UnexpectedError, folderMon.Title, t.Message);
                    }
                } while (RunLoop);
            }
            finally
            {   
                // Set in finally, so the parent sees the thread as finished however the loop ends.
                folderMon.FinishedProcessing = true;
            }
            FenveviaTracer.Trace("() [{0}] - return", folderMon.Title);
        }


        /// <summary>
        /// Builds the posting flag bits from the configuration. For example, FirstClass and Simplex
        /// set with Colour clear gives FirstClass | Simplex. The result is the starting flag set
        /// for each post, and Previouslysubmitted may be added to it.
        /// </summary>
        protected int getPostFlagsInt()
        {
            int f = 0;

            f |= this.DropConfig.FirstClass ? (int)DbaseUtils.PostingFlags.FirstClass : 0;
            f |= this.DropConfig.Colour ? (int)DbaseUtils.PostingFlags.Colour : 0;
            f |= this.DropConfig.Simplex ? (int)DbaseUtils.PostingFlags.Simplex : 0;

            return f;
        }
    }
}
