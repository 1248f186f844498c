/*
 * xUnit tests of signTools, run against the stub card. The static constructor issues two cards
 * through the issue-card script into private certificate stores, and each test's constructor
 * points SMARTCARD back at the main card. Helpers write uniquely placed temp files, sign-save-load
 * an envelope and remove certificates from stores. Between them the tests check certificate
 * lookup, envelope layout, keeping and resetting the certificate, missing-file behaviour, tamper
 * detection, and cards that are untrusted, unstored or absent.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Signitdll;
using Xunit;

namespace Signitdll.Tests
{
    public class signToolsTests
    {
        /// <summary>
        /// Card paths as printed by issue-card; they stay fixed for the class's lifetime.
        /// </summary>
        private static readonly string card;
        private static readonly string strangerCard;

        static signToolsTests()
        {
            // The tests' cards go into certificate stores of their own, not the user's,
            // and are all issued before Mono first reads those stores, as it keeps what it read.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
            card = issueCard("CN=Jane Doe");
            strangerCard = issueCard("CN=Stranger");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this undoes the SMARTCARD switch that the
        /// stranger-card test makes.
        /// </summary>
        public signToolsTests()
        {
            Environment.SetEnvironmentVariable("SMARTCARD", card);
        }

        private static string issueCard(string subject)
        {
            // Goes four directories up from the test binary's directory to reach the stubs folder.
            string issueCardPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/issue-card");
            string cardDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            ProcessStartInfo startInfo = new ProcessStartInfo("bash", "\"" + issueCardPath + "\" \"" + subject + "\" \"" + cardDirectory + "\"");
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            Process process = Process.Start(startInfo);
            // Standard output is read to the end before WaitForExit, so a full pipe buffer cannot
            // stall the script; the trimmed output is taken as the card path.
            string cardPath = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
            return cardPath;
        }

        private static string writeFile(string name, string content)
        {
            // A fresh random directory per call lets the file keep the exact name a test checks
            // without colliding with other runs.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        private static signTools.Envelope signSaveAndLoad(string sourceFilePath)
        {
            // The envelope is saved beside the source as its path plus ".xml", which the layout
            // test expects back as filePath.
            signTools.signfile(sourceFilePath).Save(sourceFilePath + ".xml");
            return signTools.load(sourceFilePath + ".xml");
        }

        private static void removeFromStore(StoreName storeName, X509Certificate2 certificate)
        {
            // With XDG_CONFIG_HOME redirected, this CurrentUser store is the tests' own.
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Remove(certificate);
            store.Close();
        }

        [Fact]
        public void GetDefaultCertificateStoredOnTheCard_findsTheCardsCertificateWithItsPrivateKey()
        {
            X509Certificate2 certificate = signTools.GetDefaultCertificateStoredOnTheCard();

            Assert.Equal(new X509Certificate2(card).Thumbprint, certificate.Thumbprint);
            Assert.True(certificate.HasPrivateKey);
        }

        [Fact]
        public void signfile_savedAndLoaded_holdsTheFileAndTheCardsCertificateAndIsValid()
        {
            // Two dots and XML special characters: the expected origin name "report.final" and
            // extension "txt" mean the name is split at the last dot, and the base64 content must
            // round-trip the < and & unchanged.
            string sourceFilePath = writeFile("report.final.txt", "Quarterly <report> & notes");

            signTools.Envelope envelope = signSaveAndLoad(sourceFilePath);

            Assert.Equal(sourceFilePath + ".xml", envelope.filePath);
            XmlNodeList signaturePackage = envelope.source.SelectSingleNode("/DocumentEnvelope/SignaturePackage").ChildNodes;
            Assert.Equal(new[] { "Signature", "Certificate" }, new[] { signaturePackage[0].Name, signaturePackage[1].Name });
            XmlElement signedDoc = (XmlElement)envelope.source.GetElementsByTagName("Object")[0];
            Assert.Equal("SignedDoc", signedDoc.GetAttribute("Id"));
            Assert.Equal("report.final", signedDoc["DocumentOriginName"].InnerText);
            Assert.Equal("txt", signedDoc["DocumentExtension"].InnerText);
            // The creation date must lie within five minutes of now.
            Assert.True(DateTime.Now - DateTime.Parse(signedDoc["DocumentCreationDate"].InnerText) < TimeSpan.FromMinutes(5));
            Assert.Equal(File.ReadAllBytes(sourceFilePath), Convert.FromBase64String(signedDoc["DocumentContent"].InnerText));
            Assert.Equal(new X509Certificate2(card).Thumbprint, envelope.certificate.Thumbprint);
            Assert.True(envelope.isValid());
        }

        [Fact]
        public void signfileKeepCertificate_keepsTheCardsCertificateUntilReset()
        {
            XmlDocument envelope = signTools.signfileKeepCertificate(writeFile("letter.txt", "Dear Sir"));

            Assert.Equal("Dear Sir", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(envelope.SelectSingleNode("//DocumentContent").InnerText)));
            Assert.Equal(new X509Certificate2(card).Thumbprint, signTools.cert.Thumbprint);
            // ResetCertification clears the kept certificate back to null.
            signTools.ResetCertification();
            Assert.Null(signTools.cert);
        }

        [Fact]
        public void missingFile_throwsIOExceptionOrGivesNull()
        {
            string missingPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            // signfile and load throw IOException, while signfileKeepCertificate returns null
            // instead.
            IOException exception = Assert.Throws<IOException>(() => signTools.signfile(missingPath));
            Assert.Equal("The file " + missingPath + " does not exist.", exception.Message);
            Assert.Throws<IOException>(() => signTools.load(missingPath));
            Assert.Null(signTools.signfileKeepCertificate(missingPath));
        }

        [Fact]
        public void isValid_isFalseOnceTheContentIsChanged()
        {
            signTools.Envelope envelope = signSaveAndLoad(writeFile("contract.txt", "Pay 100"));

            // Only the loaded copy in memory is changed and nothing is saved again, so isValid
            // checks the in-memory source.
            envelope.source.SelectSingleNode("//DocumentContent").InnerText = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Pay 900"));

            Assert.False(envelope.isValid());
        }

        [Fact]
        public void aCardThatIsNotTrustedOrNotInTheStoreOrNotThere()
        {
            X509Certificate2 strangerCertificate = new X509Certificate2(strangerCard);
            Environment.SetEnvironmentVariable("SMARTCARD", strangerCard);
            string sourceFilePath = writeFile("note.txt", "Hi");

            removeFromStore(StoreName.Root, strangerCertificate);
            Assert.False(signSaveAndLoad(sourceFilePath).isValid());

            removeFromStore(StoreName.My, strangerCertificate);
            Assert.Null(signTools.GetDefaultCertificateStoredOnTheCard());
            Assert.Null(signTools.signfileKeepCertificate(sourceFilePath));

            Environment.SetEnvironmentVariable("SMARTCARD", null);
            Assert.Null(signTools.signfileKeepCertificate(sourceFilePath));
        }
    }
}
