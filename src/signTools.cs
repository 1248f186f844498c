/*
 * Signs a file by placing its Base64 content, name, extension and a timestamp in an XML enveloping
 * signature. The signature is made with the RSA key of the certificate that matches the smart
 * card's default key container. It also reads such envelopes back so they can be checked. signfile
 * and signfileKeepCertificate build the same DocumentEnvelope, inserting the signature into
 * SignaturePackage ahead of the Certificate element, which Envelope.certificate later reads for
 * verification. signfileKeepCertificate also keeps the found certificate in the static cert field
 * until ResetCertification clears it or a later call replaces it.
 */
using System;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Xml;

namespace Signitdll
{
    public static class signTools
    {
        /// <summary>
        /// Holds a parsed envelope and the path it came from; load fills both fields before isValid
        /// or certificate are used.
        /// </summary>
        public class Envelope
        {
            public XmlDocument source;
            public string filePath;

            public bool isValid()
            {
                SignedXml signedXml = new SignedXml(this.source);
                // Only the first Signature element in document order is checked, and a document
                // with none is reported invalid instead of throwing.
                XmlNodeList xmlNodeList = this.source.GetElementsByTagName("Signature");
                if (xmlNodeList.Count == 0)
                {
                    return false;
                }
                signedXml.LoadXml((XmlElement)xmlNodeList[0]);
                // Passing false makes CheckSignature validate the certificate as well as the
                // signature, so a correctly signed envelope whose certificate fails chain
                // validation still returns false. The key used is the embedded certificate's, not
                // the RSAKeyValue in KeyInfo.
                return signedXml.CheckSignature(this.certificate, false);
            }

            /// <summary>
            /// Decoded afresh on each access from the CertBase64 text. If that element is missing,
            /// SelectSingleNode returns null and reading InnerText throws NullReferenceException;
            /// malformed Base64 throws FormatException.
            /// </summary>
            public X509Certificate2 certificate
            {
                get
                {
                    XmlNode xmlNode = this.source.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate/CertBase64");
                    byte[] rawData = Convert.FromBase64String(xmlNode.InnerText);
                    return new X509Certificate2(rawData);
                }
            }
        }

        /// <summary>
        /// Throws IOException for a missing file and CryptographicException when no card
        /// certificate is found; errors from the card lookup and from signing propagate unchanged.
        /// </summary>
        public static XmlDocument signfile(string sourceFilePath)
        {
            if (!File.Exists(sourceFilePath))
            {
                throw new IOException("The file " + sourceFilePath + " does not exist.");
            }
            // The whole file is read into memory and encoded before the card is queried.
            string encodedDocumentContent = Convert.ToBase64String(File.ReadAllBytes(sourceFilePath));
            X509Certificate2 defaultCertificateStoredOnTheCard = GetDefaultCertificateStoredOnTheCard();
            if (defaultCertificateStoredOnTheCard == null)
            {
                throw new CryptographicException("The certificate on the card cannot be found.");
            }
            // This key is later cast to RSA for KeyInfo, so a non-RSA key makes that cast throw
            // InvalidCastException.
            AsymmetricAlgorithm privateKey = defaultCertificateStoredOnTheCard.PrivateKey;
            // The skeleton already carries the certificate; the Signature element is inserted into
            // it only after signing.
            StringBuilder envelopeText = new StringBuilder();
            envelopeText.AppendLine("<DocumentEnvelope>");
            envelopeText.AppendLine("<SignaturePackage>");
            envelopeText.AppendLine("<Certificate>");
            envelopeText.AppendLine("<CertBase64>" + Convert.ToBase64String(defaultCertificateStoredOnTheCard.RawData) + "</CertBase64>");
            envelopeText.AppendLine("</Certificate>");
            envelopeText.AppendLine("</SignaturePackage>");
            envelopeText.AppendLine("</DocumentEnvelope>");
            XmlDocument xmlDocument = new XmlDocument();
            // With PreserveWhitespace false, the line breaks added by AppendLine are not kept as
            // text nodes, so the signed content is just the elements and their text.
            xmlDocument.PreserveWhitespace = false;
            xmlDocument.LoadXml(envelopeText.ToString());
            StringBuilder signedDocText = new StringBuilder();
            signedDocText.AppendLine("<Object Id=\"SignedDoc\">");
            // For a path ending in report.pdf this gives DocumentOriginName report and
            // DocumentExtension pdf, while a name without an extension gives an empty
            // DocumentExtension. Escape stops characters such as & or < from breaking the XML.
            signedDocText.AppendLine("<DocumentOriginName>" + SecurityElement.Escape(Path.GetFileNameWithoutExtension(sourceFilePath)) + "</DocumentOriginName>");
            signedDocText.AppendLine("<DocumentExtension>" + SecurityElement.Escape(Path.GetExtension(sourceFilePath).TrimStart('.')) + "</DocumentExtension>");
            // Local time with milliseconds and UTC offset, so two signatures of the same file
            // differ in content and digest.
            signedDocText.AppendLine("<DocumentCreationDate>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") + "</DocumentCreationDate>");
            signedDocText.AppendLine("<DocumentContent>" + encodedDocumentContent + "</DocumentContent>");
            signedDocText.AppendLine("</Object>");
            XmlDocument signedDoc = new XmlDocument();
            signedDoc.PreserveWhitespace = false;
            signedDoc.LoadXml(signedDocText.ToString());
            SignedXml signedXml = new SignedXml(xmlDocument);
            signedXml.SigningKey = privateKey;
            // The DataObject becomes an Object element with Id SignedDoc inside the Signature, and
            // the reference URI #SignedDoc points the digest at it. The Id and the URI fragment
            // must match, or ComputeSignature cannot resolve the reference.
            Reference reference = new Reference();
            DataObject dataObject = new DataObject();
            // Only the children of the parsed Object are used, since the DataObject supplies its
            // own Object wrapper carrying the Id.
            dataObject.Data = signedDoc.FirstChild.ChildNodes;
            dataObject.Id = "SignedDoc";
            signedXml.AddObject(dataObject);
            reference.Uri = "#SignedDoc";
            signedXml.AddReference(reference);
            KeyInfo keyInfo = new KeyInfo();
            // Publishes the public RSA key in KeyInfo; isValid verifies against the embedded
            // certificate instead.
            keyInfo.AddClause(new RSAKeyValue((RSA)privateKey));
            signedXml.KeyInfo = keyInfo;
            signedXml.ComputeSignature();
            XmlElement signature = signedXml.GetXml();
            XmlNode signaturePackage = xmlDocument.SelectSingleNode("/DocumentEnvelope/SignaturePackage");
            XmlNode refChild = xmlDocument.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate");
            // The signature is imported into the envelope and placed before Certificate, so
            // SignaturePackage reads Signature then Certificate.
            signaturePackage.InsertBefore(xmlDocument.ImportNode(signature, true), refChild);
            // Drops an XML declaration if one leads the document, so the returned document starts
            // with its root element.
            if (xmlDocument.FirstChild is XmlDeclaration)
            {
                xmlDocument.RemoveChild(xmlDocument.FirstChild);
            }
            return xmlDocument;
        }

        /// <summary>
        /// Holds the certificate found by the last signfileKeepCertificate call that reached the
        /// card lookup. It is set to null when that lookup finds nothing, and by
        /// ResetCertification.
        /// </summary>
        public static X509Certificate2 cert = null;

        public static void ResetCertification()
        {
            cert = null;
        }

        /// <summary>
        /// Builds the same envelope as signfile, but every failure, including a missing file, card
        /// errors and signing errors, is caught and returned as null, so callers cannot tell causes
        /// apart. The found certificate stays in cert even if signing later fails.
        /// </summary>
        public static XmlDocument signfileKeepCertificate(string sourceFilePath)
        {
            try
            {
                if (!File.Exists(sourceFilePath))
                {
                    throw new IOException("The file " + sourceFilePath + " does not exist.");
                }
                string encodedDocumentContent = Convert.ToBase64String(File.ReadAllBytes(sourceFilePath));
                // The card is queried again on each call, overwriting the previous value instead
                // of reusing it.
                cert = GetDefaultCertificateStoredOnTheCard();
                if (cert == null){
                    return null;
                }
                AsymmetricAlgorithm privateKey = cert.PrivateKey;
                StringBuilder envelopeText = new StringBuilder();
                envelopeText.AppendLine("<DocumentEnvelope>");
                envelopeText.AppendLine("<SignaturePackage>");
                envelopeText.AppendLine("<Certificate>");
                envelopeText.AppendLine("<CertBase64>" + Convert.ToBase64String(cert.RawData) + "</CertBase64>");
                envelopeText.AppendLine("</Certificate>");
                envelopeText.AppendLine("</SignaturePackage>");
                envelopeText.AppendLine("</DocumentEnvelope>");
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.PreserveWhitespace = false;
                xmlDocument.LoadXml(envelopeText.ToString());
                StringBuilder signedDocText = new StringBuilder();
                signedDocText.AppendLine("<Object Id=\"SignedDoc\">");
                signedDocText.AppendLine("<DocumentOriginName>" + SecurityElement.Escape(Path.GetFileNameWithoutExtension(sourceFilePath)) + "</DocumentOriginName>");
                signedDocText.AppendLine("<DocumentExtension>" + SecurityElement.Escape(Path.GetExtension(sourceFilePath).TrimStart('.')) + "</DocumentExtension>");
                signedDocText.AppendLine("<DocumentCreationDate>" + DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz") + "</DocumentCreationDate>");
                signedDocText.AppendLine("<DocumentContent>" + encodedDocumentContent + "</DocumentContent>");
                signedDocText.AppendLine("</Object>");
                XmlDocument signedDoc = new XmlDocument();
                signedDoc.PreserveWhitespace = false;
                signedDoc.LoadXml(signedDocText.ToString());
                SignedXml signedXml = new SignedXml(xmlDocument);
                signedXml.SigningKey = privateKey;
                Reference reference = new Reference();
                DataObject dataObject = new DataObject();
                dataObject.Data = signedDoc.FirstChild.ChildNodes;
                dataObject.Id = "SignedDoc";
                signedXml.AddObject(dataObject);
                reference.Uri = "#SignedDoc";
                signedXml.AddReference(reference);
                KeyInfo keyInfo = new KeyInfo();
                keyInfo.AddClause(new RSAKeyValue((RSA)privateKey));
                signedXml.KeyInfo = keyInfo;
                signedXml.ComputeSignature();
                XmlElement signature = signedXml.GetXml();
                XmlNode signaturePackage = xmlDocument.SelectSingleNode("/DocumentEnvelope/SignaturePackage");
                XmlNode refChild = xmlDocument.SelectSingleNode("/DocumentEnvelope/SignaturePackage/Certificate");
                signaturePackage.InsertBefore(xmlDocument.ImportNode(signature, true), refChild);
                if (xmlDocument.FirstChild is XmlDeclaration)
                {
                    xmlDocument.RemoveChild(xmlDocument.FirstChild);
                }
                return xmlDocument;
            }
            catch (Exception)
            {
                return null;
            }

        }

        /// <summary>
        /// Returns the first certificate in the user's personal store that is valid now, passes
        /// chain validation (validOnly true) and matches issuer name PersonalID, or null if there
        /// is none.
        /// </summary>
        private static X509Certificate2 selectCert()
        {
            X509Store store = new X509Store("MY", StoreLocation.CurrentUser);
            store.Open(OpenFlags.OpenExistingOnly);
            X509Certificate2Collection validCertificates = store.Certificates.Find(X509FindType.FindByTimeValid, DateTime.Now, true);
            X509Certificate2Collection personalIdCertificates = validCertificates.Find(X509FindType.FindByIssuerName, "PersonalID", true);
            store.Close();
            if (personalIdCertificates.Count == 0)
            {
                return null;
            }
            return personalIdCertificates[0];
        }

        /// <summary>
        /// Finds the certificate for the smart card provider's default key by comparing public-key
        /// XML, which holds modulus and exponent. Returns the first match in the user's personal
        /// store that also has a private key, or null.
        /// </summary>
        public static X509Certificate2 GetDefaultCertificateStoredOnTheCard()
        {
            // Provider type 1 with no container name opens the provider's default key container;
            // if the provider cannot be acquired the constructor throws and the exception reaches
            // the caller.
            CspParameters parameters = new CspParameters(1, "Microsoft Base Smart Card Crypto Provider");
            var cspProvider = new RSACryptoServiceProvider(parameters);
            string thisProviderPublicKey = cspProvider.ToXmlString(false);
            // Only the public key string is needed, so the provider is released before the store
            // is searched.
            cspProvider.Dispose();

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);

            store.Open(OpenFlags.OpenExistingOnly);
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                // The public key ties the certificate to the card's key pair, and HasPrivateKey
                // ensures a private key is linked for signing.
                if (certificate.PublicKey.Key.ToXmlString(false) == thisProviderPublicKey && certificate.HasPrivateKey == true)
                {
                    store.Close();
                    return certificate;
                }
            }

            store.Close();
            return null;
        }

        /// <summary>
        /// Parses the file as XML without checking its structure or signature; call isValid on the
        /// result to verify it. Malformed XML makes Load throw XmlException.
        /// </summary>
        public static Envelope load(string sourceFilePath)
        {
            Envelope envelope = new Envelope();
            if (!File.Exists(sourceFilePath))
            {
                throw new IOException("The file " + sourceFilePath + " does not exist.");
            }
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.Load(sourceFilePath);
            envelope.source = xmlDocument;
            envelope.filePath = sourceFilePath;
            return envelope;
        }
    }
}
