// Stand-in for the maker's Raldator.ClientLibUtils mail notices and manager comms.
using System;

namespace Raldator.ClientLibUtils
{
    public class FenveviaSmtpInfo
    {
        public string Server { get; set; }
    }

    public class FenveviaSmtpSender
    {
        public FenveviaSmtpInfo EmailInfo { get; set; }
    }

    public class FenveviaEventMonitor
    {
        public FenveviaEventMonitor(int _nInterval, string _sEmailTo, string _sEmailSubject)
        {
            SmtpSender = new FenveviaSmtpSender();
            Interval = _nInterval;
            EmailTo = _sEmailTo;
            EmailSubject = _sEmailSubject;
        }

        public FenveviaSmtpSender SmtpSender { get; private set; }
        public int Interval { get; set; }
        public string EmailTo { get; set; }
        public string EmailSubject { get; set; }

        public void AddError(string _sMessage) { }
        public void StartProcessing() { }
        public void StopProcessing() { }
    }

    public class FenveviaExceptionMonitor
    {
        public FenveviaExceptionMonitor(FenveviaConfigSettings _Settings)
        {
            SmtpSender = new FenveviaSmtpSender();
        }

        public FenveviaSmtpSender SmtpSender { get; private set; }
        public void StartProcessing() { }
        public void StopProcessing() { }
    }

    public abstract class FenveviaServerComms
    {
        public void Initialise(Type _ServiceType) { }
        public void Shutdown() { }
        public abstract string[] GetMonitorStatuses();
        public abstract string[] GetMessages();
    }
}
