// The program's jobs, each through Program.Main with the options a user types. The certificates
// come from stubs/make-cert.sh into the store of the scratch HOME that the test command gives the
// tests (see README); the picker needs an X display.
namespace GalvoNor.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.X509Certificates;
    using System.Windows.Forms;
    using Org.BouncyCastle.Tsp;
    using TelroTia;
    using Xunit;

    /// <summary>
    /// Each test makes its own certificates with distinct subjects in the shared user store and
    /// writes files into one shared scratch directory, so tests don't depend on each other's
    /// leftovers.
    /// </summary>
    public class ProgramTests
    {
        private static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// The quoted script path ends in a space, so callers only append their quoted subject or
        /// options.
        /// </summary>
        private static readonly string script = "\"" + Path.Combine(bin, "make-cert.sh") + "\" ";
        /// <summary>
        /// The directory name carries a GUID, so each run of the test class gets a fresh directory
        /// and output names like faktura_signed.xml can't clash with an earlier run.
        /// </summary>
        private static readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galvonor-" + Guid.NewGuid().ToString("N"))).FullName;

        private static string Run(string fileName, string arguments, string home = null)
        {
            // Standard output is redirected so the helper's printed serial number can be returned.
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            if (home != null)
            {
                // Overriding HOME points the child at another certificate store, which the
                // untrusted timestamp case needs.
                info.EnvironmentVariables["HOME"] = home;
            }
            using (Process process = Process.Start(info))
            {
                // Output is read to the end before WaitForExit, because a child blocked on a full
                // pipe would otherwise never exit.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A failing helper fails the calling test here rather than leaving it to work with
                // empty output.
                Assert.Equal(0, process.ExitCode);
                return output.Trim();
            }
        }

        /// <summary>Puts a new certificate into the store My and returns its serial number.</summary>
        private static string MakeCert(string subject, string options = "365")
        {
            // Options are passed on as they stand: "365" for a year's validity, "-1" for an
            // already expired certificate, and "365 nokey" for one without a private key, as the
            // tests below use them.
            return Run("bash", script + "\"" + subject + "\" " + options);
        }

        /// <summary>Runs Program.Main and returns what it printed.</summary>
        private static string Start(params string[] args)
        {
            StringWriter output = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(output);
            try
            {
#pragma warning disable 612
                // Warning 612 is about using a member marked obsolete, which Program.Main is here.
                Program.Main(args);
#pragma warning restore 612
            }
            finally
            {
                // Restored in finally, so an exception from Main doesn't leave later tests writing
                // into this test's buffer.
                Console.SetOut(console);
            }
            return output.ToString();
        }

        private static string NewFile(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        private static X509Certificate2 StoreCert(string value, X509FindType type = X509FindType.FindBySerialNumber)
        {
            // With no location given this is the current user's store, the one the scratch HOME
            // holds.
            X509Store store = new X509Store(StoreName.My);
            store.Open(OpenFlags.ReadOnly);
            // validOnly is false so expired certificates are found too; an index of 0 throws when
            // nothing matches, failing the test.
            X509Certificate2 cert = store.Certificates.Find(type, value, false)[0];
            store.Close();
            return cert;
        }

        /// <summary>Acts on the picker dialog once it shows.</summary>
        private static void Answer(Action<FormCert> act)
        {
            // A Windows Forms timer ticks only while a message loop runs, which is while the modal
            // picker is up inside Main, so Answer must be called before Start.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += (sender, e) =>
            {
                FormCert form = Application.OpenForms.OfType<FormCert>().FirstOrDefault(f => f.Visible);
                if (form != null)
                {
                    // Disposing on the first visible form makes act run once, even if the dialog
                    // stays open past later ticks.
                    timer.Dispose();
                    act(form);
                }
            };
            timer.Start();
        }

        /// <summary>Runs stubs/TsaServer with the key and certificate in tsa while use runs.</summary>
        private static void WithTimestampServer(string tsa, Action<string> use)
        {
            // Binding port 0 lets the system pick a free port, which is then released for the
            // server to take.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port + "/";
            free.Stop();
            // Joining with quote-space-quote and wrapping the whole in quotes quotes each
            // argument; razitko and heslo are the credentials the tests pass as -tsname and
            // -tspass.
            string arguments = string.Join("\" \"", Path.Combine(bin, "TsaServer.exe"), url, "razitko", "heslo", Path.Combine(tsa, "tsa.key"), Path.Combine(tsa, "tsa.crt"));
            Process server = Process.Start(new ProcessStartInfo("mono", "\"" + arguments + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
            try
            {
                // The server prints its line only after listener.Start, so once it is read the
                // port accepts queries.
                server.StandardOutput.ReadLine();
                use(url);
            }
            finally
            {
                // The server loops forever, so it must be killed.
                server.Kill();
            }
        }

        [Fact]
        public void ListWritesValidCertificatesWithKeyCnAndSn()
        {
            string first = MakeCert("/C=CZ/CN=Seznam Prvni/SN=Prvni");
            string second = MakeCert("/C=CZ/CN=Seznam Druhy/SN=Druhy");
            // The expired and key-less certificates must stay out of the list.
            string expired = MakeCert("/C=CZ/CN=Seznam Propadly/SN=Propadly", "-1");
            string noKey = MakeCert("/C=CZ/CN=Seznam Bez Klice/SN=Bez", "365 nokey");
            string output = Path.Combine(dir, "seznam.txt");
            Start("-list:" + output);
            string text = File.ReadAllText(output);
            string[] lines = text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
            X509Certificate2 cert = StoreCert(first);
            // Each line is serial;NotBefore;NotAfter;CN, with dates in this day.month.year form.
            string format = "d.M.yyyy H:mm:ss";
            Assert.Contains(first + ";" + cert.NotBefore.ToString(format) + ";" + cert.NotAfter.ToString(format) + ";Seznam Prvni", lines);
            Assert.Contains(lines, line => line.StartsWith(second + ";") && line.EndsWith(";Seznam Druhy"));
            // Lines are separated, not terminated, by newlines.
            Assert.False(text.EndsWith(Environment.NewLine));
            Assert.DoesNotContain(expired, text);
            Assert.DoesNotContain(noKey, text);
        }

        [Fact]
        public void ListServAlsoTakesOAndSerialNumber()
        {
            // A subject with O or serialNumber goes to the server list only, as the last two
            // asserts check.
            string organization = MakeCert("/C=CZ/CN=Server Firma/O=Firma");
            string serialNumber = MakeCert("/C=CZ/CN=Server Cislo/serialNumber=12345");
            string list = Path.Combine(dir, "seznam-osobni.txt");
            string listServ = Path.Combine(dir, "seznam-server.txt");
            Start("-list:" + list, "-listServ:" + listServ);
            Assert.Contains(organization + ";", File.ReadAllText(listServ));
            Assert.Contains(serialNumber + ";", File.ReadAllText(listServ));
            Assert.DoesNotContain(organization, File.ReadAllText(list));
            Assert.DoesNotContain(serialNumber, File.ReadAllText(list));
        }

        [Fact]
        public void XmlWithCertWritesVerifiedSignatureAndNoLog()
        {
            string serial = MakeCert("/C=CZ/CN=Xml Podpis/SN=Podpis");
            string input = NewFile("faktura.xml", "<?xml version=\"1.0\"?><faktura><castka>100</castka></faktura>");
            Start("-log", "-cert:" + serial, "-xml:" + input);
            // -log is given, yet a successful signing leaves no error log.
            Assert.True(Program.VerifyXmlFile(Path.Combine(dir, "faktura_signed.xml"), StoreCert(serial).GetRSAPublicKey()));
            Assert.False(File.Exists(Path.Combine(dir, "faktura_sign_error.log")));
        }

        [Fact]
        public void XmlErrorsAreLogged()
        {
            string expired = MakeCert("/C=CZ/CN=Xml Propadly/SN=Propadly", "-1");
            string valid = MakeCert("/C=CZ/CN=Xml Chybny/SN=Chybny");
            // Not well-formed: only the valid certificate gets as far as reading it.
            string input = NewFile("chyby.xml", "<doc>");
            // The two -xml entries under a missing or expired certificate add no line of their
            // own; the .txt file and the absent chybi.xml each give the file error.
            Start("-log", "-cert:0BADC0DE", "-xml:" + input, "-cert:" + expired, "-xml:" + input,
                "-xml:" + NewFile("chyby.txt", "<doc/>"), "-xml:" + Path.Combine(dir, "chybi.xml"), "-cert:" + valid, "-xml:" + input);
            string[] log = File.ReadAllLines(Path.Combine(dir, "chyby_sign_error.log"));
            Assert.Equal("Certifikát '0BADC0DE' nebyl mezi osobními certifikáty nalezen.", log[0]);
            Assert.StartsWith("Certifikát '" + expired + "' je propadlý (platnost do ", log[1]);
            Assert.Equal(new[] { "Soubor nebyl nalezen, nebo to není XML.", "Soubor nebyl nalezen, nebo to není XML." }, log.Skip(2).Take(2));
            // Five lines: two certificate errors, two file errors, and one for the malformed input
            // under the valid certificate.
            Assert.Equal(5, log.Length);
            Assert.False(File.Exists(Path.Combine(dir, "chyby_signed.xml")));
        }

        [Fact]
        public void SetAliasSerialIsUsedUpperCased()
        {
            // Without a private key the alias loop passes the certificate over, so it writes no
            // FriendlyName, which Mono refuses.
            string serial = MakeCert("/C=CZ/CN=Alias/SN=Alias", "365 nokey");
            string input = NewFile("alias.xml", "<doc/>");
            // The serial is lowercased here, yet the message names it in the store's case, so the
            // program upper-cases it.
            Start("-log", "-setAlias:" + serial.ToLower(), "-xml:" + input);
            Assert.Equal("Certifikát '" + serial + "' neobsahuje privátní klíč.", File.ReadAllText(Path.Combine(dir, "alias_sign_error.log")));
        }

        [Fact]
        public void XmlPickerSignsWithChosenCertificateOrStops()
        {
            MakeCert("/C=CZ/CN=Vyber Prvni/SN=Prvni");
            MakeCert("/C=CZ/CN=Vyber Druhy/SN=Druhy");
            string input = NewFile("dialog.xml", "<doc/>");
            string signed = Path.Combine(dir, "dialog_signed.xml");
            string chosen = null;
            // The last item, so not the one preselected.
            Answer(form =>
            {
                // Item text is the subject name followed by " (platnost do ", which is cut off
                // below to find the certificate.
                form.cbCert.SelectedIndex = form.cbCert.Items.Count - 1;
                chosen = (string)form.cbCert.SelectedItem;
                form.butOk.PerformClick();
            });
            Start("-xml:" + input);
            string name = chosen.Substring(0, chosen.IndexOf(" (platnost do "));
            Assert.True(Program.VerifyXmlFile(signed, StoreCert(name, X509FindType.FindBySubjectName).GetRSAPublicKey()));
            // After cancelling, the message is printed and the earlier run's signed file is gone
            // as well.
            Answer(form => form.butStorno.PerformClick());
            Assert.Contains("Podepisování bylo zrušeno uživatelem.", Start("-xml:" + input));
            Assert.False(File.Exists(signed));
        }

        [Fact]
        public void DebugWaitsForEnterUnlessNotdebugFollows()
        {
            StringReader input = new StringReader("prvni\ndruhy\n");
            Console.SetIn(input);
            // -notdebug after -debug means no line is read; the second call reads "prvni", leaving
            // "druhy".
            Start("-debug", "-notdebug");
            Start("-debug");
            Assert.Equal("druhy", input.ReadLine());
        }

        [Fact]
        public void LibraryCallsSignAndVerifyWithPemKeys()
        {
            string key = Path.Combine(dir, "key.pem");
            string pub = Path.Combine(dir, "pub.pem");
            string xml = Path.Combine(dir, "some.xml");
            string signed = Path.Combine(dir, "some_signed.xml");
            // -traditional writes the PKCS#1 PEM form of the private key.
            Run("openssl", "genrsa -traditional -out \"" + key + "\" 2048");
            Run("openssl", "rsa -in \"" + key + "\" -pubout -out \"" + pub + "\"");
            Program.CreateSomeXml(xml);
            Program.SignXmlFile(xml, signed, RsaEnc.GetPrivateKeyFromPemFile(key));
            Assert.True(Program.VerifyXmlFile(signed, RsaEnc.GetPublicKeyFromPemFile(pub)));
            // Changing signed content must make verification fail.
            File.WriteAllText(signed, File.ReadAllText(signed).Replace("Example text", "Changed text"));
            Assert.False(Program.VerifyXmlFile(signed, RsaEnc.GetPublicKeyFromPemFile(pub)));
        }

        [Fact]
        public void DsignWritesDetachedSignatureAndCheckedTimestamp()
        {
            string serial = MakeCert("/C=CZ/CN=Oddeleny Podpis/SN=Podpis");
            string input = NewFile("smlouva.pdf", "obsah smlouvy");
            string p7s = input + ".p7s";
            string log = input + "_sign_error.log";
            Action<string> sign = url => Start("-log", "-cert:" + serial, "-tsurl:" + url, "-tsname:razitko", "-tspass:heslo", "-dsign:" + input);
            string tsa = Directory.CreateDirectory(Path.Combine(dir, "tsa")).FullName;
            // The script's -tsa mode writes tsa.key and tsa.crt for the timestamp server into the
            // given directory.
            Run("bash", script + "-tsa \"" + tsa + "\"");
            WithTimestampServer(tsa, sign);
            SignedCms cms = new SignedCms(new ContentInfo(File.ReadAllBytes(input)), true);
            cms.Decode(File.ReadAllBytes(p7s));
            // true verifies the signature only, not the certificate chain.
            cms.CheckSignature(true);
            Assert.Equal(serial, cms.SignerInfos[0].Certificate.SerialNumber);
            TimeStampResponse response = new TimeStampResponse(File.ReadAllBytes(p7s + ".tsr"));
            Assert.Equal(0, response.Status);
            // Status 0 is granted, and the timestamp covers the SHA-256 of the .p7s bytes, not of
            // the input.
            Assert.Equal(SHA256.Create().ComputeHash(File.ReadAllBytes(p7s)), response.TimeStampToken.TimeStampInfo.GetMessageImprintDigest());
            Assert.False(File.Exists(log));

            // A timestamp server whose certificate is trusted only in another user's store.
            string untrusted = Directory.CreateDirectory(Path.Combine(dir, "tsa-cizi")).FullName;
            Run("bash", script + "-tsa \"" + untrusted + "\"", Directory.CreateDirectory(Path.Combine(dir, "home-cizi")).FullName);
            // Deleted so the assert below shows the reply is written again even when its
            // certificate can't be verified.
            File.Delete(p7s + ".tsr");
            WithTimestampServer(untrusted, sign);
            Assert.True(File.Exists(p7s + ".tsr"));
            // The whole log is this one message, so a run with no errors before it left no log
            // behind.
            Assert.Equal("Nepodařilo se ověřit certifikát razítka.", File.ReadAllText(log));

            // No -tsurl, then a server that refuses the missing credentials: both errors are
            // logged, and the signature is still written.
            WithTimestampServer(tsa, url => Start("-log", "-cert:" + serial, "-dsign:" + input, "-tsurl:" + url, "-dsign:" + input));
            Assert.True(File.Exists(p7s));
            // The query without -tsname and -tspass is refused by the server with 401.
            Assert.Contains("(401)", File.ReadAllText(log));
        }
    }
}
