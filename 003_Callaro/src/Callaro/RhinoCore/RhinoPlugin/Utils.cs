/*
 * Sets process-wide ServicePointManager options for the lifetime of an AcceptCertificate, meant to
 * be scoped with a using block.
 */
using System;

namespace Callaro.RhinoCore.RhinoPlugin
{
  internal static class Utils
  {
    internal class AcceptCertificate : IDisposable
    {
      public AcceptCertificate()
      {
        // Enables TLS 1.0 through 1.3, and the callback accepts a certificate only when
        // SslPolicyErrors is None.
        System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12 | System.Net.SecurityProtocolType.Tls13;
        System.Net.ServicePointManager.ServerCertificateValidationCallback =
            new System.Net.Security.RemoteCertificateValidationCallback(
            (sender, certificate, chain, errors) =>
            { return errors == System.Net.Security.SslPolicyErrors.None; }
        );
      }
      public void Dispose()
      {
        // Only the callback is cleared, and the protocol setting stays as set.
        System.Net.ServicePointManager.ServerCertificateValidationCallback = null;
      }
    }
  }
}
