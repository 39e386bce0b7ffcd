/*
 * Signs PDF data with the private key of a given X509 certificate, trying RSA first and then
 * ECDSA, both over SHA-256. Key-access failures become a SigningException that carries a code and
 * a user-facing message. Sign marks SignAttempted, asks the certificate for each key type in turn,
 * and sends any CryptographicException through MapCryptographicException, which compares the
 * unsigned HResult against the constants declared here. No timestamp is produced, and
 * timeStampResponse is always set to null.
 */
using Syncfusion.Pdf.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using PdfSigner.Exceptions;

namespace PdfSigner.Services
{
    // Ovaj signer potpisuje PDF preko sertifikata iz Windows Certificate Store-a.
    public sealed class StoreExternalSigner : IPdfExternalSigner
    {
        // HRESULT konstante smart card / CSP layer-a. CryptographicException.HResult dolazi od NTE_*/
        // SCARD_* koda koji cryptsp.dll ili kernelbase propagira kroz .NET ↔ Win32 marshalling.
        private const uint SCARD_E_NO_SMARTCARD = 0x8010000C;
        private const uint SCARD_E_NO_SERVICE = 0x8010001D;
        private const uint SCARD_E_SERVICE_STOPPED = 0x8010001E;
        private const uint SCARD_E_NO_READERS_AVAILABLE = 0x8010002E;
        private const uint SCARD_W_UNRESPONSIVE_CARD = 0x80100066;
        private const uint SCARD_W_UNPOWERED_CARD = 0x80100067;
        private const uint SCARD_W_RESET_CARD = 0x80100068;
        private const uint SCARD_W_REMOVED_CARD = 0x80100069;
        private const uint SCARD_W_WRONG_CHV = 0x8010006B;
        private const uint SCARD_W_CHV_BLOCKED = 0x8010006C;
        private const uint SCARD_W_CANCELLED_BY_USER = 0x8010006E;

        /// <summary>
        /// The NTE_* values below are checked together with the SCARD_* ones above in
        /// MapCryptographicException. A code in neither group falls through to the generic message,
        /// which prints the hex value.
        /// </summary>
        private const uint NTE_BAD_ALGID = 0x80090008;
        private const uint NTE_NO_KEY = 0x8009000D;
        private const uint NTE_PERM = 0x80090010;
        private const uint NTE_BAD_KEYSET = 0x80090016;
        private const uint NTE_NOT_SUPPORTED = 0x80090029;
        private const uint NTE_DEVICE_NOT_READY = 0x80090030;
        private const uint NTE_INCORRECT_PASSWORD = 0x80090033;
        private const uint NTE_DEVICE_NOT_FOUND = 0x80090035;
        private const uint NTE_USER_CANCELLED = 0x80090036;

        private const uint ERROR_CANCELLED_HRESULT = 0x800704C7;
        private const uint ERROR_CANCELLED_WIN32 = 1223;

        /// <summary>
        /// Held for the signer's lifetime. It is never null, because the constructor throws
        /// ArgumentNullException.
        /// </summary>
        private readonly X509Certificate2 _certificate;

        public StoreExternalSigner(X509Certificate2 certificate)
        {
            _certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        /// <summary>
        /// Must stay in step with Sign, which hard-codes HashAlgorithmName.SHA256 for both RSA and
        /// ECDSA.
        /// </summary>
        public string HashAlgorithm => "SHA256";

        /// <summary>
        /// Set before any key access, so it reads true even when Sign throws. A caller can use it
        /// to tell a failed attempt from one that never ran.
        /// </summary>
        public bool SignAttempted { get; private set; }

        public byte[] Sign(byte[] message, out byte[] timeStampResponse)
        {
            timeStampResponse = null;
            SignAttempted = true;

            try
            {
                // GetRSAPrivateKey returns null for a non-RSA key, so control falls to the ECDSA
                // attempt. The using block disposes the key even on the early return. SignData
                // hashes message itself, so message is the raw data and not a digest.
                using (RSA rsa = _certificate.GetRSAPrivateKey())
                {
                    if (rsa != null)
                        return rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }

                using (ECDsa ecdsa = _certificate.GetECDsaPrivateKey())
                {
                    // ECDSA signatures are emitted as a DER SEQUENCE of r and s rather than the
                    // fixed-length concatenated form.
                    if (ecdsa != null)
                        return ecdsa.SignData(message, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
                }

                // Reached only when the certificate exposes neither an RSA nor an ECDSA private
                // key.
                throw new CertificateException(
                    "CERT_NO_PRIVATE_KEY",
                    "Sertifikat nema upotrebljiv RSA ili ECDSA privatni ključ.");
            }
            catch (CertificateException)
            {
                // Rethrown unchanged so that the generic catch below does not wrap it into a
                // SigningException.
                throw;
            }
            catch (CryptographicException ex)
            {
                throw MapCryptographicException(ex);
            }
            catch (Exception ex)
            {
                // Any other failure is wrapped with SIGN_KEY_FAILED, and the original message is
                // appended.
                throw new SigningException("SIGN_KEY_FAILED", "Kartica ili token nisu potpisali dokument: " + ex.Message, ex);
            }
        }

        private static SigningException MapCryptographicException(CryptographicException ex)
        {
            // HResult is a signed int. The unchecked cast keeps the bit pattern, so values with
            // the high bit set compare equal to the uint constants.
            uint hr = unchecked((uint)ex.HResult);

            // Cancellation is tested first and is the only case that yields SIGN_CANCELLED; every
            // later branch uses SIGN_KEY_FAILED and differs only in its message. Both
            // ERROR_CANCELLED_HRESULT and ERROR_CANCELLED_WIN32 are accepted.
            if (hr == ERROR_CANCELLED_HRESULT || hr == ERROR_CANCELLED_WIN32 ||
                hr == SCARD_W_CANCELLED_BY_USER || hr == NTE_USER_CANCELLED)
            {
                return new SigningException(
                    "SIGN_CANCELLED",
                    "Potpisivanje je otkazano: unos PIN-a je prekinut.",
                    ex);
            }

            if (hr == SCARD_W_WRONG_CHV || hr == NTE_INCORRECT_PASSWORD)
            {
                return new SigningException(
                    "SIGN_KEY_FAILED",
                    "Unet je pogrešan PIN.",
                    ex);
            }

            if (hr == SCARD_W_CHV_BLOCKED)
            {
                return new SigningException(
                    "SIGN_KEY_FAILED",
                    "PIN je blokiran posle previše pogrešnih pokušaja.",
                    ex);
            }

            if (hr == NTE_NOT_SUPPORTED || hr == NTE_BAD_ALGID)
            {
                return new SigningException(
                    "SIGN_KEY_FAILED",
                    "Kriptografski provajder kartice ne podržava SHA-256 potpis.",
                    ex);
            }

            if (hr == NTE_NO_KEY)
            {
                return new SigningException(
                    "SIGN_KEY_FAILED",
                    "Privatni ključ sertifikata nije dostupan na ovom računaru.",
                    ex);
            }

            if (hr == NTE_BAD_KEYSET || hr == NTE_PERM)
            {
                return new SigningException(
                    "SIGN_KEY_FAILED",
                    "Privatni ključ sertifikata nije dostupan na ovom računaru.",
                    ex);
            }

            // All reader, service and card-state codes share one message that asks the user to
            // check the card and retry.
            if (hr == SCARD_E_NO_SMARTCARD ||
                hr == SCARD_E_NO_SERVICE ||
                hr == SCARD_E_SERVICE_STOPPED ||
                hr == SCARD_E_NO_READERS_AVAILABLE ||
                hr == SCARD_W_UNRESPONSIVE_CARD ||
                hr == SCARD_W_UNPOWERED_CARD ||
                hr == SCARD_W_RESET_CARD ||
                hr == SCARD_W_REMOVED_CARD ||
                hr == NTE_DEVICE_NOT_READY ||
                hr == NTE_DEVICE_NOT_FOUND)
            {
                return new SigningException(
                    "SIGN_KEY_FAILED",
                    "Kartica ili token nisu dostupni. Proverite da li je kartica u čitaču, pa pokušajte ponovo.",
                    ex);
            }

            // Unmapped codes keep the HResult as eight uppercase hex digits, plus the original
            // message, so the code stays visible for diagnosis.
            return new SigningException(
                "SIGN_KEY_FAILED",
                $"Kartica ili token nisu potpisali dokument (0x{hr:X8}): {ex.Message}",
                ex);
        }
    }
}
