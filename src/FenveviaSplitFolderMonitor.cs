/*
 * Polls one configuration's split folder on its own thread, breaks each PDF (after converting Word
 * documents) into separate letters, and moves those letters into the configuration's inbox folder,
 * which the inbox monitor scans. Each file is renamed with the in-progress suffix, loaded, and
 * split either by page count or by a keyword in a page region. Each extracted letter is moved to
 * the inbox without that suffix. The original then goes to the done folder with a timestamp, to
 * the failed folder if any step throws, or back to its plain name if a stop request interrupts
 * extraction. Files are handled one at a time, oldest first, with a five-second wait between
 * polls.
 */
using System;
using System.IO;
using System.Threading;
using Raldator.ClientLibUtils;
using Raldator.LibUtils;

namespace DropClientService
{
    /// <summary>
    /// Unlike the inbox monitor, it needs no login and handles files one after another on its
    /// single thread.
    /// </summary>
    public class FenveviaSplitFolderMonitor : FenveviaFolderMonitor
    {
        public FenveviaSplitFolderMonitor(FenveviaDropConfigMonitor _DCM)
            : base(_DCM)
        {
            FenveviaTracer.Trace("(_Config=[{0}])", _DCM.Configuration.ToTitleAndFolderString());
        }

        override public void Initialise()
        {
            base.Initialise();
            // Only the split folder is created here. The done folder is created when a scan finds
            // the split folder missing.
            Utils.CreateDirectoryIfNotExists(this.DropConfig.SplitFolder);
        }

        /// <summary>
        /// Each call starts another named thread that runs SplitFolderMonitor_doWork with this
        /// instance as its argument.
        /// </summary>
        public void StartProcessing()
        {
            var t = new Thread(SplitFolderMonitor_doWork);
            t.Name = string.Format("FolderMon_{0}", Title);
            t.Start(this);
        }

        /// <summary>
        /// Same poll structure as the inbox monitor: stop check, scan, five-second wait, and a
        /// catch-all that sets ServiceError and keeps the thread alive.
        /// </summary>
        static void SplitFolderMonitor_doWork(object _obj)
        {
            var folderMon = (FenveviaSplitFolderMonitor)_obj;
            FenveviaTracer.Trace("([{0}])", folderMon.Title);

            // tell parent service whether we are running
            folderMon.FinishedProcessing = false;
            bool RunLoop = true;

            Utils.ChangeThreadPriority("SplitFolderMonitorThreadPriority");

            try
            {
                do
                {
                    try
                    {
                        // Do we need to stop ?
                        if (FenveviaFolderMonitor.m_bStopNow == true)
                        {
                            FenveviaTracer.Info("() [{0}] - Stop requested", folderMon.Title);
                            RunLoop = false;
                            Thread.Sleep(100);
                        }
                        else // run a directory list & oh the lot
                        {
                            try
                            {
                                var timer = DateTime.Now;

                                // get a list of current files in the split folder
                                var dInfo = new DirectoryInfo(folderMon.DropConfig.SplitFolder);
                                // No recursion argument is passed here, so only the top level of
                                // the split folder is listed.
                                var fileInfos = dInfo.GetFilesByExtensions("*", new string[] { ".pdf", ".doc", ".docx", ".rtf" });

                                // if we got some documents process 'em
                                if (fileInfos.Length > 0)
                                {
                                    //DateSorted FileInfos instead
                                    FenveviaTracer.Info("() [{0}] - {1} items found in folder", folderMon.Title, fileInfos.Length);
                                    // Sorted by LastWriteTime, oldest first.
                                    Array.Sort(fileInfos, (a, b) => a.LastWriteTime.CompareTo(b.LastWriteTime));

                                    var i = 0;
                                    while (i < fileInfos.Length)
                                    {
                                        var pdfFileName = fileInfos[i].FullName;
                                        // The index advances before the access check, so a locked
                                        // file waits for the next poll.
                                        i++;

                                        // Check access then split
                                        if (Utils.FileTryGetExclusiveAccess(pdfFileName))
                                        {
                                            // check word doc first
                                            if (ClientUtils.IsWordDoc(pdfFileName))
                                            {
                                                pdfFileName = folderMon.ConvertWordDoc(pdfFileName);
                                            }

                                            // was it a valid pdf file?
                                            if (pdfFileName.NotEmpty())
                                            {
                                                //rename with in progress tag
                                                var dummyFileName = AddInProgressSuffix(pdfFileName);
                                                // The rename and the letter object come before the
                                                // try block, so the catch can move the renamed file
                                                // to the failed folder.
                                                Utils.FileForceMove(pdfFileName, dummyFileName);

                                                //load from renamed file
                                                var clientLetterInfo = new FenveviaClientLetterInfo(dummyFileName);
                                                try
                                                {
                                                    // Unlike in the inbox monitor, a load failure is not
                                                    // ignored here. It jumps to the catch and the file
                                                    // is failed.
                                                    clientLetterInfo.LoadFromPdfFile();

                                                //split the file
                                                var letters = new FenveviaClientSplitLetterInfo[] { };

                                                // If SplitType matches neither branch, letters stays
                                                // empty and nothing is extracted. The original still
                                                // goes to the done folder, because 0 extracted
                                                // equals 0 letters.
                                                if (folderMon.DropConfig.SplitType == FenveviaDropConfig.PdfSplitType.SplitByPageCount)
                                                {
                                                    FenveviaTracer.Trace("() - splitting file '{0}' by page count {1}", clientLetterInfo.PdfFileName, folderMon.DropConfig.SplitPages);
                                                    letters = clientLetterInfo.SplitPdfByPageCount(folderMon.DropConfig.SplitPages);
                                                }
                                                else if (folderMon.DropConfig.SplitType == FenveviaDropConfig.PdfSplitType.SplitByKeyword)
                                                {
                                                    FenveviaTracer.Trace("() - splitting file '{0}' by keyword {1} in rect {2}",
                                                        clientLetterInfo.PdfFileName, folderMon.DropConfig.SplitKeyword, folderMon.DropConfig.SplitRect);
                                                        letters = clientLetterInfo.SplitPdfByKeyword(folderMon.DropConfig.SplitKeyword, folderMon.DropConfig.SplitRect);
                                                }

                                                //extract split files to inbox
                                                var extracted = 0;
                                                foreach (var l in letters)
                                                {
                                                    var newLetter = l.ExtractLetterInfo();
                                                    // The in-progress suffix is stripped, so each letter
                                                    // lands in the inbox under a plain name.
                                                    var letterFileName = StripInProgressSuffix(Path.GetFileName(newLetter.PdfFileName));
                                                    Utils.FileForceMove(newLetter.PdfFileName, Path.Combine(folderMon.DropConfig.InboxFolder, letterFileName));
                                                    extracted++;
                                                    // Stopping partway through leaves the rest of the
                                                    // split letters unextracted, so the original goes
                                                    // back under its own name to be split again.
                                                    if (FenveviaFolderMonitor.m_bStopNow) { break; }
                                                    Thread.Sleep(0);
                                                }
                                                // Fewer extractions than letters happens only when
                                                // the stop check broke the loop. The break below
                                                // then also leaves the file loop, skipping the
                                                // remaining files.
                                                if (extracted < letters.Length)
                                                {
                                                    Utils.FileForceMove(clientLetterInfo.PdfFileName, pdfFileName);
                                                    break;
                                                }
                                                FenveviaTracer.Info("() [{0}] - Finished splitting {1} items. Time taken {2}", folderMon.Title, letters.Length, FenveviaTracer.TimeDiff(timer));

                                                //move complete file to DONE folder
                                                folderMon.Parent.Logger.AddMessage('I', Properties.Resources.SplitMonitor_msg_Success,
                                                        StripInProgressSuffix(clientLetterInfo.PdfFileName));
                                                // The message is logged before the move and uses the
                                                // suffix-free name.
                                                Utils.FileForceMove(clientLetterInfo.PdfFileName, Path.Combine(folderMon.DropConfig.DoneFolder, folderMon.GetTimeStampedFilename(clientLetterInfo.PdfFileName)));
                                                }
                                                catch (Exception ex)
                                                {
                                                    // A document that can't be loaded, split or moved goes to the
                                                    // failed folder rather than stay under its in-progress name.
                                                    FenveviaTracer.Error(ex);
                                                    Utils.FileForceMove(clientLetterInfo.PdfFileName, Path.Combine(folderMon.DropConfig.FailedFolder, folderMon.GetTimeStampedFilename(clientLetterInfo.PdfFileName)));
                                                    folderMon.Parent.Logger.AddMessage('E', "Config '{0}' File '{1}' could not be split: {2}", folderMon.Title, Path.GetFileName(pdfFileName), ex.Message);
                                                }

                                            } // valid pdf file
                                        } // Access file

                                        // if we told US to stop the day is not saved - well tough shit bye bye :)
                                        if (FenveviaFolderMonitor.m_bStopNow)
                                        {
                                            // Files not yet reached keep their names and are split
                                            // on a later run.
                                            break;
                                        }

                                        Thread.Sleep(10);

                                    } // while loop

                                    // fileInfos.Length counts every file listed, including any
                                    // skipped for access or conversion.
                                    FenveviaTracer.Info("() [{0}] - Finished processing (splitting) {1} split files. Time taken {2}", folderMon.Title, fileInfos.Length, FenveviaTracer.TimeDiff(timer));
                                } // Count > 0
                            }
                            catch (DirectoryNotFoundException ie)
                            {
                                FenveviaTracer.Info(ie);
                                // Both folders are recreated, because the done folder is needed by
                                // the move after a successful split.
                                Utils.CreateDirectoryIfNotExists(folderMon.DropConfig.SplitFolder);
                                Utils.CreateDirectoryIfNotExists(folderMon.DropConfig.DoneFolder);
                            }

                            // sleep for 5 seconds, stop if signalled
                            for (int i = 0; i < 10; i++)
                            {
                                // Five seconds in half-second steps, ending early on a stop
                                // request.
                                Thread.Sleep(500);
                                if (FenveviaFolderMonitor.m_bStopNow)
                                    break;
                            }
                        } // (m_bStopNow)
                    }
                    catch (Exception t)
                    {
                        FenveviaTracer.Error(t);
                        // The thread survives, and the next pass starts after the exception is
                        // logged.
                        folderMon.Parent.Status = FenveviaDropConfigMonitor.StatusType.ServiceError;
                        folderMon.Parent.Logger.AddMessage('E', Properties.Resources.FolderMonitor_msg_UnexpectedError, folderMon.Title, t.Message);
                    }
                } while (RunLoop);
            }
            finally
            {
                // Set however the loop ends, so the parent can tell this thread has stopped.
                folderMon.FinishedProcessing = true;
            }
            FenveviaTracer.Trace("() [{0}] - return", folderMon.Title);
        }
    }
}
