// Stand-in for the certificate authority's RFC 3161 timestamp server, which can't be had here.
// Usage: TsaServer.exe PREFIX USER PASSWORD KEY.pem CERT.pem, e.g. http://127.0.0.1:8318/
// It answers each POSTed timestamp query that comes with the given Basic credentials with a
// timestamp reply made by BouncyCastle, signed with the key and carrying the certificate.
namespace TsaServer
{
    using System;
    using System.IO;
    using System.Net;
    using Org.BouncyCastle.Crypto;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.OpenSsl;
    using Org.BouncyCastle.Tsp;
    using Org.BouncyCastle.X509;
    using Org.BouncyCastle.X509.Store;

    public class Program
    {
        public static void Main(string[] args)
        {
            AsymmetricCipherKeyPair key = (AsymmetricCipherKeyPair)new PemReader(File.OpenText(args[3])).ReadObject();
            X509Certificate cert = (X509Certificate)new PemReader(File.OpenText(args[4])).ReadObject();
            TimeStampTokenGenerator tokenGen = new TimeStampTokenGenerator(key.Private, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.55555.1");
            tokenGen.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new[] { cert })));
            TimeStampResponseGenerator respGen = new TimeStampResponseGenerator(tokenGen, TspAlgorithms.Allowed);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.AuthenticationSchemes = AuthenticationSchemes.Basic;
            listener.Start();
            Console.WriteLine("Razítkovací server běží: " + args[0]);
            for (long serial = 1; ; serial++)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerBasicIdentity identity = (HttpListenerBasicIdentity)context.User.Identity;
                if (identity.Name != args[1] || identity.Password != args[2])
                {
                    context.Response.StatusCode = 401;
                    context.Response.Close();
                    continue;
                }
                TimeStampResponse response = respGen.Generate(new TimeStampRequest(context.Request.InputStream), BigInteger.ValueOf(serial), DateTime.UtcNow);
                byte[] reply = response.GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.Close(reply, false);
            }
        }
    }
}
