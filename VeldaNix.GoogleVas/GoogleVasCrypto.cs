using System.IO;

using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;

namespace VeldaNix.GoogleVas
{
    /// <summary>
    /// Cryptographic helpers of the Smart Tap session, over BouncyCastle.
    /// </summary>
    internal static class GoogleVasCrypto
    {
        /// <summary>
        /// Keys on the NIST P-256 curve.
        /// </summary>
        internal static class ECC
        {
            static readonly ECDomainParameters Domain = new ECDomainParameters(ECNamedCurveTable.GetByName("P-256"));

            /// <summary>
            /// Imports a raw big-endian private scalar. Throws ArgumentException when it is not a
            /// valid key of the curve (zero, or not below its order).
            /// </summary>
            internal static ECPrivateKeyParameters ImportPrivateKey(byte[] privateKey)
            {
                return new ECPrivateKeyParameters("EC", new BigInteger(1, privateKey), Domain);
            }

            internal static ECPublicKeyParameters ExtractPublicKey(ECPrivateKeyParameters privateKey)
            {
                return new ECPublicKeyParameters("EC", Domain.G.Multiply(privateKey.D).Normalize(), Domain);
            }

            /// <summary>
            /// The SEC1 encoding of the public point: 33 bytes compressed, 65 bytes uncompressed.
            /// </summary>
            internal static byte[] EncodePublic(ECPublicKeyParameters publicKey, bool compressed)
            {
                return publicKey.Q.GetEncoded(compressed);
            }

            /// <summary>
            /// The public key as a PEM "PUBLIC KEY" block.
            /// </summary>
            internal static string EncodePublicPem(ECPublicKeyParameters publicKey)
            {
                using (StringWriter text = new StringWriter())
                {
                    PemWriter pem = new PemWriter(text);
                    pem.WriteObject(publicKey);
                    pem.Writer.Flush();
                    return text.ToString();
                }
            }
        }
    }
}
