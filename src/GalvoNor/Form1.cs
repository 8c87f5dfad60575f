/*
 * A console tool driven entirely by its arguments, which are processed left to right: it lists
 * personal certificates, marks one with a fixed friendly name, signs an XML file with an enveloped
 * signature, or writes a detached CMS signature and has a timestamp server stamp it. Options such
 * as -cert, -log and the -ts settings only set local variables, so they affect only signing
 * arguments that come after them. Signing picks the key either by serial number or through the
 * FormCert dialog. Error texts from every operation pile up in one string, which is written at the
 * end to the last log file name chosen.
 */
namespace GalvoNor
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Net;
    using System.Security.Cryptography;
    using System.Security.Cryptography.Pkcs;
    using System.Security.Cryptography.Xml;
    using System.Security.Cryptography.X509Certificates;
    using Org.BouncyCastle.Math;
    using Org.BouncyCastle.Tsp;
    using Org.BouncyCastle.X509.Store;
    using System.Text;
    using System.Windows.Forms;
    using System.IO;
    using System.Xml;
    using System.Collections;
    using System.Linq;
    using TelroTia;

    /// <summary>
    /// Modal picker. Main fills cbCert and keeps a parallel list in the same order, so the selected
    /// index maps straight back to a key or certificate. OK can be clicked only once an item is
    /// selected.
    /// </summary>
    public class FormCert : Form
    {
        /// <summary>
        /// Never assigned by InitializeComponent, so it stays null and Dispose skips it.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private Label label1;
        /// <summary>
        /// Public so Main can add the items before showing the dialog and read SelectedIndex after
        /// it closes.
        /// </summary>
        public ComboBox cbCert;
        public Button butStorno;
        public Button butOk;

        public FormCert()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Main setting SelectedIndex to 0 raises this handler, which is what enables OK when the
        /// list has entries. With an empty list the index stays -1 and OK stays disabled.
        /// </summary>
        private void cbCert_SelectedIndexChanged(object sender, EventArgs e)
        {
            this.butOk.Enabled = this.cbCert.SelectedIndex > -1;
        }

        /// <summary>
        /// Releases the container only when called from code, then lets the base form dispose its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Both buttons carry a DialogResult, so clicking either one closes the modal dialog and
        /// ShowDialog returns that value without extra click handlers. OK starts disabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new Label();
            this.cbCert = new ComboBox();
            this.butOk = new Button();
            this.butStorno = new Button();
            base.SuspendLayout();
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 20);
            this.label1.Name = "label1";
            this.label1.Size = new Size(178, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Vyberte osobní cetifikát PostSignum";
            this.cbCert.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.cbCert.DropDownStyle = ComboBoxStyle.DropDownList;
            this.cbCert.FormattingEnabled = true;
            this.cbCert.Location = new Point(15, 45);
            this.cbCert.Name = "cbCert";
            this.cbCert.Size = new Size(308, 21);
            this.cbCert.TabIndex = 1;
            this.cbCert.SelectedIndexChanged += new EventHandler(this.cbCert_SelectedIndexChanged);
            this.butOk.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.butOk.DialogResult = DialogResult.OK;
            this.butOk.Enabled = false;
            this.butOk.Location = new Point(248, 81);
            this.butOk.Name = "butOk";
            this.butOk.Size = new Size(75, 23);
            this.butOk.TabIndex = 2;
            this.butOk.Text = "OK";
            this.butOk.UseVisualStyleBackColor = true;
            this.butStorno.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.butStorno.DialogResult = DialogResult.Cancel;
            this.butStorno.Location = new Point(156, 81);
            this.butStorno.Name = "butStorno";
            this.butStorno.Size = new Size(75, 23);
            this.butStorno.TabIndex = 3;
            this.butStorno.Text = "Storno";
            this.butStorno.UseVisualStyleBackColor = true;
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            base.ClientSize = new Size(339, 113);
            base.Controls.Add(this.butStorno);
            base.Controls.Add(this.butOk);
            base.Controls.Add(this.cbCert);
            base.Controls.Add(this.label1);
            base.Name = "FormCert";
            this.Text = "Výběr certifikátu";
            base.ResumeLayout(false);
            base.PerformLayout();
        }
    }

    /// <summary>
    /// All run state lives in Main's locals; the static helpers get what they need through
    /// parameters.
    /// </summary>
    public class Program
    {
        /// <summary>
        /// Any argument that matches no prefix is silently ignored. Value options need at least one
        /// character after the colon, so a bare -cert: does nothing.
        /// </summary>
        [Obsolete]
        public static void Main(string[] args)
        {
            // Collects every error text of the run, newline-separated by vypsatChybu, no matter
            // which operation produced it.
            string logText = "";
            // Whichever of -debug and -notdebug comes last decides whether Main waits for Enter
            // before exiting.
            bool debugMode = false;
            // Must come before -xml or -dsign, because those branches decide the log file name
            // only if this is already set.
            bool logMode = false;
            // Stays null unless a signing argument ran with logging on. The last such argument
            // decides where the whole logText goes.
            string logFileName = null;
            // When still null at signing time, the certificate dialog is shown instead. Both -cert
            // and -setAlias assign it.
            string osCert = null;
            // Read only by -dsign, so the -ts options must appear before it on the command line.
            string tsUrl = null;
            string tsUser = null;
            string tsPass = null;
            foreach (string s in args)
            {
                DateTime now;
                // This block stands outside the else-if chain that follows. No other option starts
                // with -list:, so each argument still reaches at most one branch.
                if (s.StartsWith("-list:") && (s.Length > 6))
                {
                    string outputName;
                    string line;
                    string fileText;
                    string dateFormat;
                    Console.WriteLine("Spuštěn výpis osobních certifikátů:");
                    // Everything after the six-character prefix is the output path, e.g.
                    // -list:out.txt gives out.txt.
                    outputName = s.Substring(6);
                    fileText = "";
                    now = DateTime.Now;
                    dateFormat = "d.M.yyyy H:mm:ss";
                    // The current user's personal store, opened read-only because listing changes
                    // nothing.
                    X509Store st = new X509Store(StoreName.My);
                    st.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection certificates = seznamCertifikátů(st);
                    foreach (X509Certificate2 cert in certificates)
                    {
                        // The expiry string is formatted in the current culture and parsed back
                        // with it, which gives a local time that can be compared with
                        // DateTime.Now.
                        DateTime dateExpiration = Convert.ToDateTime(cert.GetExpirationDateString());
                        // Only unexpired certificates with a private key are considered. Any other
                        // certificate produces neither console output nor a line in the file.
                        if (cert.HasPrivateKey)
                        {
                            if (dateExpiration > now)
                            {
                                int numCert = 0;
                                string certNameCN = "";
                                // Splits the subject into name=value parts. Keys are trimmed and
                                // uppercased, so a subject like CN=Name, SN=Value, C=XX gives
                                // certNameCN = Name and numCert = 1.
                                string[] arrayAll = cert.Subject.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string part in arrayAll)
                                {
                                    string[] arrayOne = part.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                                    // Parts without a value after = are skipped. If CN appears
                                    // twice, the later one wins.
                                    if (arrayOne.Length > 1)
                                    {
                                        string key = arrayOne[0].Trim().ToUpper();
                                        if (key == "CN")
                                        {
                                            certNameCN = arrayOne[1].Trim();
                                        }
                                        else if (key == "SN")
                                        {
                                            numCert++;
                                        }
                                    }
                                }
                                // A certificate is written only if it has a CN and at least one SN
                                // part. Any other is still reported on the console, marked XX.
                                if ((certNameCN.Length > 0) && (numCert > 0))
                                {
                                    // The newline goes only between entries, so the file has no
                                    // trailing newline and is empty when nothing qualifies.
                                    if (fileText.Length > 0)
                                    {
                                        fileText = fileText + Environment.NewLine;
                                    }
                                    DateTime effectiveDate = Convert.ToDateTime(cert.GetEffectiveDateString());
                                    // Each record has the form serial;valid-from;valid-to;CN, with
                                    // both dates in d.M.yyyy H:mm:ss.
                                    line = cert.SerialNumber + ";" + effectiveDate.ToString(dateFormat) + ";" + dateExpiration.ToString(dateFormat) + ";" + certNameCN;
                                    fileText = fileText + line;
                                    Console.WriteLine("  OK: " + cert.Subject);
                                }
                                else
                                {
                                    Console.WriteLine("  XX: " + cert.Subject);
                                }
                                Console.WriteLine("  Počet údajů: " + numCert.ToString() + ", CN: " + certNameCN);
                                Console.WriteLine();
                            }
                        }
                    }
                    st.Close();
                    try
                    {
                        // Overwrites any existing file. A write failure is only printed, and the
                        // loop goes on to the remaining arguments.
                        System.IO.File.WriteAllText(outputName, fileText);
                        Console.WriteLine("Zapsáno do výstupního souboru:");
                        Console.WriteLine(outputName);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(exc.Message);
                    }
                }

                // Same listing as -list, but an O or SERIALNUMBER part also counts, so a
                // certificate without an SN attribute can qualify. The prefix here is ten
                // characters.
                if (s.StartsWith("-listServ:") && (s.Length > 10))
                {
                    string outputName;
                    string line;
                    string fileText;
                    string dateFormat;
                    Console.WriteLine("Spuštěn výpis certifikátů klient-server:");
                    Console.WriteLine();
                    outputName = s.Substring(10);
                    fileText = "";
                    now = DateTime.Now;
                    dateFormat = "d.M.yyyy H:mm:ss";
                    X509Store st = new X509Store(StoreName.My);
                    st.Open(OpenFlags.ReadOnly);
                    X509Certificate2Collection certificates = seznamCertifikátů(st);
                    foreach (X509Certificate2 cert in certificates)
                    {
                        DateTime dateExpiration = Convert.ToDateTime(cert.GetExpirationDateString());
                        if (cert.HasPrivateKey)
                        {
                            if (dateExpiration > now)
                            {
                                int numCert = 0;
                                string certNameCN = "";
                                string[] arrayAll = cert.Subject.Split(new string[] { "," }, StringSplitOptions.RemoveEmptyEntries);
                                foreach (string part in arrayAll)
                                {
                                    string[] arrayOne = part.Split(new string[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
                                    if (arrayOne.Length > 1)
                                    {
                                        string key = arrayOne[0].Trim().ToUpper();
                                        if (key == "CN")
                                        {
                                            certNameCN = arrayOne[1].Trim();
                                        }
                                        else if ((key == "SN") || (key == "O") || (key == "SERIALNUMBER"))
                                        {
                                            numCert++;
                                        }
                                    }
                                }
                                if ((certNameCN.Length > 0) && (numCert > 0))
                                {
                                    if (fileText.Length > 0)
                                    {
                                        fileText = fileText + Environment.NewLine;
                                    }
                                    DateTime effectiveDate = Convert.ToDateTime(cert.GetEffectiveDateString());
                                    line = cert.SerialNumber + ";" + effectiveDate.ToString(dateFormat) + ";" + dateExpiration.ToString(dateFormat) + ";" + certNameCN;
                                    fileText = fileText + line;
                                    Console.WriteLine("  OK: " + cert.Subject);
                                }
                                else
                                {
                                    Console.WriteLine("  XX: " + cert.Subject);
                                }
                                Console.WriteLine("  Počet údajů: " + numCert.ToString() + ", CN: " + certNameCN);
                                Console.WriteLine();
                            }
                        }
                    }
                    st.Close();
                    try
                    {
                        System.IO.File.WriteAllText(outputName, fileText);
                        Console.WriteLine("Zapsáno do výstupního souboru:");
                        Console.WriteLine(outputName);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(exc.Message);
                    }
                }

                else if (s.StartsWith("-setAlias:") && (s.Length > 10))
                {
                    // Gives the fixed friendly name to the certificate with the given serial and
                    // clears it from any other unexpired certificate that has a private key.
                    Console.WriteLine("Spuštěno nastavení aliasu pro certifikát:");
                    // Uppercased so that, compared with the uppercased SerialNumber, hex letter
                    // case does not matter. Because it lands in osCert, a later -xml or -dsign
                    // without -cert signs with this serial.
                    osCert = s.Substring(10).ToUpper();
                    now = DateTime.Now;
                    X509Store st = new X509Store(StoreName.My);
                    // ReadWrite because assigning FriendlyName to a certificate from this store
                    // updates the stored entry.
                    st.Open(OpenFlags.ReadWrite);
                    X509Certificate2Collection certificates = seznamCertifikátů(st);
                    foreach (X509Certificate2 cert in certificates)
                    {
                        DateTime dateExpiration = Convert.ToDateTime(cert.GetExpirationDateString());
                        if (cert.HasPrivateKey)
                        {
                            // Expired certificates, and those without a private key, keep whatever
                            // friendly name they have; only -cleanAlias clears those.
                            if (dateExpiration > now)
                            {
                                if (cert.SerialNumber.ToUpper() == osCert)
                                {
                                    cert.FriendlyName = "Aktivni pro DRANETRA";
                                    Console.WriteLine(" - aktivován: " + cert.SerialNumber);
                                }
                                else if (cert.FriendlyName == "Aktivni pro DRANETRA")
                                {
                                    cert.FriendlyName = null;
                                    Console.WriteLine(" - deaktivován: " + cert.SerialNumber);
                                }
                            }
                        }
                    }
                    st.Close();
                }

                else if (s == "-cleanAlias")
                {
                    // Clears the marker from every certificate in the store, with no expiry or
                    // private-key filter.
                    Console.WriteLine("Spuštěno zrušení označení aliasem pro všechny certifikáty:");
                    now = DateTime.Now;
                    X509Store st = new X509Store(StoreName.My);
                    st.Open(OpenFlags.ReadWrite);
                    X509Certificate2Collection certificates = seznamCertifikátů(st);
                    foreach (X509Certificate2 cert in certificates)
                    {
                        if (cert.FriendlyName == "Aktivni pro DRANETRA")
                        {
                            cert.FriendlyName = null;
                            Console.WriteLine(" - deaktivován: " + cert.SerialNumber);
                        }
                    }
                    st.Close();
                }

                else if (s == "-log")
                {
                    // Affects only the -xml and -dsign arguments that follow it.
                    logMode = true;
                }

                else if (s.StartsWith("-cert:") && s.Length > 6)
                {
                    // Taken exactly as given, unlike -setAlias, which uppercases its value. It
                    // overrides any serial set earlier by -setAlias.
                    osCert = s.Substring(6);
                }

                else if (s.StartsWith("-xml:") && (s.Length > 5))
                {
                    // Needs an existing file whose extension is .xml in any letter case; otherwise
                    // only an error is logged.
                    Console.WriteLine("Spuštěno podepisování XML souboru:");
                    string fileInput = s.Substring(5);
                    Console.WriteLine("Vstup: '" + fileInput + "'");
                    string fileExt = Path.GetExtension(fileInput).ToLower();
                    if (System.IO.File.Exists(fileInput) && (fileExt == ".xml"))
                    {
                        // Cuts off the four-character extension: in/doc.XML gives
                        // in/doc_signed.xml and, with -log, in/doc_sign_error.log.
                        string fileBase = fileInput.Substring(0, fileInput.Length - 4);
                        string fileOutput = fileBase + "_signed.xml";
                        // Deleted up front so that a failed run leaves no earlier signed file
                        // behind.
                        if (System.IO.File.Exists(fileOutput))
                        {
                            System.IO.File.Delete(fileOutput);
                        }
                        if (logMode)
                        {
                            logFileName = fileBase + "_sign_error.log";
                            Console.WriteLine("Název LOG souboru: '" + logFileName + "'");
                            if (System.IO.File.Exists(logFileName))
                            {
                                System.IO.File.Delete(logFileName);
                            }
                        }
                        try
                        {
                            now = DateTime.Now;
                            X509Store st = new X509Store(StoreName.My);
                            st.Open(OpenFlags.ReadOnly);
                            RSA rsaKey = null;
                            // With a serial, exactly one match is required, and it must have a
                            // private key and not be expired. Each failure is logged and leaves
                            // rsaKey null, so nothing gets signed.
                            if (osCert != null)
                            {
                                Console.WriteLine("Načítání certifikátu 'SN=" + osCert + "' z parametru:");
                                // validOnly is false, so no chain check happens here. Expiry is
                                // checked by hand below.
                                X509Certificate2Collection found = st.Certificates.Find(X509FindType.FindBySerialNumber, osCert, false);
                                if (found.Count == 1)
                                {
                                    X509Certificate2 cert = found[0];
                                    DateTime dateExpiration = Convert.ToDateTime(cert.GetExpirationDateString());
                                    if (cert.HasPrivateKey)
                                    {
                                        if (dateExpiration > now)
                                        {
                                            rsaKey = cert.GetRSAPrivateKey();
                                            Console.WriteLine("Certifikát je platný");
                                        }
                                        else
                                        {
                                            vypsatChybu("Certifikát '" + osCert + "' je propadlý (platnost do " + dateExpiration.ToString("d.M.yyyy H:mm") + ")", ref logText);
                                        }
                                    }
                                    else
                                    {
                                        vypsatChybu("Certifikát '" + osCert + "' neobsahuje privátní klíč.", ref logText);
                                    }
                                }
                                else if (found.Count < 1)
                                {
                                    vypsatChybu("Certifikát '" + osCert + "' nebyl mezi osobními certifikáty nalezen.", ref logText);
                                }
                                else
                                {
                                    vypsatChybu("Certifikát '" + osCert + "' není jedinečný.", ref logText);
                                }
                                st.Close();
                            }
                            else
                            {
                                // Without a serial, the user picks from every unexpired
                                // certificate with a private key whose subject splits as expected.
                                Console.WriteLine("Načítání certifikátu z dialogu:");
                                FormCert formCert = new FormCert();
                                // Filled in step with the combo items, so a combo index is also an
                                // index into this list.
                                List<RSA> rsaKeys = new List<RSA>();
                                formCert.cbCert.Items.Clear();
                                X509Certificate2Collection certificates = seznamCertifikátů(st);
                                foreach (X509Certificate2 cert in certificates)
                                {
                                    DateTime dateExpiration = Convert.ToDateTime(cert.GetExpirationDateString());
                                    if (cert.HasPrivateKey)
                                    {
                                        if (dateExpiration > now)
                                        {
                                            // The subject is split on the CN and SN separators and
                                            // must give exactly three pieces. For O=Org, CN=Name,
                                            // SN=Value the pieces are Org, Name and Value, and the
                                            // middle one is shown.
                                            string[] details = cert.GetName().Split(new string[] { ", CN=", ", SN=" }, StringSplitOptions.RemoveEmptyEntries);
                                            if (details.Length == 3)
                                            {
                                                rsaKeys.Add(cert.GetRSAPrivateKey());
                                                formCert.cbCert.Items.Add(details[1] + " (platnost do " + dateExpiration.ToString("d.M.yyyy") + ")");
                                            }
                                        }
                                    }
                                }
                                // The store is closed on both the serial and the dialog path
                                // before signing starts.
                                st.Close();
                                // Selecting the first item enables OK through the change handler.
                                // With no items, OK stays disabled, so the dialog can only end as
                                // cancelled, which is logged.
                                if (formCert.cbCert.Items.Count > 0)
                                {
                                    formCert.cbCert.SelectedIndex = 0;
                                    formCert.butOk.Focus();
                                }
                                else
                                {
                                    formCert.butStorno.Focus();
                                }
                                if (formCert.ShowDialog() == DialogResult.OK)
                                {
                                    // The index is valid here because OK can be clicked only while
                                    // an item is selected.
                                    rsaKey = rsaKeys[formCert.cbCert.SelectedIndex];
                                    Console.WriteLine("Uživatel vybral certifikát: '" + formCert.cbCert.SelectedItem + "'");
                                }
                                else
                                {
                                    vypsatChybu("Podepisování bylo zrušeno uživatelem.", ref logText);
                                }
                            }
                            // Every failure above leaves rsaKey null, and this check is what skips
                            // signing in that case.
                            if (rsaKey != null)
                            {
                                SignXmlFile(fileInput, fileOutput, rsaKey);
                                Console.WriteLine("XML soubor byl podepsán.");
                                Console.WriteLine("Výstup: '" + fileOutput + "'");
                            }
                        }
                        catch (CryptographicException ce)
                        {
                            // Key-access and signing failures, and malformed XML, are logged
                            // instead of ending the run; other exception types are not caught
                            // here.
                            vypsatChybu(ce.Message, ref logText);
                        }
                        catch (XmlException xe)
                        {
                            vypsatChybu(xe.Message, ref logText);
                        }
                    }
                    else
                    {
                        vypsatChybu("Soubor nebyl nalezen, nebo to není XML.", ref logText);
                    }
                }

                else if (s.StartsWith("-tsurl:") && (s.Length > 7))
                {
                    // Used as the address of the timestamp server in -dsign.
                    tsUrl = s.Substring(7);
                }

                else if (s.StartsWith("-tsname:") && (s.Length > 8))
                {
                    // Together with -tspass, this becomes the network credential of the timestamp
                    // request; if left unset, null is passed.
                    tsUser = s.Substring(8);
                }

                else if (s.StartsWith("-tspass:") && (s.Length > 8))
                {
                    tsPass = s.Substring(8);
                }

                else if (s.StartsWith("-dsign:") && (s.Length > 7))
                {
                    // Writes a detached CMS signature next to the input as name.p7s and then the
                    // timestamp response as name.p7s.tsr. The log name, name_sign_error.log, keeps
                    // the full input name including its extension.
                    Console.WriteLine("Spuštěno podepisování do odděleného souboru:");
                    string fileInput = s.Substring(7);
                    Console.WriteLine("Vstup: '" + fileInput + "'");
                    if (System.IO.File.Exists(fileInput))
                    {
                        string fileOutput = fileInput + ".p7s";
                        // Deleted first so that a failed run does not leave an older signature in
                        // place.
                        if (System.IO.File.Exists(fileOutput))
                        {
                            System.IO.File.Delete(fileOutput);
                        }
                        if (logMode)
                        {
                            logFileName = fileInput + "_sign_error.log";
                            Console.WriteLine("Název LOG souboru: '" + logFileName + "'");
                            if (System.IO.File.Exists(logFileName))
                            {
                                System.IO.File.Delete(logFileName);
                            }
                        }
                        try
                        {
                            now = DateTime.Now;
                            X509Store st = new X509Store(StoreName.My);
                            st.Open(OpenFlags.ReadOnly);
                            // The full certificate is kept here, not just its key, because
                            // CmsSigner needs it to identify the signer and embed the chain.
                            X509Certificate2 osCertData = null;
                            if (osCert != null)
                            {
                                Console.WriteLine("Načítání certifikátu 'SN=" + osCert + "' z parametru:");
                                // Same selection rules as in -xml: one unexpired match with a
                                // private key, or else a logged error and nothing signed.
                                X509Certificate2Collection found = st.Certificates.Find(X509FindType.FindBySerialNumber, osCert, false);
                                if (found.Count == 1)
                                {
                                    X509Certificate2 cert = found[0];
                                    DateTime dateExpiration = Convert.ToDateTime(cert.GetExpirationDateString());
                                    if (cert.HasPrivateKey)
                                    {
                                        if (dateExpiration > now)
                                        {
                                            osCertData = cert;
                                            Console.WriteLine("Certifikát je platný");
                                        }
                                        else
                                        {
                                            vypsatChybu("Certifikát '" + osCert + "' je propadlý (platnost do " + dateExpiration.ToString("d.M.yyyy H:mm") + ")", ref logText);
                                        }
                                    }
                                    else
                                    {
                                        vypsatChybu("Certifikát '" + osCert + "' neobsahuje privátní klíč.", ref logText);
                                    }
                                }
                                else if (found.Count < 1)
                                {
                                    vypsatChybu("Certifikát '" + osCert + "' nebyl mezi osobními certifikáty nalezen.", ref logText);
                                }
                                else
                                {
                                    vypsatChybu("Certifikát '" + osCert + "' není jedinečný.", ref logText);
                                }
                                st.Close();
                            }
                            else
                            {
                                Console.WriteLine("Načítání certifikátu z dialogu:");
                                FormCert formCert = new FormCert();
                                // Parallel to the combo items, exactly like the key list in -xml.
                                List<X509Certificate2> certDatas = new List<X509Certificate2>();
                                formCert.cbCert.Items.Clear();
                                X509Certificate2Collection certificates = seznamCertifikátů(st);
                                foreach (X509Certificate2 cert in certificates)
                                {
                                    DateTime dateExpiration = Convert.ToDateTime(cert.GetExpirationDateString());
                                    if (cert.HasPrivateKey)
                                    {
                                        if (dateExpiration > now)
                                        {
                                            string[] details = cert.GetName().Split(new string[] { ", CN=", ", SN=" }, StringSplitOptions.RemoveEmptyEntries);
                                            if (details.Length == 3)
                                            {
                                                certDatas.Add(cert);
                                                formCert.cbCert.Items.Add(details[1] + " (platnost do " + dateExpiration.ToString("d.M.yyyy") + ")");
                                            }
                                        }
                                    }
                                }
                                st.Close();
                                if (formCert.cbCert.Items.Count > 0)
                                {
                                    formCert.cbCert.SelectedIndex = 0;
                                    formCert.butOk.Focus();
                                }
                                else
                                {
                                    formCert.butStorno.Focus();
                                }
                                if (formCert.ShowDialog() == DialogResult.OK)
                                {
                                    osCertData = certDatas[formCert.cbCert.SelectedIndex];
                                    Console.WriteLine("Uživatel vybral certifikát: '" + formCert.cbCert.SelectedItem + "'");
                                }
                                else
                                {
                                    vypsatChybu("Podepisování bylo zrušeno uživatelem.", ref logText);
                                }
                            }
                            if (osCertData != null)
                            {
                                // The second argument true makes the signature detached: the .p7s
                                // holds signature and certificates but not the file content, so a
                                // verifier needs the original file as well.
                                ContentInfo contentInfo = new ContentInfo(System.IO.File.ReadAllBytes(fileInput));
                                SignedCms signedCms = new SignedCms(contentInfo, true);
                                // The signer is identified by issuer and serial number. WholeChain
                                // asks for the chain certificates to be embedded along with the
                                // signer's.
                                CmsSigner cmsSigner = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, osCertData);
                                cmsSigner.DigestAlgorithm = new Oid(CryptoConfig.MapNameToOID("SHA256"));
                                cmsSigner.IncludeOption = X509IncludeOption.WholeChain;
                                // false lets the key provider prompt the user, for example for a
                                // PIN.
                                signedCms.ComputeSignature(cmsSigner, false);
                                byte[] cmsEncoded = signedCms.Encode();
                                System.IO.File.WriteAllBytes(fileOutput, cmsEncoded);

                                // The timestamp covers the SHA-256 hash of the whole encoded .p7s,
                                // not the signature value inside it, so the .tsr is tied to this
                                // exact file.
                                SHA256Managed sha256 = new SHA256Managed();
                                byte[] digest = sha256.ComputeHash(cmsEncoded);

                                TimeStampRequestGenerator timeStampRequestGen = new TimeStampRequestGenerator();
                                // Asks the server to put its certificate into the token;
                                // kontrolaRazítka looks for it there.
                                timeStampRequestGen.SetCertReq(true);
                                // The current tick count serves as nonce, and Validate checks that
                                // the response echoes it.
                                BigInteger nonce = BigInteger.ValueOf(DateTime.Now.Ticks);
                                TimeStampRequest timeStampRequest = timeStampRequestGen.Generate(TspAlgorithms.Sha256, digest, nonce);
                                byte[] requestBytes = timeStampRequest.GetEncoded();
                                // Call the communications layer
                                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(tsUrl);
                                // Credentials come from -tsname and -tspass; whichever was not
                                // given is passed as null.
                                request.Credentials = new NetworkCredential(tsUser, tsPass);
                                request.Method = "POST";
                                request.ContentType = "application/timestamp-query";
                                // Must equal the number of bytes written to the request stream
                                // below.
                                request.ContentLength = requestBytes.Length;
                                Stream requestStream = request.GetRequestStream();
                                requestStream.Write(requestBytes, 0, requestBytes.Length);
                                requestStream.Close();
                                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                                BufferedStream responseStream = new BufferedStream(response.GetResponseStream());
                                // Handle the response
                                TimeStampResponse timeStampResponse = new TimeStampResponse(responseStream);
                                // The response has been fully parsed into timeStampResponse by
                                // now, so closing the stream loses nothing.
                                responseStream.Close();

                                bool tsMatches = true;
                                try
                                {
                                    // Throws TspException when the token does not match this
                                    // request, for example a different hash or nonce. Then no .tsr
                                    // is written.
                                    timeStampResponse.Validate(timeStampRequest);
                                }
                                catch (TspException te)
                                {
                                    tsMatches = false;
                                    vypsatChybu("Nepodařilo se ověřit razítko. Chyba: " + te.Message, ref logText);
                                }

                                if (tsMatches)
                                {
                                    // Only a validated response is saved. kontrolaRazítka then
                                    // re-parses these same bytes to check the server's
                                    // certificate.
                                    string fileTsr = fileOutput + ".tsr";
                                    byte[] tsrEncoded = timeStampResponse.GetEncoded();
                                    System.IO.File.WriteAllBytes(fileTsr, tsrEncoded);

                                    string stampLogText = null;
                                    // A failed certificate check is logged, but the .tsr file
                                    // stays on disk.
                                    if (!kontrolaRazítka(tsrEncoded, ref stampLogText))
                                    {
                                        vypsatChybu(stampLogText, ref logText);
                                    }
                                }
                            }
                        }
                        catch (CryptographicException ce)
                        {
                            // Store and signing failures end this argument's work with a logged
                            // message; exception types not listed here are not caught.
                            vypsatChybu(ce.Message, ref logText);
                        }
                        catch (ArgumentNullException ae)
                        {
                            vypsatChybu(ae.Message, ref logText);
                        }
                        catch (WebException we)
                        {
                            // GetResponse also throws WebException for error statuses from the
                            // server, such as a rejected login, so those are logged too.
                            vypsatChybu(we.Message, ref logText);
                        }
                    }
                }

                else if (s == "-debug")
                {
                    // Makes Main wait for Enter before exiting. Whichever of -debug and -notdebug
                    // comes last wins.
                    debugMode = true;
                }

                else if (s == "-notdebug")
                {
                    debugMode = false;
                }
            }
            // The log is written once, after all arguments. If there are no errors, nothing is
            // written, and any old log deleted earlier stays gone.
            if (logFileName != null)
            {
                if (logText.Length > 0)
                {
                    try
                    {
                        System.IO.File.WriteAllText(logFileName, logText);
                    }
                    catch (Exception exc)
                    {
                        Console.WriteLine(exc.Message);
                    }
                }
            }
            if (debugMode) Console.ReadLine();
        }

        /// <summary>
        /// Returns true only if the bytes parse to a response holding a token, the token verifies
        /// against the first embedded certificate that matches its signer ID, and a chain can be
        /// built for that certificate. Every false result leaves the reason in logText.
        /// </summary>
        private static bool kontrolaRazítka(byte[] razítko, ref string logText)
        {
            bool result = false;
            // Reset so that a true result leaves logText null. Every false path sets a message
            // before returning.
            logText = null;
            try
            {
                TimeStampToken timeStampToken = null;
                try
                {
                    // A parse failure is caught right here and leaves timeStampToken null, so the
                    // checks below are skipped.
                    TimeStampResponse timeStampResponse = new TimeStampResponse(razítko);
                    if (timeStampResponse.TimeStampToken == null)
                    {
                        logText = "Nepodařilo se ověřit razítko.";
                    }
                    else
                    {
                        timeStampToken = timeStampResponse.TimeStampToken;
                    }
                }
                catch (Exception exc)
                {
                    logText = "Nepodařilo se ověřit razítko. Chyba: " + exc.ToString();
                }
                if (timeStampToken != null)
                {
                    // The certificates embedded in the token, present because the request asked
                    // for them. "Collection" names the BouncyCastle store type.
                    IX509Store timestampCertificateStore = timeStampToken.GetCertificates("Collection");
                    IEnumerable certCollection = timestampCertificateStore.GetMatches(timeStampToken.SignerID);
                    foreach (Org.BouncyCastle.X509.X509Certificate tsaCert in certCollection)
                    {
                        // Throws when the token does not verify against this certificate; the
                        // outer catch turns that into the returned message.
                        timeStampToken.Validate(tsaCert);
                        X509Chain chain = new X509Chain();
                        // Builds with the default X509Chain policy, so the certificate must chain
                        // to a root trusted on this machine, and revocation is checked as well.
                        if (chain.Build(new X509Certificate2(tsaCert.GetEncoded())))
                        {
                            result = true;
                        }
                        else
                        {
                            logText = "Nepodařilo se ověřit certifikát razítka.";
                        }
                        // Only the first matching certificate is examined.
                        break;
                    }
                    // Reached when no embedded certificate matched the signer ID.
                    if (!result && logText == null)
                    {
                        logText = "Nepodařilo se ověřit razítko.";
                    }
                }
            }
            catch (Exception exc)
            {
                logText = "Chyba: " + exc.Message;
            }
            return result;
        }

        /// <summary>
        /// Prints the text and appends it with a newline only between entries: starting from empty,
        /// adding A gives A, and then adding B gives A, a newline, B. logText must not be null.
        /// </summary>
        private static void vypsatChybu(string text, ref string logText)
        {
            Console.WriteLine(text);
            if (logText.Length > 0)
                logText = logText + Environment.NewLine;
            logText = logText + text;
        }

        /// <summary>
        /// Returns the store's whole collection, unfiltered. Each caller applies its own
        /// private-key and expiry checks.
        /// </summary>
        private static X509Certificate2Collection seznamCertifikátů(X509Store store)
        {
            return store.Certificates;
        }

        /// <summary>
        /// Signs the whole document. The empty Uri refers to the whole document, and the enveloped
        /// transform keeps the Signature element out of the digest, which is why it can be appended
        /// to the root afterwards.
        /// </summary>
        public static void SignXmlFile(string FileName, string SignedFileName, RSA Key)
        {
            XmlDocument xmlDoc = new XmlDocument();
            // The reader is disposed right after loading, before the output file is opened.
            using (XmlTextReader reader = new XmlTextReader(FileName))
                xmlDoc.Load(reader);
            SignedXml signedXml = new SignedXml(xmlDoc);
            signedXml.SigningKey = Key;
            Reference reference = new Reference();
            reference.Uri = "";
            XmlDsigEnvelopedSignatureTransform env = new XmlDsigEnvelopedSignatureTransform();
            reference.AddTransform(env);
            signedXml.AddReference(reference);
            signedXml.ComputeSignature();
            XmlElement xmlDigitalSignature = signedXml.GetXml();
            xmlDoc.DocumentElement.AppendChild(xmlDoc.ImportNode(xmlDigitalSignature, true));
            // Dropping the declaration does not change the signed content, because canonical XML
            // ignores the XML declaration.
            if (xmlDoc.FirstChild is XmlDeclaration)
                xmlDoc.RemoveChild(xmlDoc.FirstChild);
            // UTF8Encoding(false) writes no byte order mark. No formatting is set, so the writer
            // adds no indentation that would change the signed text.
            XmlTextWriter writer = new XmlTextWriter(SignedFileName, new UTF8Encoding(false));
            xmlDoc.WriteTo(writer);
            writer.Close();
        }

        /// <summary>
        /// Checks the first element named Signature anywhere in the document against the given key.
        /// It assumes such an element exists and ignores any others.
        /// </summary>
        public static bool VerifyXmlFile(String Name, RSA Key)
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(Name);
            SignedXml signedXml = new SignedXml(xmlDocument);
            XmlNodeList nodeList = xmlDocument.GetElementsByTagName("Signature");
            signedXml.LoadXml((XmlElement)nodeList[0]);
            return signedXml.CheckSignature(Key);
        }

        /// <summary>
        /// Writes a sample document with a single MyElement in the samples namespace and no XML
        /// declaration, usable as SignXmlFile input.
        /// </summary>
        public static void CreateSomeXml(string FileName)
        {
            XmlDocument Doc = new XmlDocument();
            XmlNode Node = Doc.CreateNode(XmlNodeType.Element, "", "MyElement", "samples");
            Node.InnerText = "Example text to be signed.";
            Doc.AppendChild(Node);
            XmlTextWriter writer = new XmlTextWriter(FileName, new UTF8Encoding(false));
            Doc.WriteTo(writer);
            writer.Close();

        }
    }
}
