// Stand-in for the maker's Raldator.ClientLibUtils manager comms: the service's WCF host that the manager queries.
using System;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Raldator.LibUtils;

namespace Raldator.ClientLibUtils
{
    /// <summary> What the manager asks the service: one status string per monitor, and the logged messages. </summary>
    [ServiceContract]
    public interface IFenveviaServerComms
    {
        [OperationContract]
        string[] GetMonitorStatuses();

        [OperationContract]
        string[] GetMessages();
    }

    public abstract class FenveviaServerComms : IFenveviaServerComms
    {
        ServiceHost m_Host;

        /// <summary>
        /// Hosts the type at the Drop settings' "commshost": net.tcp://, http:// or net.pipe://,
        /// all without security. A host that fails to open is traced and the service runs on.
        /// </summary>
        public void Initialise(Type _ServiceType)
        {
            string sAddress = ClientUtils.OpenClientConfigSettings(ProductSettings.Feature.Drop)["commshost"];
            try
            {
                Uri uri = new Uri(sAddress);
                Binding binding = uri.Scheme == Uri.UriSchemeNetTcp ? new NetTcpBinding(SecurityMode.None)
                    : uri.Scheme == Uri.UriSchemeNetPipe ? new NetNamedPipeBinding(NetNamedPipeSecurityMode.None)
                    : (Binding)new BasicHttpBinding();
                m_Host = new ServiceHost(_ServiceType);
                m_Host.AddServiceEndpoint(typeof(IFenveviaServerComms), binding, uri);
                m_Host.Open();
                FenveviaTracer.Info("() - manager comms open at '{0}'", sAddress);
            }
            catch (Exception ex)
            {
                FenveviaTracer.Error("() - manager comms at '{0}' failed: {1}", sAddress, ex);
                Shutdown();
            }
        }

        public void Shutdown()
        {
            if (m_Host == null)
                return;
            if (m_Host.State == CommunicationState.Opened)
                m_Host.Close();
            else
                m_Host.Abort();
            m_Host = null;
        }

        public abstract string[] GetMonitorStatuses();
        public abstract string[] GetMessages();
    }
}
