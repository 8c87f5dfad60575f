// Stand-in for the certificate authority's RFC 3161 timestamp server, which can't be had here.
// Usage: TsaServer.exe PREFIX USER PASSWORD KEY.pem CERT.pem, e.g. http://127.0.0.1:8318/
// It answers each POSTed timestamp query that comes with the given Basic credentials with a
// timestamp reply made by BouncyCastle, signed with the key and carrying the certificate.
namespace TsaServer
{
    using System;
    using System.IO;
    using System.Net;
    using System.Text;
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
            listener.Start();
            string credentials = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[1] + ":" + args[2]));
            Console.WriteLine("Razítkovací server běží: " + args[0]);
            for (long serial = 1; ; serial++)
            {
                HttpListenerContext context = listener.GetContext();
                // The query is read before any answer: Mono's own Basic challenge leaves it unread,
                // and the client's retry on the same connection then hangs now and then.
                TimeStampRequest request = new TimeStampRequest(context.Request.InputStream);
                if (context.Request.Headers["Authorization"] != credentials)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"razitko\"");
                    context.Response.Close();
                    continue;
                }
                TimeStampResponse response = respGen.Generate(request, BigInteger.ValueOf(serial), DateTime.UtcNow);
                byte[] reply = response.GetEncoded();
                context.Response.ContentType = "application/timestamp-reply";
                context.Response.Close(reply, false);
            }
        }
    }
}
