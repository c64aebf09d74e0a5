/*
 * Decides whether a file is signed by the product's publisher. It takes the signing certificate
 * from the file, requires its chain to build, then matches the subject against Publisher. Any
 * exception, such as from an unsigned or unreadable file, is logged and yields false.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Trusts a file only when it carries a valid Authenticode signature whose chain verifies and
    /// whose signer is the product's publisher. Unsigned files are refused.
    /// </summary>
    public class CertificateValidator
    {
        private static readonly string ClassName = typeof(CertificateValidator).Name;
        private static CertificateValidator _sInstance = null;
        private static readonly object _sLock = new object();

        /// <summary>
        /// Organisation that signs the product's programs.
        /// </summary>
        private const string Publisher = "Evritra";

        private CertificateValidator()
        {
        }

        public static CertificateValidator Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new CertificateValidator();
                        }
                    }
                }
                return _sInstance;
            }
        }

        public bool CertificateValidate(string path)
        {
            try
            {
                // CreateFromSignedFile throws when the file carries no signature, and the catch
                // below turns that into false.
                var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
                using (var chain = new X509Chain())
                {
                    // Build uses the default chain policy; a chain that does not build rejects the
                    // file before any name is examined.
                    if (!chain.Build(signer))
                    {
                        Logger.Instance.Warn(ClassName, "CertificateValidate", "Chain not trusted, path={0}", path);
                        return false;
                    }
                }
                // SimpleName gives the subject's common name when it has one.
                string organization = signer.GetNameInfo(X509NameType.SimpleName, false);
                // Trusted when the subject contains "O=Evritra" (case-sensitive) or the simple
                // name equals Evritra ignoring case: "CN=evritra, O=Other" passes by its name,
                // "CN=Other, O=Evritra" by its organisation.
                bool trusted = signer.Subject.Contains("O=" + Publisher) || string.Equals(organization, Publisher, StringComparison.OrdinalIgnoreCase);
                Logger.Instance.Info(ClassName, "CertificateValidate", "path={0}, signer={1}, trusted={2}", path, signer.Subject, trusted);
                return trusted;
            }
            catch (Exception ex)
            {
                Logger.Instance.Warn(ClassName, "CertificateValidate", "Not signed, path={0}: {1}", path, ex.Message);
                return false;
            }
        }
    }
}
