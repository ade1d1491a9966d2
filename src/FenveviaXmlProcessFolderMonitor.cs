using Raldator.LibUtils;
using Raldator.ClientLibUtils;

using System;
using System.IO;
using System.Xml;
using System.Threading;
using System.ServiceProcess;
using System.Configuration.Install;

namespace DropClientService
{
  /// <summary>
  /// Runs an external XML processing class over files in the XmlProcess folder. It can be limited
  /// to scheduled release times, and each file goes to the out folder, stays in place for a retry,
  /// or is renamed with .FAILED.
  /// </summary>
  public class FenveviaXmlProcessFolderMonitor : FenveviaFolderMonitor
  {
    private bool m_bAfterMidnight;
    private FenveviaOutputInfo m_OutputInfo;

    /// <summary> Constructor </summary>
    ///
    public FenveviaXmlProcessFolderMonitor(FenveviaDropConfigMonitor _DCM)
      : base(_DCM)
    {
      FenveviaTracer.Trace("(_Config=[{0}])", _DCM.Configuration.ToTitleAndFolderString());

      // Setup for scheduled release/processing
      m_OutputInfo = new FenveviaOutputInfo(0);
      // Custom release type: the release times come from XmlProcessTimeString and are rebuilt just
      // after midnight.
      m_OutputInfo.ReleaseType = FenveviaOutputInfo.ScheduledReleaseType.Custom;
    }

    public override void Initialise()
    {
      base.Initialise();

      Utils.CreateDirectoryIfNotExists(DropConfig.XmlProcessFolder);
      Utils.CreateDirectoryIfNotExists(DropConfig.XmlProcessOutFolder);
      Utils.CreateDirectoryIfNotExists(Raldator.ProductSettings.LocalTempFolder);
    }

    ///
    /// <summary> Public method to start monitoring folder</summary>
    ///
    public void StartProcessing()
    {
      ParameterizedThreadStart pThreadStart = new ParameterizedThreadStart(XmlProcessFolderMonitor_doWork);
      Thread pThread = new Thread(pThreadStart);
      pThread.Name = string.Format("FolderMon_{0}", this.Title);
      pThread.Start(this);
    }

    private static void XmlProcessFolderMonitor_doWork(object _obj)
    {
      bool bRun = true;
      FenveviaXmlProcessFolderMonitor XPFM = (FenveviaXmlProcessFolderMonitor)_obj;

      FenveviaTracer.Trace("([{0}])", XPFM.Title);

      XPFM.FinishedProcessing = false;

      Utils.ChangeThreadPriority("XmlProcessFolderMonitorThreadPriority");

      try
      {
        while (bRun)
        {
          try
          {
            // Check for Stop signal before we proceed
            if (FenveviaFolderMonitor.m_bStopNow)
            {
              FenveviaTracer.Info("() [{0}] - Stop requested", XPFM.Title);
              bRun = false;
              Thread.Sleep(100);     // Give main thread a chance before looping around again
              continue;
            }

            // The schedule is rebuilt once per day. An empty time string leaves ReleaseTimes null,
            // and then the folder is processed on every cycle.
            if (Utils.IsJustAfterMidnight(ref XPFM.m_bAfterMidnight))
            {
              XPFM.m_OutputInfo.ReleaseTimes = null;
              if (XPFM.DropConfig.XmlProcessTimeString.Trim().NotEmpty())
              {
                XPFM.m_OutputInfo.ReleaseTimeString = XPFM.DropConfig.XmlProcessTimeString;
                XPFM.m_OutputInfo.MakeReleaseTimes(true);
              }
            }

            // No scheduled time, or time for release?
            if ((XPFM.m_OutputInfo.ReleaseTimes == null) ||
                XPFM.m_OutputInfo.TimedReleaseRequired())
            {
              try
              {
                DateTime dtTimer = DateTime.Now;
                DirectoryInfo diToProcess = new DirectoryInfo(XPFM.DropConfig.XmlProcessFolder);
                // .FAILED and in-progress names do not end in any of these extensions, so those
                // files are not picked up again.
                FileInfo[] aFiles = diToProcess.GetFilesByExtensions("*", new string[] { ".pdf", ".doc", ".docx", ".rtf", ".txt", ".dat", ".csv" },false);

                if (aFiles.Length > 0)
                {
                  FenveviaTracer.Info("() [{0}] - {1} items found in folder", XPFM.Title, aFiles.Length);

                  // Process files in oldest-first order
                  Array.Sort(aFiles,
                    delegate(FileInfo _a, FileInfo _b)
                    {
                      return _a.LastWriteTime.CompareTo(_b.LastWriteTime); // to sort ascending
                    }
                  );

                  // Get the preSubmit key/value pair from the Drop File so we know which Fenvevia class to use for the process
                  // to apply in this PreSubmit step
                  FenveviaAttachmentInfo AI = new FenveviaAttachmentInfo(XPFM.DropConfig.XmlProcessFile, 0);
                  
                  XmlDocument Doc = new XmlDocument();
                  // The control file is loaded for each batch, so changes to it take effect on the
                  // next cycle without a restart.
                  Doc.Load(AI.XmlFileName);

                  // If the control file has no fenveviaAttachment node, the cast gives null and
                  // GetAttribute throws. That is caught by the general handler, which logs a file
                  // error.
                  XmlElement xeFenveviaAttachment = (XmlElement)Doc.SelectSingleNode("fenveviaAttachments/fenveviaAttachment");

                  // Load the Attachment handler class
                  //  Retrieves the required fenveviaClientLibUtils (custom) class from the drop client config file
                  string sCustomXmlProcessingClassValue = xeFenveviaAttachment.GetAttribute("key");

                  if (sCustomXmlProcessingClassValue.IsEmpty())
                  {
                    throw new System.Xml.XmlException("no 'key' attribute found for the onPreSubmit element in the XML control file");
                  }

                  FenveviaConfigSettings CS = ClientUtils.OpenClientConfigSettings(Raldator.ProductSettings.Feature.inbox, false);

                  // Process each input file found
                  for (int nItem = 0; nItem < aFiles.Length; nItem++)
                  {
                    String sCurrentFile = aFiles[nItem].FullName;

                    if (File.Exists(sCurrentFile) && Utils.FileTryGetExclusiveAccess(sCurrentFile) == true)
                    {
                      if (ClientUtils.IsWordDoc(sCurrentFile))
                      {
                        sCurrentFile = XPFM.ConvertWordDoc(sCurrentFile);
                      }

                      if (sCurrentFile.NotEmpty() && File.Exists(sCurrentFile))
                      {
                        // Just add SubmitCode to the filename : we don't try to match or join it with the base letter
                        // Set up 'in-progress' file names by appending the 'processing extension' to the original filename so we don't process twice
                        // (may not be necessary as each thread applies an exclusive lock before proceeding)
                        // We don't need to do this for any lodged attachments because they will be wrapped in an FenveviaLetterGroup object and moved together
                        // with processing is complete (if successful)
                        String sCurrentInProgress = AddInProgressSuffix(sCurrentFile);
                        Utils.FileForceMove(sCurrentFile, sCurrentInProgress);

                        FenveviaClientLetterInfo CLI = new FenveviaClientLetterInfo(sCurrentInProgress);

                        // Now use external fenveviaClientLibUtils (custom) class to load and process the Xml data :
                        FenveviaXmlAttachmentProcessor xmlProcessor = null;
                        try
                        {
                          // If the processor class cannot be loaded, the file's in-progress suffix
                          // is removed before the exception is thrown. The rest of the batch is
                          // abandoned, and the file will be tried again.
                          xmlProcessor = FenveviaXmlAttachmentProcessor.LoadExternalXmlAttachmentProcessor(sCustomXmlProcessingClassValue, CLI, CS);
                        }
                        catch (Exception _ex)
                        {
                          FenveviaTracer.Trace(_ex.Message);
                          Utils.FileForceMove(CLI.PdfFileName, StripInProgressSuffix(CLI.PdfFileName));
                          throw new Exception(string.Format("The Drop Folder configuration file does not contain a key/value pair for '{0}' or the value does not specify a valid XML Processing class", sCustomXmlProcessingClassValue));
                        }

                        int nProcessingResult = 0;
                        XmlNodeList aOnPreSubmitNodes = Doc.SelectNodes("fenveviaAttachments/fenveviaAttachment");
                        try
                        {
                          foreach (XmlNode eOnPreSubmit in aOnPreSubmitNodes)
                          {
                            // Results from every onPreSubmit node are summed, so any non-zero
                            // return counts as failure.
                            nProcessingResult += xmlProcessor.OnPreSubmit(eOnPreSubmit);
                          }
                        }
                        catch (FenveviaRetryXmlProcessingException _exR)
                        {
                          // Something related to spooling or Code:107 (record locked) - just retry again next cycle
                          FenveviaTracer.Info(_exR);
                          XPFM.Parent.Logger.AddMessage('W', "Config '{0}' XML Processing could not complete.  The operation will be retried: {1}", XPFM.Title, _exR.Message);
                          // -1 marks a retryable failure. The file gets its original name back and
                          // is processed again on a later cycle.
                          nProcessingResult = -1;
                        }
                        catch (Exception _exT)
                        {
                          FenveviaTracer.Info(_exT);
                          XPFM.Parent.Logger.AddMessage('E', "Config '{0}' XML Processing Error: {1}", XPFM.Title, _exT.Message);
                          nProcessingResult = 1;
                        }

                        FenveviaTracer.Info("() [{0}] - Finished XmlProcessing {1} items. Time taken {2}", XPFM.Title, aFiles.Length, FenveviaTracer.TimeDiff(dtTimer));

                        if (nProcessingResult == 0)
                        {
                          XPFM.Parent.Logger.AddMessage('I', "Config '{0}' Successfully XML Processed {1}", XPFM.Title, StripInProgressSuffix(CLI.PdfFileName));

                          // Move to the processed sub-folder and add the timestamp to the name
                          Utils.FileForceMove(CLI.PdfFileName, Path.Combine(XPFM.DropConfig.XmlProcessOutFolder, XPFM.GetTimeStampedFilename(CLI.PdfFileName)));
                        }
                        else if (nProcessingResult == -1)
                        {
                          // We'll retry again later - just strip the 'in progress' suffix and leave it where it is
                          Utils.FileForceMove(CLI.PdfFileName, StripInProgressSuffix(CLI.PdfFileName));
                        }
                        else
                        {
                          // A failed file stays in the input folder with a timestamp and .FAILED
                          // added, so it is kept for inspection but not processed again.
                          Utils.FileForceMove(CLI.PdfFileName, Path.Combine(XPFM.DropConfig.XmlProcessFolder, XPFM.GetTimeStampedFilename(CLI.PdfFileName) + ".FAILED"));
                        }
                      }
                    }

                    if (FenveviaFolderMonitor.m_bStopNow)  // Check whether service has been stopped
                    { break; }

                    Thread.Sleep(10);     // Avoid mem thrashing
                  }

                  FenveviaTracer.Info("() [{0}] - Finished processing (XmlProcessing) {1} files. Time taken {2}", XPFM.Title, aFiles.Length, FenveviaTracer.TimeDiff(dtTimer));
                }
              }
              catch (XmlException _xx)
              {
                FenveviaTracer.Info(_xx);
                XPFM.Parent.Logger.AddMessage('E', "Config '{0}' XML file error: {1}", XPFM.Title, _xx.Message);
              }
              catch (DirectoryNotFoundException _dnf)
              {
                FenveviaTracer.Info(_dnf);
                Utils.CreateDirectoryIfNotExists(XPFM.DropConfig.XmlProcessFolder);
                Utils.CreateDirectoryIfNotExists(XPFM.DropConfig.XmlProcessOutFolder);
              }
              catch (Exception _ex)
              {
                FenveviaTracer.Info(_ex);
                XPFM.Parent.Logger.AddMessage('E', "Config '{0}' File error: {1}", XPFM.Title, _ex.Message);
              }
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
            XPFM.Parent.Status = FenveviaDropConfigMonitor.StatusType.ServiceError;
            XPFM.Parent.Logger.AddMessage('E', Properties.Resources.FolderMonitor_msg_UnexpectedError, XPFM.Title, _ex.Message);
          }
        }
      }
      finally
      {
        XPFM.FinishedProcessing = true;
      }

      FenveviaTracer.Trace("() [{0}] - return", XPFM.Title);
    }
  }

}
