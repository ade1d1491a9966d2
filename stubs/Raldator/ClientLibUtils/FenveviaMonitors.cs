// Stand-in for the maker's Raldator.ClientLibUtils mail notices: the SMTP sender, the failed-post mailer and the exception logger.
using System;
using System.Collections.Generic;
using System.Net.Mail;
using System.Threading;
using Raldator.LibUtils;

namespace Raldator.ClientLibUtils
{
    /// <summary> The Drop settings' "SMTP server", "SMTP port" (25 when empty) and "SMTP from". </summary>
    public class FenveviaSmtpInfo
    {
        public string Server { get; set; }
        public int Port { get; set; }
        public string From { get; set; }
    }

    public class FenveviaSmtpSender
    {
        public FenveviaSmtpInfo EmailInfo { get; set; }

        /// <summary>
        /// Mails through System.Net.Mail; returns false, sending nothing, when no server or no
        /// address is named. Without a sender address the mail comes from the recipient.
        /// </summary>
        public bool Send(string _sTo, string _sSubject, string _sBody)
        {
            if (EmailInfo == null || EmailInfo.Server.IsEmpty() || _sTo.IsEmpty())
                return false;
            using (var client = new SmtpClient(EmailInfo.Server, EmailInfo.Port))
            using (var message = new MailMessage(EmailInfo.From.NotEmpty() ? EmailInfo.From : _sTo, _sTo, _sSubject, _sBody))
            {
                client.Send(message);
            }
            return true;
        }
    }

    /// <summary>
    /// Gathers errors and, every Interval seconds while processing, mails those gathered since the
    /// last mail to EmailTo in one message.
    /// </summary>
    public class FenveviaEventMonitor
    {
        readonly List<string> m_Errors = new List<string>();
        readonly ManualResetEvent m_Stop = new ManualResetEvent(false);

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

        public void AddError(string _sMessage)
        {
            lock (m_Errors)
                m_Errors.Add(_sMessage);
        }

        public void StartProcessing()
        {
            m_Stop.Reset();
            var t = new Thread(EventMonitor_doWork);
            t.Name = "EventMonitor";
            t.IsBackground = true;
            t.Start();
        }

        public void StopProcessing()
        {
            m_Stop.Set();
        }

        /// <summary> Checks each second, so a changed Interval takes effect at once. </summary>
        void EventMonitor_doWork()
        {
            DateTime dtLastMail = DateTime.Now;
            while (!m_Stop.WaitOne(1000))
            {
                if ((DateTime.Now - dtLastMail).TotalSeconds < Interval)
                    continue;
                dtLastMail = DateTime.Now;
                string[] aErrors;
                lock (m_Errors)
                {
                    aErrors = m_Errors.ToArray();
                    m_Errors.Clear();
                }
                if (aErrors.Length == 0)
                    continue;
                try
                {
                    if (!SmtpSender.Send(EmailTo, EmailSubject, string.Join(Environment.NewLine, aErrors)))
                        FenveviaTracer.Info("() - no SMTP server or address, {0} errors not mailed", aErrors.Length);
                }
                catch (Exception ex)
                {
                    FenveviaTracer.Error(ex);
                }
            }
        }
    }

    /// <summary>
    /// From StartProcessing to StopProcessing, traces the process's unhandled exceptions and mails
    /// them to the settings' "Exception email" when an SMTP server is named.
    /// </summary>
    public class FenveviaExceptionMonitor
    {
        readonly string m_sEmailTo;

        public FenveviaExceptionMonitor(FenveviaConfigSettings _Settings)
        {
            SmtpSender = new FenveviaSmtpSender();
            m_sEmailTo = _Settings["Exception email"];
        }

        public FenveviaSmtpSender SmtpSender { get; private set; }

        public void StartProcessing()
        {
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        }

        public void StopProcessing()
        {
            AppDomain.CurrentDomain.UnhandledException -= OnUnhandledException;
        }

        void OnUnhandledException(object _Sender, UnhandledExceptionEventArgs _Args)
        {
            FenveviaTracer.Error("() - unhandled exception: {0}", _Args.ExceptionObject);
            try
            {
                SmtpSender.Send(m_sEmailTo, ProductSettings.GetProductFeatureName(ProductSettings.Feature.DropClientService) + ": unhandled exception",
                    _Args.ExceptionObject.ToString());
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error(ex);
            }
        }
    }
}
