using System.Threading;
using System.ServiceProcess;
using System.Configuration;
using Raldator.LibUtils;

namespace DropClientService
{
  ///
  /// <summary> The main driver for the DropClientService application</summary>
  ///
  static class DropClientProgram
  {
    /// <summary> Entry point.  Setup Debug mode, or run the service </summary>
    ///
    static void Main()
    {
      bool bDebugMode = false;

      // Initialise printing options
      PdfPrintUtils.LoadCustomExtractionStrategySpaceWidthDivisor();

      // To debug during dev, set config file value to true to allow debugger to attach to process before monitoring begins
      // Tell the service dll to emulate a windows service
      // The name of the service must match the name in the *.install app config file - nicer than adding a hard-coded commandline option
      string sDebugMode = ConfigurationManager.AppSettings["Debug mode"];
      // In debug mode the service is started directly in this process and Thread.Sleep(-1) keeps
      // it alive indefinitely. Otherwise the service control manager runs it.
      if (sDebugMode.IsTrue())
      {
        DropClientService MyService = new DropClientService(bDebugMode);
        MyService.DebugStartup();
        // The service hasn't started processing yet, so just wait for user to close

        Thread.Sleep(-1);        // basically the same as a debug exit point, but with 'LiveDebug' thrown in
      }
      else
      {
        // Release mode - run as a windows service
        ServiceBase[] ServicesToRun;
        ServicesToRun = new ServiceBase[] 
          { 
            new DropClientService(bDebugMode)
          };
        ServiceBase.Run(ServicesToRun);
      }
    }
  }
}
