/*
 * Wraps a connected NetworkStream in TLS when the endpoint is encrypted and returns it unchanged
 * otherwise. The settings come from the configured endpoint: the host name checked against the
 * server certificate, and whether that name check is skipped. Failures during TLS authentication
 * are rethrown as AmazonClientException.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.Runtime.Internal.Util;


namespace Amazon.DAX
{
    internal class StreamProvider
    {
        private bool IsEncrypted { get; }
        private string Hostname { get; }
        private bool SkipHostnameVerification { get; }


        public StreamProvider(string hostname, bool isEncrypted, bool skipHostnameVerification)
        {
            Hostname = hostname;
            IsEncrypted = isEncrypted;
            SkipHostnameVerification = skipHostnameVerification;
        }

        public async Task<Stream> createStreamAsync(NetworkStream innerStream)
        {
            Stream stream = innerStream;

            if (IsEncrypted)
            {
                if (SkipHostnameVerification)
                {
                    // Authenticates with an empty target host and relies on
                    // ValidateSslPolicyErrors, which tolerates a certificate-name mismatch and
                    // nothing else.
                    var sslStream = new SslStream(innerStream, true, ValidateSslPolicyErrors);
                    try
                    {
                        await sslStream.AuthenticateAsClientAsync("");
                        stream = sslStream;
                    }
                    catch (Exception e)
                    {
                        // leaveInnerStreamOpen is true, so disposing the failed SslStream leaves
                        // the NetworkStream open for the caller to close.
                        sslStream.Dispose();
                        throw new AmazonClientException(e.Message, e);
                    }
                }
                else
                {
                    var sslStream = new SslStream(innerStream, true /*leaveInnerStreamOpen*/);
                    try
                    {
                        await sslStream.AuthenticateAsClientAsync(Hostname);
                        stream = sslStream;
                    }
                    catch (Exception e)
                    {
                        sslStream.Dispose();
                        throw new AmazonClientException(e.Message, e);
                    }
                }
            }

            return stream;
        }

        private bool ValidateSslPolicyErrors(object sender, X509Certificate certificate, X509Chain chain,
            SslPolicyErrors sslPolicyErrors)
        {
            // These are exact comparisons: a name mismatch combined with chain errors, or a
            // missing certificate, is rejected.
            if (sslPolicyErrors == SslPolicyErrors.None ||
                sslPolicyErrors == SslPolicyErrors.RemoteCertificateNameMismatch)
            {
                return true;
            }

            return false;
        }
    }
}
