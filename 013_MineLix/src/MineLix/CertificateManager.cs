using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace MineLix {
    /// <summary>
    /// Creates and installs a self-signed X509 certificate so the
    /// HTTPS server (http.sys) has a certificate to bind to out of the box.
    /// Later calls reuse the same certificate as long as
    /// it is still valid (see <see cref="SelfSignedFriendlyName"/>).
    /// </summary>
    public static class CertificateManager {
        public const string SelfSignedFriendlyName = "AlveZa Report Service (Self-Signed)";

        // Long-lived so the service does not break when the certificate expires
        // and cannot complete the TLS handshake.
        private const int ValidityYears = 30;

        /// <summary>
        /// Makes sure a generated certificate exists in the local machine store.
        /// Reuses a previously generated certificate when still valid,
        /// otherwise creates a new one.
        /// </summary>
        /// <returns>Thumbprint of the installed certificate.</returns>
        public static string EnsureSelfSignedCertificate() {
            var existing = FindGeneratedCertificate();
            if(existing != null) {
                return existing.Thumbprint;
            }

            return CreateAndInstallCertificate();
        }

        /// <summary>
        /// Creates a self-signed certificate, adds it to the machine's
        /// personal (My) and trusted root (Root) stores, and returns its thumbprint.
        /// </summary>
        private static string CreateAndInstallCertificate() {
            // The key is disposed after the export below; the installed certificate holds its own
            // persisted copy.
            using(RSA rsa = RSA.Create(2048)) {
                var request = new CertificateRequest(
                    "CN=" + Environment.MachineName,
                    rsa,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);

                // Not a certificate authority, so it cannot be used to sign other certificates
                // even though it sits in the trusted root store.
                request.CertificateExtensions.Add(
                    new X509BasicConstraintsExtension(false, false, 0, false));

                // Key usage: needed for TLS key agreement and signatures.
                request.CertificateExtensions.Add(
                    new X509KeyUsageExtension(
                        X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.DigitalSignature,
                        false));

                // Extended key usage: server authentication.
                request.CertificateExtensions.Add(
                    new X509EnhancedKeyUsageExtension(
                        new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));

                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("localhost");
                san.AddDnsName(Environment.MachineName);
                san.AddIpAddress(IPAddress.Loopback);
                request.CertificateExtensions.Add(san.Build(false));

                // Small backdate guards against client clock skew, and a long
                // expiry avoids the service breaking once the certificate expires.
                var notBefore = DateTimeOffset.UtcNow.AddDays(-1);
                // With notBefore one day back and 30 years on, a certificate made today is valid
                // from yesterday until the same day 30 years later.
                var notAfter = notBefore.AddYears(ValidityYears);
                using(var cert = request.CreateSelfSigned(notBefore, notAfter)) {
                    // Export and re-import: otherwise the private key is ephemeral
                    // and http.sys would be unable to sign using it.
                    var exported = new X509Certificate2(
                        cert.Export(X509ContentType.Pfx),
                        (string)null,
                        X509KeyStorageFlags.MachineKeySet
                            | X509KeyStorageFlags.Exportable
                            | X509KeyStorageFlags.PersistKeySet);
                    exported.FriendlyName = SelfSignedFriendlyName;

                    using(var store = new X509Store(StoreName.My, StoreLocation.LocalMachine)) {
                        store.Open(OpenFlags.ReadWrite);
                        store.Add(exported);
                        store.Close();
                    }

                    // Trust it for server identity. Public key only; the
                    // private key stays in the personal store.
                    using(var publicOnly = new X509Certificate2(exported.Export(X509ContentType.Cert))) {
                        publicOnly.FriendlyName = SelfSignedFriendlyName;
                        using(var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine)) {
                            store.Open(OpenFlags.ReadWrite);
                            store.Add(publicOnly);
                            store.Close();
                        }
                    }

                    // The thumbprint is read before Dispose because the object cannot be used
                    // afterwards.
                    var thumbprint = exported.Thumbprint;
                    exported.Dispose();
                    return thumbprint;
                }
            }
        }

        /// <summary>
        /// Reports whether the given certificate thumbprint refers to a certificate that
        /// is present in the local machine personal store with an usable private key
        /// and a valid validity window.
        /// </summary>
        public static bool IsCertificateUsable(string thumbprint) {
            if(string.IsNullOrWhiteSpace(thumbprint)) {
                return false;
            }

            // Spaces are stripped so a thumbprint pasted with separators still matches; letter
            // case is ignored in the comparison.
            var cleaned = thumbprint.Replace(" ", "");
            using(var store = new X509Store(StoreName.My, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadOnly);
                foreach(var cert in store.Certificates) {
                    if(cert.Thumbprint.Equals(cleaned, StringComparison.OrdinalIgnoreCase)
                        && cert.HasPrivateKey
                        && cert.NotAfter > DateTime.Now) {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Finds a previously generated self-signed certificate still usable.
        /// </summary>
        private static X509Certificate2 FindGeneratedCertificate() {
            using(var store = new X509Store(StoreName.My, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadOnly);
                foreach(var cert in store.Certificates) {
                    if(cert.FriendlyName == SelfSignedFriendlyName
                        && cert.HasPrivateKey
                        && cert.NotAfter > DateTime.Now) {
                        // Returns the first match in store order; other matching certificates are
                        // left in place.
                        return cert;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Removes all previously generated self-signed certificates from
        /// both the personal and trusted root stores.
        /// </summary>
        public static void RemoveGeneratedCertificate() {
            RemoveFromStore(StoreName.My);
            // Root is cleaned as well because the public copy installed there has the same
            // friendly name.
            RemoveFromStore(StoreName.Root);
        }

        private static void RemoveFromStore(StoreName storeName) {
            using(var store = new X509Store(storeName, StoreLocation.LocalMachine)) {
                store.Open(OpenFlags.ReadWrite);
                foreach(var cert in store.Certificates) {
                    if(cert.FriendlyName == SelfSignedFriendlyName) {
                        store.Remove(cert);
                    }
                }
                store.Close();
            }
        }
    }
}
