/*
 * Extends the SignalR client's default HTTP client so that the message handler it builds checks
 * server TLS certificates with the callback passed to the constructor.
 */
using Microsoft.AspNet.SignalR.Client.Http;
using System.Net.Http;
using System.Net.Security;
namespace CylaLia.WeightService.ProxyClient
{
    public class CustomHttpClient : DefaultHttpClient
    {
        private readonly RemoteCertificateValidationCallback _serverCertificateValidationCallback;

        public CustomHttpClient(RemoteCertificateValidationCallback serverCertificateValidationCallback)
        {
            _serverCertificateValidationCallback = serverCertificateValidationCallback;
        }

        protected override System.Net.Http.HttpMessageHandler CreateHandler()
        {
            var handler = base.CreateHandler() as WebRequestHandler;
            // A null callback leaves the base handler's default certificate validation in place.
            if (_serverCertificateValidationCallback != null)
            {
                handler.ServerCertificateValidationCallback = _serverCertificateValidationCallback;
            }
            return handler;
        }
    }
}
