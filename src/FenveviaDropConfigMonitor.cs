/*
 * Coordinates one drop configuration: it owns a dated logger, a web API wrapper, four folder
 * monitors (inbox, split, merge and XML processing) and an optional failure e-mail monitor, and it
 * keeps posted and failed counts plus a status. The constructor builds every monitor, and
 * Initialise must then run to create the web API wrapper and prepare the monitors before
 * StartProcessing and StopProcessing drive them. The inbox monitor is always initialised and
 * started; the other three are used only when their configured type is not None. Each monitor is
 * handed this object and reads the shared configuration and logger through it.
 */
using System;
using System.IO;
using System.Threading;
using System.Text;
using Raldator.ClientLibUtils;
using Raldator;
using Raldator.LibUtils;

namespace DropClientService
{
	/// =================================================================
	public class FenveviaDropConfigMonitor
	{
		#region Constructors and Destructors
		// ==========================================================
		public FenveviaDropConfigMonitor(FenveviaDropConfig _cfg)
		{
			// Get collection of files to be handled
			//
			this.Configuration = _cfg;
			FilesPosted = 0;
			FilesFailed = 0;
			this.Status = StatusType.NotLoggedIn;
			// Must create a log folder first because the logger will need it.
			//
			Raldator.LibUtils.Utils.CreateDirectoryIfNotExists( _cfg.LogFolder );
			// The log path is fixed when this object is built, as today's date string plus .log
			// inside LogFolder.
			this.Logger = new FenveviaLogger( Path.Combine( _cfg.LogFolder, DateTime.Today.ToYearMonthDayString() + ".log" ) );
			//  
			this.InboxFolderMonitor		= new FenveviaInboxFolderMonitor( this );
			// All four monitors are created whatever the configuration says, so StopProcessing can
			// call each one without null checks; Initialise and StartProcessing decide which of
			// them run.
			this.SplitFolderMonitor		= new FenveviaSplitFolderMonitor( this );
			this.MergeFolderMonitor		= new FenveviaMergeFolderMonitor( this );
			this.XmlProcessFolderMonitor= new FenveviaXmlProcessFolderMonitor( this );
			// Stays null unless StartProcessing finds NotifyFails set, which is why StopProcessing
			// tests it.
			this.EventMonitor			= null;
		}
		#endregion Constructors and Destructors

		#region Properties
		// ==========================================================
		public bool FinishedProcessing
		{
			// Every folder monitor's thread must have ended.
			get	{ return InboxFolderMonitor.FinishedProcessing && SplitFolderMonitor.FinishedProcessing && MergeFolderMonitor.FinishedProcessing && XmlProcessFolderMonitor.FinishedProcessing; }
		}

		// ==========================================================
		public enum StatusType
		{
			/// <summary>
			/// ToStatusString sends each member's number, from Good as 0 to TimedOut as 8, so
			/// reordering or inserting members changes what readers of that string receive.
			/// </summary>
			Good,
			InvalidUrl,
			NotLoggedIn,
			LoginFailure,
			PostFailure,
			InvalidTemplate,
			WebError,
			ServiceError,
			TimedOut
		}
		public StatusType					Status							{get; set;}
		public FenveviaDropConfig				Configuration					{get; set;}
		public FenveviaInboxFolderMonitor		InboxFolderMonitor				{get; set;}
		public FenveviaSplitFolderMonitor		SplitFolderMonitor				{get; set;}	
		public FenveviaMergeFolderMonitor		MergeFolderMonitor				{get; set;}	
		public FenveviaXmlProcessFolderMonitor	XmlProcessFolderMonitor			{get; set;}
		public int							FilesPosted						{get; set;}		
		public int							FilesFailed						{get; set;}
		/// <summary>
		/// Assigned only in Initialise, and ToStatusString reads its LastErrorMessage, so that call
		/// relies on Initialise having run first.
		/// </summary>
		public FenveviaWebApiWrapper				WebServerAPI					{get; set;}		
		public FenveviaLogger					Logger							{get; set;}	
		public FenveviaEventMonitor				EventMonitor					{get; set;}	
		#endregion Properties

		// ==========================================================
		public void Initialise()
		{
			FenveviaTracer.Info("() [{0}] - ", Configuration.ToTitleAndFolderString() );

			WebServerAPI = new FenveviaWebApiWrapper( ProductSettings.Feature.DropClient, "" );
			FenveviaTracer.Trace("() [{0}] - WebServerAPI URL='{1}'", Configuration.Title, WebServerAPI.Url );

			// Create Input Folder Monitor
			//
			this.InboxFolderMonitor.Initialise();
			FenveviaTracer.Trace("() [{0}] - InboxFolderMonitor Initialised", Configuration.Title );

			// StartProcessing repeats these same three tests, so the monitors started are exactly
			// the ones initialised here.
			if(Configuration.SplitType != FenveviaDropConfig.PdfSplitType.None)
			{
				this.SplitFolderMonitor.Initialise();
				FenveviaTracer.Trace("() [{0}] - SplitFolderMonitor Initialised", Configuration.Title );
			}

			if(Configuration.MergeType != FenveviaDropConfig.PdfMergeType.None)
			{
				this.MergeFolderMonitor.Initialise();
				FenveviaTracer.Trace("() [{0}] - MergeFolderMonitor Initialised", Configuration.Title );
			}

			if(Configuration.XmlProcessType != FenveviaDropConfig.PdfXmlProcessType.None)
			{
				this.XmlProcessFolderMonitor.Initialise();
				FenveviaTracer.Trace("() [{0}] - PreProcessFolderMonitor Initialised", Configuration.Title );
			}
			FenveviaTracer.Info("() - return");
		}

		// ==========================================================
		public void StartProcessing()
		{
			FenveviaTracer.Info("() [{0}] - ", Configuration.ToTitleAndFolderString() );

			if(Configuration.NotifyFails == true)
			{
				FenveviaConfigSettings CfgSettings = ClientUtils.OpenClientConfigSettings( ProductSettings.Feature.DropClient, false );
				// The constructor arguments are placeholders of a sort: interval, recipient and
				// subject are all overwritten below from the configuration.
				this.EventMonitor = new FenveviaEventMonitor(300, "", ""); 
				this.EventMonitor.SmtpSender.EmailInfo = ClientUtils.GetSmtpInfo( CfgSettings, null );
				// NotifyFailTime is scaled by 60; a setting of 5 gives 300.
				this.EventMonitor.Interval = Configuration.NotifyFailTime*60;
				this.EventMonitor.EmailTo = Configuration.NotifyEmail;
				this.EventMonitor.EmailSubject = string.Format("{0}: Config [{1}]. Letters failed to post", ProductSettings.GetProductFeatureName(ProductSettings.Feature.DropClientService), Configuration.Title);
				this.EventMonitor.StartProcessing();
			}


			this.InboxFolderMonitor.StartProcessing();

			if(Configuration.SplitType != FenveviaDropConfig.PdfSplitType.None)
			{
				this.SplitFolderMonitor.StartProcessing();
			}

			if(Configuration.MergeType != FenveviaDropConfig.PdfMergeType.None)
			{
				this.MergeFolderMonitor.StartProcessing();
			}

			if(Configuration.XmlProcessType != FenveviaDropConfig.PdfXmlProcessType.None)
			{
				this.XmlProcessFolderMonitor.StartProcessing();
			}
			Logger.AddMessage('I', Properties.Resources.DropConfig_msg_Started, Configuration.Title);
			FenveviaTracer.Info("() - return");
		}
		// ==========================================================
		public void StopProcessing()
		{
			FenveviaTracer.Info("() [{0}] - ", Configuration.ToTitleAndFolderString() );

			if(this.EventMonitor != null)
			{
				this.EventMonitor.StopProcessing();
			}
			// Monitors stop in the reverse of their start order, and all four are stopped even if
			// they were never initialised or started.
			this.XmlProcessFolderMonitor.StopProcessing();
			this.MergeFolderMonitor.StopProcessing();
			this.SplitFolderMonitor.StopProcessing();
			this.InboxFolderMonitor.StopProcessing();
			Logger.AddMessage('I', Properties.Resources.DropConfig_msg_Stopped, Configuration.Title);
			FenveviaTracer.Info("() - return");
		}
		// ==========================================================
		public void CleanArchive()
		{
			FenveviaTracer.Info("()");
			try
			{
				// The cutoff is computed once, so every folder in the list is cleaned against the
				// same moment 60 days ago.
				DateTime dtNow = DateTime.Now;
				DateTime dtOlderThan = dtNow.AddDays(-60);
				// LocalTempFolder comes from product settings rather than this configuration, so
				// every configuration's cleanup sweeps the same temp folder.
				string[] aFolders = new string[] {	Configuration.PostedFolder, 
													Configuration.DoneFolder,
													Configuration.FailedFolder,
													Configuration.LogFolder,
													ProductSettings.LocalTempFolder
				};
				// The try surrounds the whole loop, so an exception on one folder skips the
				// folders after it; the error is only traced.
				foreach(string sFolder in aFolders)
				{
					Raldator.LibUtils.Utils.DeleteFilesOlderThan(new DirectoryInfo(sFolder), dtOlderThan);
				}
			}
			catch(Exception _ex)
			{
				FenveviaTracer.Error(_ex);
			}
			FenveviaTracer.Info("() - return");
		}
		// ==========================================================
		public string ToStatusString()
		{
			// Builds a tilde-separated record of index, title, status number, posted count, failed
			// count and last web error; for index 2, title Site A, status Good, 5 posted and 1
			// failed it gives 2~Site A~0~5~1~ followed by the error text.
			StringBuilder sb = new StringBuilder(Configuration.Index.ToString());
			sb.Append("~" + Configuration.Title);
			sb.Append("~" + ((int)(this.Status)).ToString());
			sb.Append("~" + FilesPosted);
			sb.Append("~" + FilesFailed);
			sb.Append("~" + WebServerAPI.LastErrorMessage);
			return sb.ToString();
		}
	}
}
