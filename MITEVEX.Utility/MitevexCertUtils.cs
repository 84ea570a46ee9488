/*
 * Creates, loads, installs and checks the X.509 certificates of a local TLS endpoint, and checks
 * the signature of signed binaries. EnsureCertificatesExist runs the bundled openssl.exe through
 * RunOpenSSL to make a self-signed root CA and a server certificate signed by it. It keeps only a
 * password-protected PFX and the root in DER form. RetrieveX509Certificate2 and StoreRootCert call
 * it first, then load those files. IsRootCAValid decides whether generation is skipped. The file
 * paths live in mutable static fields shared by every method, and both SetCertificateLocation and
 * the generation step change them.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace MITEVEX.Utility
{
    [ExcludeFromCodeCoverage]
    public static class MitevexCertUtils
    {
        private static readonly ILogger log = LoggerManager.GetLogger("Utility");
        /// <summary>
        /// The folder above the one holding this assembly; openssl and its cert folder are found
        /// beneath it.
        /// </summary>
        private static readonly string installDirectory = Directory.GetParent(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)).ToString();

        private static string openSSLDirectory = Path.Combine(installDirectory, @"WindowsService\openssl");
        /// <summary>
        /// Not readonly, because the generation step and its error path reassign certDirectory.
        /// </summary>
        private static string certDirectory = Path.Combine(openSSLDirectory, "cert");
        private static string mitevexPfx = Path.Combine(certDirectory, "MITEVEX.pfx");
        private static string mitevexRootCA = Path.Combine(certDirectory, "MITEVEXRootCA.crt");
        /// <summary>
        /// Subjects use openssl's slash-separated -subj form. The root's CN must equal
        /// mitevexRootCertName for IsRootCAValid to pass.
        /// </summary>
        private static string mitevexRootCASubj = "/CN=MITEVEX3.1 Root CA/O=Draveria Inc/C=US";
        private static readonly string mitevexPfxSubj = "/CN=127.0.0.1/O=Draveria Inc/C=US";
        private static readonly string mitevexRootCertName = "MITEVEX3.1 Root CA";

        /// <summary>
        /// The parameter hides the certDirectory field, so only the PFX and root file paths move;
        /// the intermediate files and RemoveCertDir still use the default cert folder.
        /// </summary>
        public static void SetCertificateLocation(string certDirectory)
        {
            mitevexPfx = Path.Combine(certDirectory, "MITEVEX.pfx");
            mitevexRootCA = Path.Combine(certDirectory, "MITEVEXRootCA.crt");
        }

        /// <summary>
        /// Generates certificates if the root is not valid, then loads the PFX together with its
        /// key. The result of EnsureCertificatesExist is ignored, so a missing PFX shows only as a
        /// logged exception and a null return.
        /// </summary>
        public static X509Certificate2 RetrieveX509Certificate2()
        {
            try
            {
                log.Log(LogLevel.Trace, "Entered Method");

                EnsureCertificatesExist();

                log.Log(LogLevel.Trace,  "Exited Method");

                return new X509Certificate2(mitevexPfx, "PFX_PASSWORD_PLACEHOLDER");
            }
            catch (Exception ex)
            {
               log.LogException("Could not retrieve X509 certificate", ex);
            }

            return null;
        }

        /// <summary>
        /// Checks only that both files exist at the current paths, not their contents.
        /// </summary>
        public static bool HasCertificates()
        {
            return (File.Exists(mitevexPfx)) && (File.Exists(mitevexRootCA));
        }

        /// <summary>
        /// Returns false when a valid root already exists, the openssl folder is missing or a step
        /// failed, true when new certificates were made.
        /// </summary>
        private static bool EnsureCertificatesExist()
        {
            log.Log(LogLevel.Trace, "Entered Method");

            // Generation is skipped only when both files exist and the root verifies; otherwise
            // every file is regenerated and both outputs are replaced.
            if (IsRootCAValid())
            {
                return false;
            }
            try
            {
                if (!Directory.Exists(openSSLDirectory))
                {
                    return false;
                }

                if (!Directory.Exists(certDirectory))
                {
                    Directory.CreateDirectory(certDirectory);
                }

                string prevDirectory = certDirectory;
                // While the commands run, certDirectory holds the relative path "cert". openssl
                // resolves it against its working directory, openSSLDirectory, so the intermediate
                // files land in the cert folder. Any other method reading certDirectory during
                // this time sees the relative value.
                certDirectory = "cert";
                log.Log(LogLevel.Debug, "Calling RunOpenSSL()" + String.Format("genrsa -out \"{0}\" 2048", Path.Combine(certDirectory, "MITEVEXRootCA.key")));
                // The root key comes first, then a self-signed root valid for 3650 days made from
                // it. The order matters because each step reads the previous step's output.
                RunOpenSSL(String.Format("genrsa -out \"{0}\" 2048", Path.Combine(certDirectory, "MITEVEXRootCA.key")));
                log.Log(LogLevel.Debug, "Calling RunOpenSSL()" + String.Format("req -x509 -new -nodes -key \"{0}\" -days 3650 -out \"{1}\" -subj \"{2}\"", Path.Combine(certDirectory, "MITEVEXRootCA.key"), Path.Combine(certDirectory, "MITEVEXRootCA.pem"), mitevexRootCASubj));
                RunOpenSSL(String.Format(@"req -x509 -new -nodes -key ""{0}"" -days 3650 -out ""{1}"" -subj ""{2}""", Path.Combine(certDirectory, "MITEVEXRootCA.key"), Path.Combine(certDirectory, "MITEVEXRootCA.pem"), mitevexRootCASubj));

                // Create MITEVEX certificates
                log.Log(LogLevel.Debug, "Calling RunOpenSSL()" + String.Format("genrsa -out \"{0}\" 2048", Path.Combine(certDirectory, "MITEVEX.key")));
                // Server key and certificate request with the server subject; the signing step
                // below needs both.
                RunOpenSSL(String.Format("genrsa -out \"{0}\" 2048", Path.Combine(certDirectory, "MITEVEX.key")));
                log.Log(LogLevel.Debug, "Calling RunOpenSSL()" + String.Format("req -new -key \"{0}\" -out \"{1}\" -subj \"{2}\"", Path.Combine(certDirectory, "MITEVEX.key"), Path.Combine(certDirectory, "MITEVEX.csr"), mitevexPfxSubj));
                RunOpenSSL(String.Format("req -new -key \"{0}\" -out \"{1}\" -subj \"{2}\"", Path.Combine(certDirectory, "MITEVEX.key"), Path.Combine(certDirectory, "MITEVEX.csr"), mitevexPfxSubj));
                log.Log(LogLevel.Debug, "Calling RunOpenSSL()" + String.Format("x509 -req -in \"{0}\" -CA \"{1}\" -CAkey \"{2}\" -CAcreateserial -out \"{3}\" -days 3650 -extfile \"{4}\"", Path.Combine(certDirectory, "MITEVEX.csr"), Path.Combine(certDirectory, "MITEVEXRootCA.pem"), Path.Combine(certDirectory, "MITEVEXRootCA.key"), Path.Combine(certDirectory, "MITEVEX.crt"), Path.Combine(openSSLDirectory, "v3.ext")));
                // Signs the server request with the root; v3.ext supplies the extensions and
                // -CAcreateserial leaves MITEVEXRootCA.srl, deleted below.
                RunOpenSSL(String.Format(@"x509 -req -in ""{0}"" -CA ""{1}"" -CAkey ""{2}"" -CAcreateserial -out ""{3}"" -days 3650 -extfile ""{4}""", Path.Combine(certDirectory, "MITEVEX.csr"), Path.Combine(certDirectory, "MITEVEXRootCA.pem"), Path.Combine(certDirectory, "MITEVEXRootCA.key"), Path.Combine(certDirectory, "MITEVEX.crt"), Path.Combine(openSSLDirectory, "v3.ext")));
                log.Log(LogLevel.Debug, "Calling RunOpenSSL()" + String.Format("pkcs12 -export -in \"{0}\" -inkey \"{1}\" -out \"{2}\" -passout pass:\"{3}\"", Path.Combine(certDirectory, "MITEVEX.crt"), Path.Combine(certDirectory, "MITEVEX.key"), mitevexPfx, "xxxxxxxxxxxxxxxxxxxx"));
                // mitevexPfx is absolute unless SetCertificateLocation was given a relative path; the
                // tool resolves relative paths against the openssl folder.
                RunOpenSSL(String.Format(@"pkcs12 -export -in ""{0}"" -inkey ""{1}"" -out ""{2}"" -passout pass:""{3}""", Path.Combine(certDirectory, "MITEVEX.crt"), Path.Combine(certDirectory, "MITEVEX.key"), mitevexPfx, "PFX_PASSWORD_PLACEHOLDER"));

                log.Log(LogLevel.Debug, "Calling RunOpenSSL()" + String.Format("x509 -outform der -in \"{0}\" -out \"{1}\"", Path.Combine(certDirectory, "MITEVEXRootCA.pem"), mitevexRootCA));
                // The root is exported as DER to mitevexRootCA, the file StoreRootCert installs and
                // IsRootCAValid checks.
                RunOpenSSL(String.Format(@"x509 -outform der -in ""{0}"" -out ""{1}""", Path.Combine(certDirectory, "MITEVEXRootCA.pem"), mitevexRootCA));
                // The absolute folder is restored before deleting the intermediates, so the
                // deletes do not depend on the process's current directory.
                certDirectory = prevDirectory;
                // Only the PFX and the DER root remain afterwards. File.Delete does not throw for
                // a file that is already absent.
                File.Delete(Path.Combine(certDirectory, "MITEVEX.crt"));
                File.Delete(Path.Combine(certDirectory, "MITEVEX.csr"));
                File.Delete(Path.Combine(certDirectory, "MITEVEX.key"));
                File.Delete(Path.Combine(certDirectory, "MITEVEXRootCA.key"));
                File.Delete(Path.Combine(certDirectory, "MITEVEXRootCA.pem"));
                File.Delete(Path.Combine(certDirectory, "MITEVEXRootCA.srl"));

                log.Log(LogLevel.Trace, "Exited Method");
            }
            catch (Exception ex)
            {
                // A failed step stops the rest; certDirectory gets back its absolute path.
                certDirectory = Path.Combine(openSSLDirectory, "cert");
                log.LogException("Could not check certificate existence", ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Errors, including a nonzero exit code, are logged and rethrown, so a failed step stops
        /// the later steps.
        /// </summary>
        private static void RunOpenSSL(String arguments)
        {
            try
            {
                log.Log(LogLevel.Trace, "Entered Method");

                // Runs openssl.exe synchronously with no window. Output is not redirected, so only
                // the exit code reports failure.
                var process = new System.Diagnostics.Process();
                var startInfo = new System.Diagnostics.ProcessStartInfo();
                startInfo.FileName = Path.Combine(openSSLDirectory, "openssl.exe");
                startInfo.Arguments = arguments;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = openSSLDirectory;
                startInfo.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                // OPENSSL_CONF points the tool at the bundled config, replacing any inherited value.
                startInfo.EnvironmentVariables["OPENSSL_CONF"] = Path.Combine(openSSLDirectory, "openssl.cnf");
                // Must be false for the environment variable set above to be passed to the
                // process.
                startInfo.UseShellExecute = false;
                process.StartInfo = startInfo;
                process.Start();

                // Blocks with no timeout until the tool exits.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    // This exception is logged here and again by the catch below before it is
                    // rethrown.
                    var ex = new Exception("openssl " + arguments + " returned " + process.ExitCode);
                    log.LogException(ex);
                    throw ex;
                }

                log.Log(LogLevel.Trace, "Exited Method");
            }
            catch (Exception ex)
            {
                log.LogException("Error occured at RunOpenSSL", ex);
                throw;
            }
        }

        /// <summary>
        /// Valid means both files exist and the root file's chain builds, with issuer and subject
        /// simple names both equal to the root name, as for a self-signed root.
        /// </summary>
        public static bool IsRootCAValid()
        {
            return HasCertificates() ? VerifyCertificate(mitevexRootCA, mitevexRootCertName, mitevexRootCertName) : false;
        }

        /// <summary>
        /// Generates certificates when needed and adds the root to the local machine Root store.
        /// Older roots with the same subject are removed only when new certificates were just made.
        /// Returns false, after logging, when loading the root file or any store step fails.
        /// </summary>
        public static bool StoreRootCert()
        {
            log.Log(LogLevel.Trace, "Entered Method");

            // Runs before the store is opened, and its result decides whether older roots are
            // removed.
            bool isCreated = EnsureCertificatesExist();
            try
            {
                X509Store store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
                store.Open(OpenFlags.ReadWrite);
                if (isCreated)
                {
                    // A copy: under Mono, store.Certificates is the store's live list, which
                    // Remove would change under the loop; .NET Framework hands out a copy.
                    foreach (X509Certificate2 cert in new X509Certificate2Collection(store.Certificates))
                    {
                        // An exact ordinal comparison against the full subject string, so the
                        // order and spacing of its parts must match what Subject returns.
                        if (cert.Subject.Equals("C=US, O=Draveria Inc, CN=MITEVEX3.1 Root CA"))
                        {
                            store.Remove(cert);
                            log.Log(LogLevel.Debug,"Removed certificate");
                        }
                    }
                }

                // Loads the DER root file. If generation was skipped because the openssl folder is
                // missing and no root exists, this throws and the method returns false.
                X509Certificate2 certificate = new X509Certificate2(mitevexRootCA);
                store.Add(certificate);
                store.Close();

                log.Log(LogLevel.Trace, "Exited Method");
                return true;
            }
            catch (Exception ex)
            {
                log.LogException("Could not store root certificate", ex);

                return false;
            }
        }

        public static string ExecutablePath
        {
            // Folder of the process's entry assembly, which can differ from the folder of this
            // assembly that installDirectory is based on.
            get { return new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName; }
        }

        /// <summary>
        /// Reads the certificate from fileName and requires a chain to build. It then requires the
        /// issuer and subject simple names to equal issuer and issuee exactly, case included. Any
        /// exception gives false.
        /// </summary>
        public static bool VerifyCertificate(string fileName, string issuer, string issuee)
        {
            try
            {
                log.Log(LogLevel.Trace, "Entered Method");

                var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(fileName));
                // First try: current-user context, no revocation check, and expired or
                // not-yet-valid certificates allowed.
                bool chainIsValid = new X509Chain(false)
                {
                    ChainPolicy =
                    {
                        RevocationMode = X509RevocationMode.NoCheck,
                        VerificationFlags = X509VerificationFlags.IgnoreNotTimeValid
                    }
                }.Build(certificate);
                if (!chainIsValid)
                {
                    // Second try: machine context with time validity checked. The file is rejected
                    // only if this also fails.
                    chainIsValid = new X509Chain(true)
                    {
                        ChainPolicy =
                        {
                            RevocationMode = X509RevocationMode.NoCheck
                        }
                    }.Build(certificate);
                }

                if (!chainIsValid)
                {
                    return false;
                }

                // true selects the issuer's name and false the subject's; SimpleName is usually
                // the CN.
                var issuerSubject = certificate.GetNameInfo(X509NameType.SimpleName, true);
                var subject = certificate.GetNameInfo(X509NameType.SimpleName, false);

                if ((!issuerSubject.Equals(issuer)) || (!(subject.Equals(issuee))))
                {
                    return false;
                }

                log.Log(LogLevel.Trace, "Exited Method");
            }
            catch (CryptographicException ex)
            {
                log.LogException("Could not verify Obmelor certificate", ex);

                return false;
            }
            catch (Exception ex)
            {
                log.LogException("Could not verify Obmelor certificate", ex);

                return false;
            }

            return true;
        }

        public static bool VerifyObmelorCertificate(string fileName)
        {
            // Checks the binary's own signature and hash, then its signer against a fixed
            // code-signing issuer and subject name.
            return IsFileSignatureValid(fileName) && VerifyCertificate(fileName, "DigiCert SHA2 Assured ID Code Signing CA", "Draveria, Inc.");
        }

        /// <summary>
        /// Returns 0 when the file is trusted under the given action; any other value is a failure
        /// code.
        /// </summary>
        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, ref WinTrustData pWVTData);

        /// <summary>
        /// Marshaled by position, so field order and types must match the native layout; cbStruct
        /// tells the API the struct's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public int cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// WinVerifyTrust with the Authenticode policy checks that the file's signature covers
        /// its present contents. No UI and, like VerifyCertificate, no revocation check. Where
        /// wintrust.dll cannot be loaded, as off Windows, the file counts as not signed.
        /// </summary>
        private static bool IsFileSignatureValid(string fileName)
        {
            // The path string is marshaled into unmanaged memory along with the struct, which is
            // why DestroyStructure runs before FreeHGlobal below.
            var fileInfo = new WinTrustFileInfo { cbStruct = Marshal.SizeOf(typeof(WinTrustFileInfo)), pcwszFilePath = fileName };
            IntPtr pFile = Marshal.AllocHGlobal(fileInfo.cbStruct);
            // false because the block is freshly allocated, so there is no old content to free.
            Marshal.StructureToPtr(fileInfo, pFile, false);
            try
            {
                // WTD_UI_NONE, WTD_CHOICE_FILE and WTD_REVOCATION_CHECK_NONE.
                var trustData = new WinTrustData { cbStruct = Marshal.SizeOf(typeof(WinTrustData)), dwUIChoice = 2, dwUnionChoice = 1, pFile = pFile, dwProvFlags = 0x10 };
                // WINTRUST_ACTION_GENERIC_VERIFY_V2
                return WinVerifyTrust(IntPtr.Zero, new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"), ref trustData) == 0;
            }
            catch (Exception ex)
            {
                log.LogException("Could not verify the file's signature", ex);
                return false;
            }
            finally
            {
                Marshal.DestroyStructure(pFile, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pFile);
            }
        }

        /// <summary>
        /// Removes the whole default cert folder, including the PFX and root file when they are at
        /// the default paths; errors are only logged.
        /// </summary>
        public static void RemoveCertDir()
        {
            try
            {
                if (Directory.Exists(certDirectory))
                {
                    Directory.Delete(certDirectory, true);
                }
            }
            catch (Exception ex)
            {
                log.LogException(ex);
            }
        }
    }
}
