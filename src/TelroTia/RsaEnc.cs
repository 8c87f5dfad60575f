/*
 * Reads RSA keys from PEM files with BouncyCastle and turns them into RSACryptoServiceProvider
 * objects, which .NET signing code such as SignedXml can use.
 */
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using System.IO;
using System.Security.Cryptography;

namespace TelroTia
{
    public class RsaEnc
    {
        /// <summary>
        /// The PEM content must decode to a key pair. The private CRT parameters are converted and
        /// imported into a new provider.
        /// </summary>
        public static RSACryptoServiceProvider GetPrivateKeyFromPemFile(string filePath)
        {
            using (TextReader privateKeyTextReader = new StringReader(System.IO.File.ReadAllText(filePath)))
            {
                var privateKeyParams =
                    ((Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair)new PemReader(privateKeyTextReader).
                        ReadObject()).Private;
                RSAParameters parms = DotNetUtilities.ToRSAParameters((Org.BouncyCastle.Crypto.Parameters.RsaPrivateCrtKeyParameters)privateKeyParams);
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(parms);
                return rsa;
            }
        }

        /// <summary>
        /// The PEM content must decode to a bare RSA public key; any other object fails the cast.
        /// </summary>
        public static RSACryptoServiceProvider GetPublicKeyFromPemFile(string filePath)
        {
            using (TextReader publicKeyTextReader = new StringReader(System.IO.File.ReadAllText(filePath)))
            {
                var publicKeyParam =
                        (Org.BouncyCastle.Crypto.Parameters.RsaKeyParameters)new PemReader(publicKeyTextReader).
                        ReadObject();
                RSAParameters parms = DotNetUtilities.ToRSAParameters(publicKeyParam);
                var rsa = new RSACryptoServiceProvider();
                rsa.ImportParameters(parms);
                return rsa;
            }
        }
    }
}
