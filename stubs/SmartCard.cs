// The smart card's stand-in, for machines that have no card reader (Mono has no smart card provider).
// The card is the certificate file that the environment variable SMARTCARD names (see stubs/issue-card).
// src/Signitdll.csproj compiles this file only off Windows; on Windows the real provider reads the real card.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Signitdll
{
    internal class RSACryptoServiceProvider
    {
        private AsymmetricAlgorithm publicKey;

        public RSACryptoServiceProvider(CspParameters parameters)
        {
            string cardPath = Environment.GetEnvironmentVariable("SMARTCARD");
            if (!File.Exists(cardPath))
            {
                throw new CryptographicException("The smart card cannot be found.");
            }
            publicKey = new X509Certificate2(cardPath).PublicKey.Key;
        }

        public string ToXmlString(bool includePrivateParameters)
        {
            return publicKey.ToXmlString(includePrivateParameters);
        }

        public void Dispose()
        {
            publicKey.Dispose();
        }
    }
}
