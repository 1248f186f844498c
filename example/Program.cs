/*
 * Command-line front end that either signs a file into an XML envelope and saves it, or loads a
 * saved envelope and prints its signer and whether its signature holds. Exit code 0 means the
 * command ran, 1 that signing gave no envelope, and 2 that the arguments matched neither form.
 */
using System;
using System.Xml;
using Signitdll;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 3 && args[0] == "sign")
            {
                XmlDocument envelope = signTools.signfileKeepCertificate(args[1]);
                if (envelope == null)
                {
                    Console.WriteLine(args[1] + " could not be signed.");
                    return 1;
                }
                envelope.Save(args[2]);
                // signfileKeepCertificate leaves the signing certificate in signTools.cert, which
                // is why it can still be read after signing.
                Console.WriteLine("Signed by " + signTools.cert.Subject);
                return 0;
            }
            if (args.Length == 2 && args[0] == "verify")
            {
                signTools.Envelope envelope = signTools.load(args[1]);
                Console.WriteLine("Signed by " + envelope.certificate.Subject);
                // Either outcome returns 0, so only the printed word tells a valid envelope from
                // an invalid one.
                Console.WriteLine(envelope.isValid() ? "valid" : "not valid");
                return 0;
            }
            Console.WriteLine("usage: Example sign FILE ENVELOPE | Example verify ENVELOPE");
            return 2;
        }
    }
}
