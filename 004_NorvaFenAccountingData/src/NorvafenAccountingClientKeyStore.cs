/*
 * Holds this PC's RSA key pair and uses it to wrap and unwrap batch keys. The key file is bound to
 * the client id from the identity store: LoadOrCreateIdentity and UnwrapKey both load the identity
 * first and then the key for that id, creating either one when missing. WrapKey is the sender side
 * and takes any XML public key; the relay client uses it when sealing and UnwrapKey when opening.
 * Encryption uses BouncyCastle's OAEP with SHA-256 for both the label hash and MGF1.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using NorvaFen.Accounting.Integration;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Security;

namespace NorvaFen.Accounting.Data
{
    /// <summary>
    /// What NorvaFen needs to encrypt Internet relay batches for this accounting PC. The public
    /// key is the RSA XML public form; the thumbprint is its lowercase SHA-256.
    /// </summary>
    public sealed class NorvafenAccountingPairingIdentityInfo
    {
        public string ClientId { get; set; }
        public string ClientName { get; set; }
        public string ClientPublicKey { get; set; }
        public string ClientKeyThumbprint { get; set; }
        /// <summary>
        /// Taken from the loaded key, which LoadOrCreateKey requires to be at least 3072 bits.
        /// </summary>
        public int RsaKeySizeBits { get; set; }
    }

    /// <summary>
    /// The RSA-3072 key pair of this accounting PC, DPAPI-protected beside the client identity.
    /// Batch keys are wrapped with RSA-OAEP-SHA256.
    /// </summary>
    public static class NorvafenAccountingClientKeyStore
    {
        private const int KeySizeBits = 3072;
        /// <summary>
        /// Differs from the identity file's entropy, so neither file unprotects with the other's
        /// value.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorvaFen.Accounting.ClientKey.v1");
        private static readonly object Sync = new object();

        /// <summary>
        /// The JSON kept inside the key file; PrivateKeyXml holds the full private key.
        /// </summary>
        private sealed class StoredKey
        {
            public int FormatVersion { get; set; }
            public string ClientId { get; set; }
            public string PrivateKeyXml { get; set; }
        }

        public static string KeyPath()
        {
            // Same folder as the identity file, so both follow the data root.
            return Path.Combine(Path.GetDirectoryName(NorvafenAccountingClientIdentityStore.IdentityPath()), "accounting-client-key.dat");
        }

        public static NorvafenAccountingPairingIdentityInfo LoadOrCreateIdentity()
        {
            NorvafenAccountingClientIdentity identity = NorvafenAccountingClientIdentityStore.LoadOrCreate();
            using (RSACryptoServiceProvider rsa = LoadOrCreateKey(identity.ClientId))
            {
                string publicKey = rsa.ToXmlString(false);
                return new NorvafenAccountingPairingIdentityInfo
                {
                    ClientId = identity.ClientId,
                    ClientName = identity.ClientName,
                    ClientPublicKey = publicKey,
                    ClientKeyThumbprint = Thumbprint(publicKey),
                    RsaKeySizeBits = rsa.KeySize
                };
            }
        }

        public static string Thumbprint(string publicKey)
        {
            // Hashes the exact XML text, so the same key written with different formatting yields
            // a different thumbprint; null hashes as the empty string. The result is 64 lowercase
            // hex characters.
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(publicKey ?? string.Empty))).Replace("-", string.Empty).ToLowerInvariant();
        }

        /// <summary>Encrypts a short secret for the holder of the given RSA XML public key.</summary>
        public static byte[] WrapKey(string publicKey, byte[] secret)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                // FromXmlString throws on malformed XML.
                rsa.FromXmlString(publicKey);
                var oaep = NewOaep();
                oaep.Init(true, DotNetUtilities.GetRsaPublicKey(rsa.ExportParameters(false)));
                // With a 3072-bit key, OAEP-SHA256 takes at most 384 − 2·32 − 2 = 318 bytes of
                // secret, and the result is always 384 bytes.
                return oaep.ProcessBlock(secret, 0, secret.Length);
            }
        }

        /// <summary>Decrypts a key wrapped for this PC; a key for another PC fails.</summary>
        public static byte[] UnwrapKey(byte[] wrapped)
        {
            NorvafenAccountingClientIdentity identity = NorvafenAccountingClientIdentityStore.LoadOrCreate();
            using (RSACryptoServiceProvider rsa = LoadOrCreateKey(identity.ClientId))
            {
                try
                {
                    var oaep = NewOaep();
                    // ExportParameters(true) needs the private part, which LoadOrCreateKey either
                    // loads from the file or generates.
                    oaep.Init(false, DotNetUtilities.GetRsaKeyPair(rsa.ExportParameters(true)).Private);
                    return oaep.ProcessBlock(wrapped, 0, wrapped.Length);
                }
                catch (Exception exception)
                {
                    // Wrong key, damaged data and padding failures all surface as this one
                    // message.
                    throw new InvalidOperationException("Ключ пакета не призначений для цього бухгалтерського ПК.", exception);
                }
            }
        }

        /// <summary>
        /// Running this check creates the identity and key files when they are missing.
        /// </summary>
        internal static void AssertOaepSha256RoundTrip()
        {
            NorvafenAccountingPairingIdentityInfo identity = LoadOrCreateIdentity();
            byte[] secret = new byte[64];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(secret);
            byte[] wrapped = WrapKey(identity.ClientPublicKey, secret);
            byte[] unwrapped = UnwrapKey(wrapped);
            // The expected wrapped length is 3072 / 8 = 384 bytes.
            if (wrapped.Length != KeySizeBits / 8 || Convert.ToBase64String(unwrapped) != Convert.ToBase64String(secret))
                throw new InvalidOperationException("RSA-OAEP-SHA256 round-trip failed.");
        }

        private static OaepEncoding NewOaep()
        {
            // The null argument is the OAEP label, so no label is bound into the padding.
            return new OaepEncoding(new RsaEngine(), new Sha256Digest(), new Sha256Digest(), null);
        }

        private static RSACryptoServiceProvider LoadOrCreateKey(string clientId)
        {
            lock (Sync)
            {
                string path = KeyPath();
                // The size only matters when a new key is generated; a loaded key replaces it and
                // is size-checked below. PersistKeyInCsp false keeps the key out of a Windows key
                // container.
                var rsa = new RSACryptoServiceProvider(File.Exists(path) ? 1024 : KeySizeBits) { PersistKeyInCsp = false };
                try
                {
                    if (File.Exists(path))
                    {
                        StoredKey stored = NorvafenGatewayJsonSerializer.Deserialize<StoredKey>(Encoding.UTF8.GetString(
                            NorvafenAccountingClientIdentityStore.Unprotect(File.ReadAllBytes(path), Entropy)));
                        // The key belongs to one client id; a key file copied from another profile is refused.
                        if (stored.FormatVersion != 1 || !string.Equals(stored.ClientId, clientId, StringComparison.Ordinal))
                            throw new InvalidOperationException("Ключ Internet relay належить іншій ідентичності Бухгалтерії.");
                        rsa.FromXmlString(stored.PrivateKeyXml);
                        // Refuses stored keys shorter than 3072 bits.
                        if (rsa.KeySize < KeySizeBits) throw new InvalidOperationException("Ключ Internet relay закороткий.");
                        return rsa;
                    }
                    // ToXmlString(true) on the fresh provider yields the new 3072-bit private key.
                    var created = new StoredKey { FormatVersion = 1, ClientId = clientId, PrivateKeyXml = rsa.ToXmlString(true) };
                    NorvafenAccountingClientIdentityStore.WriteProtected(path, Encoding.UTF8.GetBytes(NorvafenGatewayJsonSerializer.Serialize(created)), Entropy);
                    return rsa;
                }
                catch
                {
                    // On failure the provider is disposed here; on success the caller owns it and
                    // must dispose it.
                    rsa.Dispose();
                    throw;
                }
            }
        }
    }
}
