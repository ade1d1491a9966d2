/*
 * Base class for the folder monitors owned by a drop configuration monitor; it reads the
 * configuration, logger and title through that parent. It offers a non-blocking busy lock, helpers
 * that add or strip an .ip in-progress suffix and build timestamped or submit-code names for files
 * moved to the done or failed folders, and a Word-to-PDF step that files the source document by
 * outcome. The stop flag is static, so it is shared by every monitor in the process: any
 * StopProcessing sets it and any constructor clears it.
 */
using System;
using System.IO;
using System.Threading;
using System.Diagnostics;
using Raldator;
using Raldator.ClientLibUtils;
using Raldator.LibUtils;

namespace DropClientService
{
	public class FenveviaFolderMonitor
	{
		protected static bool	m_bStopNow;

		protected object m_BusyLock;
		protected int	m_NumThreads;

		// ==========================================================
		// ==========================================================
		public FenveviaFolderMonitor( FenveviaDropConfigMonitor _DCM )
		{
			m_BusyLock = new object();
			this.Parent = _DCM;
			m_bStopNow = false;
			m_NumThreads = 10;
			// Starts true, so unless something sets it false, a monitor that never runs counts as
			// finished in the parent's FinishedProcessing.
			this.FinishedProcessing = true;
		}


 

        // ==========================================================
        public bool FinishedProcessing { get; set; }

		public FenveviaDropConfigMonitor Parent { get; set; }
		// ==========================================================
		public FenveviaClientTemplateInfo		Template { get; set; }
		public FenveviaDropConfig				DropConfig { get{ return Parent.Configuration; } }	// This could be a duplicate
		public string						Title { get { return DropConfig.Title; }  }			// eg 'ABC DropSite 03'
 
		// ==========================================================
		public virtual void Initialise( )
		{
			FenveviaTracer.Trace( "() [{0}]", Title);

			Raldator.LibUtils.Utils.CreateDirectoryIfNotExists(this.DropConfig.LogFolder);
			Raldator.LibUtils.Utils.CreateDirectoryIfNotExists(this.DropConfig.DoneFolder);
			Raldator.LibUtils.Utils.CreateDirectoryIfNotExists(ProductSettings.LocalTempFolder);

			FenveviaTracer.Trace( "() [{0}] - return", Title);
		}
		// ==========================================================
		public void StartProcessing( )
		{
			FenveviaTracer.Info( "() [{0}]", Title );
		}
		// ==========================================================
		public void StopProcessing( )
		{
			FenveviaTracer.Info( "() [{0}]", Title );
			m_bStopNow = true;		// This will prevent the ProcessFolder loop
		}
		// ==========================================================
		// Try to get the lock so both the timer thread and any code
		// from the service can call it safely without running into each other.
		//
		public bool TryGetLock( )
		{
			// TryEnter returns at once: true means the caller holds the lock and must later call
			// ReleaseLock, false means another thread holds it. The lock is re-entrant, so a
			// thread that takes it twice must release it twice.
			return Monitor.TryEnter( m_BusyLock );
		}
		// ==========================================================
		public void ReleaseLock( )
		{
			// Must run on the thread that took the lock, or Monitor.Exit throws
			// SynchronizationLockException.
			Monitor.Exit( m_BusyLock );
		}
		// ==========================================================
		public static string AddInProgressSuffix(string _sFilename)
		{
			// Adds .ip only when it is absent, so a.pdf becomes a.pdf.ip and a.pdf.ip stays as it
			// is.
			return ( !_sFilename.Ends(".ip") ) ? _sFilename + ".ip" : _sFilename;
		}
		// =============================================
		public static string StripInProgressSuffix(string _sFilename)
		{
			// Removes one trailing .ip, so a.pdf.ip becomes a.pdf; other names come back
			// unchanged.
			return (_sFilename.Ends(".ip") ) ? _sFilename.Left(_sFilename.Length-".ip".Length) : _sFilename;
		}
		// =============================================
		public string GetTimeStampedFilename( string _sFilename, FenveviaPostLetterException.ErrorCodes? _error = null)
		{
			String sFilename;
			// remove .ip if present
			if( Path.GetExtension(_sFilename).Is(".ip") == true )
				sFilename = Path.GetFileNameWithoutExtension(_sFilename);		// Its an 'in progress' file. Timestamp before .ip
			else
				sFilename = Path.GetFileName( _sFilename );

			// The directory and any .ip are dropped first, and the remaining extension is appended
			// again after the stamp; C:\in\a.pdf.ip with PDFConverterError gives
			// a.pdf_PDFConverterError_, then the batch time string, then .pdf.
			string sExt = Path.GetExtension(sFilename);

			if(_error != null)
			{
				sFilename += "_" + _error.ToString();
			}

			sFilename += "_" + DateTime.Now.ToBatchString() + sExt;
			return sFilename;
		}
		// =============================================
		public string GetSubmitCodeStampedFilename( FenveviaClientLetterInfo _CLI, FenveviaPostLetterException.ErrorCodes? _error = null)
		{
			return GetSubmitCodeStampedFilename(_CLI.PdfFileName, _CLI.SubmitCode, _error);
		}
		// =============================================
		public string GetSubmitCodeStampedFilename( string _sSrcname, string _sSubmitCode, FenveviaPostLetterException.ErrorCodes? _error = null)
		{
			String sFilename;
			// remove .ip if present
			if( Path.GetExtension(_sSrcname).Is(".ip") == true )
				sFilename= Path.GetFileNameWithoutExtension(_sSrcname);
			else
				sFilename = Path.GetFileName( _sSrcname );

			// Here the error tag is followed by another copy of the extension, so a.pdf with an
			// error becomes a.pdf_Err.pdf before the submit-code step.
			string sExt = Path.GetExtension(sFilename);

			if(_error != null)
			{
				sFilename += "_" + _error.ToString() + sExt;
			}

			// If the code is already in the name, an x goes before the extension instead, so
			// a_123.pdf with code 123 becomes a_123x.pdf.
			if(!sFilename.Has(_sSubmitCode))
			{
				sFilename = Utils.AppendSubmitCodeToFilename(sFilename, _sSubmitCode);		// Make sure there is a SubmitCode, but don't add if there is
			}
			else
			{
				sFilename = sFilename.Left(sFilename.Length - sExt.Length) + "x" + sExt;	// distinguish from other files with suffix of 'x'
			}
			return sFilename;
		}
		// ==========================================================
		static FenveviaFolderMonitor()
		{
		}
		// ==========================================================
		public string ConvertWordDoc(string _sFilename )	// need return the name used for the call to Post
		{
			string sReturnName = "";
			try
			{
				// If conversion throws, the empty name is returned; if conversion succeeds but the
				// move or log below throws, the converted name is already set and is still
				// returned after the source goes to the failed folder.
				sReturnName = Raldator.LibUtils.PdfConverter.ConvertWordToPdf(_sFilename);
				Raldator.LibUtils.Utils.FileForceMove(_sFilename, Path.Combine(this.DropConfig.DoneFolder, this.GetTimeStampedFilename(_sFilename)));
				this.Parent.Logger.AddMessage( 'I', Properties.Resources.InboxMonitor_msg_ConvertSuccess, _sFilename);
			}
			catch(Exception _ex)
			{
				FenveviaTracer.Error(_ex);
				// The PDFConverterError tag is applied even when a later step, not the conversion,
				// threw; an exception from this move is not caught and leaves the method.
				Raldator.LibUtils.Utils.FileForceMove(_sFilename, Path.Combine(this.DropConfig.FailedFolder, this.GetTimeStampedFilename(_sFilename, FenveviaPostLetterException.ErrorCodes.PDFConverterError)));
				FenveviaTracer.Error( "() [{0}] - file '{1}' PDF conversion failed. {2}", this.DropConfig.Title, _sFilename, _ex.Message);
				this.Parent.Logger.AddMessage( 'E', Properties.Resources.InboxMonitor_msg_ConvertFail, _sFilename, _ex.Message);
			}
			return sReturnName;
		}
	}
}
