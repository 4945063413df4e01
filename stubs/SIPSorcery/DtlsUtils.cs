// Stand-in for SIPSorcery's DtlsUtils and RTCCertificate2: a real self-signed BouncyCastle certificate
// (ECDSA P-256) whose SHA-256 fingerprint the loopback link puts in its SDP and checks on connect.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.Sec;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace SIPSorcery.Net
{
    public class RTCCertificate2
    {
        public X509Certificate Certificate { get; set; }
        public AsymmetricKeyParameter PrivateKey { get; set; }
    }

    public static class DtlsUtils
    {
        public static (X509Certificate, AsymmetricKeyParameter) CreateSelfSignedBouncyCastleCert()
        {
            var random = new SecureRandom();
            var keyGen = new ECKeyPairGenerator();
            keyGen.Init(new ECKeyGenerationParameters(SecObjectIdentifiers.SecP256r1, random));
            var keys = keyGen.GenerateKeyPair();

            var name = new X509Name("CN=WebRTC");
            var gen = new X509V3CertificateGenerator();
            gen.SetSerialNumber(new BigInteger(63, random).Add(BigInteger.One));
            gen.SetIssuerDN(name);
            gen.SetSubjectDN(name);
            gen.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            gen.SetNotAfter(DateTime.UtcNow.AddDays(30));
            gen.SetPublicKey(keys.Public);
            return (gen.Generate(new Asn1SignatureFactory("SHA256WITHECDSA", keys.Private, random)), keys.Private);
        }

        /// <summary>SDP form of a certificate's SHA-256 fingerprint: upper-case hex pairs joined by colons.</summary>
        internal static string Fingerprint(byte[] der) =>
            string.Join(":", DigestUtilities.CalculateDigest("SHA-256", der).Select(b => b.ToString("X2")));
    }
}
