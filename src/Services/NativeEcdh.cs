using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace QuataLix.Services
{
    /// <summary>
    /// Derives the raw ECDH agreement secret inside the CNG KeyStorageProvider the key
    /// lives in, so it works for keys marked non-exportable (TPM, Microsoft Platform
    /// Crypto Provider).
    ///
    /// NCryptSecretAgreement/NCryptDeriveKey run inside the provider, so they work
    /// regardless of export policy. Only the raw agreement output leaves the provider;
    /// the private key never does.
    ///
    /// Output: raw TRUNCATE derivation, reversed into big-endian, no HKDF.
    /// </summary>
    internal static class NativeEcdh
    {
        // Truncate KDF: the raw shared secret without further key derivation.
        private const string KdfRawSecret = "TRUNCATE";
        /// <summary>
        /// Blob type name NCryptImportKey accepts for an ECC public key in BCRYPT_ECCKEY_BLOB
        /// layout.
        /// </summary>
        private const string EccPublicBlob = "ECCPUBLICBLOB";
        // BCRYPT_ECDH_PUBLIC_P256_MAGIC ('ECK1') — header of a 64-byte P-256 public blob.
        private const uint BcryptEcdhPublicP256Magic = 0x314B4345;
        /// <summary>
        /// P-256 coordinates and the shared secret are both 32 bytes.
        /// </summary>
        private const int P256CoordinateBytes = 32;

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenStorageProvider(out IntPtr provider, string providerName, uint flags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptOpenKey(IntPtr provider, out IntPtr key,
            string keyName, uint legacyKeySpec, uint flags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptImportKey(IntPtr provider, IntPtr decryptKey,
            string blobType, IntPtr parameterList, out IntPtr key,
            byte[] data, int cbData, uint flags);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptSecretAgreement(IntPtr privateKey, IntPtr publicKey, out IntPtr secret, uint flags);

        [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
        private static extern int NCryptDeriveKey(IntPtr secret, string kdf, IntPtr parameterList,
            byte[]? derived, int cbDerived, out int cbResult, uint flags);

        [DllImport("ncrypt.dll")]
        private static extern int NCryptFreeObject(IntPtr handle);

        /// <summary>
        /// Raw ECDH agreement bytes (big-endian, order-sized) between a key in the named
        /// provider and the peer's P-256 public key.
        /// </summary>
        public static byte[] DeriveRawSecret(string providerName, string keyName, byte[] peerEccPublicBlob)
        {
            IntPtr provider = IntPtr.Zero, privateKey = IntPtr.Zero, publicKey = IntPtr.Zero, secret = IntPtr.Zero;
            try
            {
                // Every handle starts at zero and is freed in the finally block only if it was
                // opened, so a failure at any step releases exactly what was acquired.
                Check(NCryptOpenStorageProvider(out provider, providerName, 0), "NCryptOpenStorageProvider");
                Check(NCryptOpenKey(provider, out privateKey, keyName, 0, 0), "NCryptOpenKey");
                Check(NCryptImportKey(provider, IntPtr.Zero, EccPublicBlob, IntPtr.Zero,
                    out publicKey, peerEccPublicBlob, peerEccPublicBlob.Length, 0), "NCryptImportKey");
                Check(NCryptSecretAgreement(privateKey, publicKey, out secret, 0), "NCryptSecretAgreement");

                // The first call passes a null buffer to get the required size; the second call
                // fills a buffer of that size.
                Check(NCryptDeriveKey(secret, KdfRawSecret, IntPtr.Zero, null, 0, out int size, 0), "NCryptDeriveKey(size)");
                var raw = new byte[size];
                Check(NCryptDeriveKey(secret, KdfRawSecret, IntPtr.Zero, raw, raw.Length, out _, 0), "NCryptDeriveKey");

                // CNG derives into a little-endian buffer; the result must match
                // .NET's ECDiffieHellman.DeriveRawSecretAgreement, which is big-endian.
                Array.Reverse(raw);
                return raw;
            }
            finally
            {
                // Handles are freed in reverse order of acquisition, the secret and keys before
                // the provider that owns them.
                if (secret != IntPtr.Zero) NCryptFreeObject(secret);
                if (publicKey != IntPtr.Zero) NCryptFreeObject(publicKey);
                if (privateKey != IntPtr.Zero) NCryptFreeObject(privateKey);
                if (provider != IntPtr.Zero) NCryptFreeObject(provider);
            }
        }

        /// <summary>
        /// Converts a SubjectPublicKeyInfo P-256 key to the blob NCryptImportKey expects.
        /// </summary>
        public static byte[] SpkiToEccPublicBlob(byte[] spki)
        {
            using var parsed = ECDiffieHellman.Create();
            // Throws on input that is not a valid SubjectPublicKeyInfo; the size check that
            // follows rejects curves other than P-256.
            parsed.ImportSubjectPublicKeyInfo(spki, out _);
            return EccPublicBlobFrom(parsed.ExportParameters(false));
        }

        private static byte[] EccPublicBlobFrom(ECParameters parameters)
        {
            var x = parameters.Q.X ?? throw new CryptographicException("Peer public key has no X coordinate.");
            var y = parameters.Q.Y ?? throw new CryptographicException("Peer public key has no Y coordinate.");
            if (x.Length != P256CoordinateBytes || y.Length != P256CoordinateBytes)
                throw new CryptographicException("Peer public key is not on P-256.");

            // Layout: 4-byte magic, 4-byte coordinate length, then X and Y, giving 8 + 32 + 32 =
            // 72 bytes.
            var blob = new byte[8 + x.Length + y.Length];
            // BitConverter writes in machine byte order, which is little-endian on Windows, as the
            // CNG header requires.
            BitConverter.TryWriteBytes(blob.AsSpan(0, 4), BcryptEcdhPublicP256Magic);
            BitConverter.TryWriteBytes(blob.AsSpan(4, 4), P256CoordinateBytes);
            x.CopyTo(blob, 8);
            y.CopyTo(blob, 8 + x.Length);
            return blob;
        }

        private static (ECDiffieHellman Peer, byte[] Blob) CreateThrowawayPeer()
        {
            // A fresh random peer for each check, so the result depends only on whether the stored
            // key can derive.
            var peer = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
            return (peer, EccPublicBlobFrom(peer.ExportParameters(false)));
        }

        /// <summary>
        /// Whether the named key is able to derive, checked by deriving against a
        /// throwaway peer.
        /// </summary>
        public static bool CanDeriveRawSecret(string providerName, string keyName)
        {
            try
            {
                var (peer, blob) = CreateThrowawayPeer();
                using (peer)
                {
                    var raw = DeriveRawSecret(providerName, keyName, blob);
                    // A successful derivation of the wrong length still counts as unusable.
                    return raw.Length == P256CoordinateBytes;
                }
            }
            catch
            {
                // Any failure, including a missing key or provider, is reported as false rather
                // than thrown.
                return false;
            }
        }

        /// <summary>
        /// Whether the native agreement equals the managed one byte for byte on a throwaway
        /// keypair.
        /// </summary>
        public static bool SelfTestMatchesManagedDerivation(string providerName, string keyName, CngKey key)
        {
            try
            {
                var (peer, blob) = CreateThrowawayPeer();
                using (peer)
                using (var local = new ECDiffieHellmanCng(key))
                {
                    // Managed and native paths derive against the same peer, so equal bytes
                    // confirm the reversal to big-endian is correct for this key.
                    var managed = local.DeriveRawSecretAgreement(peer.PublicKey);
                    var native = DeriveRawSecret(providerName, keyName, blob);
                    // The check fails on a length difference as well as on any differing byte.
                    return CryptographicOperations.FixedTimeEquals(managed, native);
                }
            }
            catch
            {
                return false;
            }
        }

        private static void Check(int status, string what)
        {
            // Any nonzero status is a failure; the code is shown as eight hex digits.
            if (status != 0) throw new CryptographicException($"{what} failed with CNG status 0x{status:X8}.");
        }
    }
}
