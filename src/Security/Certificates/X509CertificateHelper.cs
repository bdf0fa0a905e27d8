using System;
using System.Security.Cryptography.X509Certificates;

namespace Rebex.Security.Certificates
{
    /// <summary>
    /// Certificate utilities.
    /// </summary>
    internal static class X509CertificateHelper
    {
        /// <summary>
        /// Returns the issuer name for <paramref name="certificate"/>.
        /// </summary>
        /// <param name="certificate">X509 certificate.</param>
        public static DistinguishedName IssuerOf(X509Certificate2 certificate)
        {
            // DistinguishedName is built from the DER-encoded issuer bytes, not from the display
            // string, so the encoding's attribute order and string types are kept.
            return new DistinguishedName(certificate.IssuerName.RawData);
        }

        /// <summary>
        /// Returns the subject name for <paramref name="certificate"/>.
        /// </summary>
        /// <param name="certificate">X509 certificate.</param>
        public static DistinguishedName SubjectOf(X509Certificate2 certificate)
        {
            return new DistinguishedName(certificate.SubjectName.RawData);
        }

        /// <summary>
        /// Returns the serial number for <paramref name="certificate"/>.
        /// </summary>
        /// <param name="certificate">X509 certificate.</param>
        public static byte[] SerialNumberOf(X509Certificate2 certificate)
        {
            var serialNumber = certificate.GetSerialNumber();
            // X509Certificate.GetSerialNumber returns the bytes least significant first. Reversing
            // gives the order used in the certificate encoding: {0x02, 0x01} becomes {0x01, 0x02}.
            // The returned array is a fresh copy, so reversing it in place leaves the certificate
            // untouched.
            Array.Reverse(serialNumber, 0, serialNumber.Length);
            return serialNumber;
        }

        /// <summary>
        /// Returns the raw encoded issuer name for <paramref name="certificate"/>.
        /// </summary>
        /// <param name="certificate">X509 certificate.</param>
        public static byte[] RawIssuerNameOf(X509Certificate2 certificate)
        {
            return certificate.IssuerName.RawData;
        }
    }
}
