// Stand-in for the Microsoft Platform Crypto Provider (the machine's TPM behind Windows CNG),
// which Mono does not have. It declares only the CNG members that SaDeviceKeyWorker calls. Keys
// are ECDSA P-256 keys kept in one file per provider and container name, in the folder named by
// PLATFORM_CRYPTO_DIR or else under the local application data folder; unlike a TPM, the private
// key sits in that file. Signing is done by Portable.BouncyCastle.
using System;
using System.IO;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.Utilities.Encoders;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace System.Security.Cryptography
{
    public sealed class CngProvider
    {
        public CngProvider(string provider)
        {
            Provider = provider;
        }

        public string Provider { get; private set; }
    }

    public sealed class CngAlgorithm
    {
        private CngAlgorithm(string algorithm)
        {
            Algorithm = algorithm;
        }

        public string Algorithm { get; private set; }

        public static CngAlgorithm ECDsaP256 { get; } = new CngAlgorithm("ECDSA_P256");

        public static CngAlgorithm Sha256 { get; } = new CngAlgorithm("SHA256");
    }

    public sealed class CngKeyBlobFormat
    {
        private CngKeyBlobFormat(string format)
        {
            Format = format;
        }

        public string Format { get; private set; }

        public static CngKeyBlobFormat EccPublicBlob { get; } = new CngKeyBlobFormat("ECCPUBLICBLOB");
    }

    [Flags]
    public enum CngExportPolicies
    {
        None = 0
    }

    [Flags]
    public enum CngKeyUsages
    {
        Signing = 2
    }

    public sealed class CngKeyCreationParameters
    {
        public CngProvider Provider { get; set; }

        public CngExportPolicies? ExportPolicy { get; set; }

        public CngKeyUsages? KeyUsage { get; set; }
    }

    public sealed class CngKey : IDisposable
    {
        // BCRYPT_ECDSA_PUBLIC_P256_MAGIC, "ECS1" in little-endian order.
        private const int EcdsaPublicP256Magic = 0x31534345;
        internal const int KeyLength = 32;
        private static readonly X9ECParameters Curve = ECNamedCurveTable.GetByName("P-256");
        private static readonly ECDomainParameters Domain = new ECDomainParameters(Curve.Curve, Curve.G, Curve.N, Curve.H);

        private CngKey(BigInteger d)
        {
            PrivateKey = new ECPrivateKeyParameters(d, Domain);
        }

        internal ECPrivateKeyParameters PrivateKey { get; private set; }

        public static bool Exists(string keyName, CngProvider provider)
        {
            return File.Exists(KeyPath(keyName, provider));
        }

        public static CngKey Create(CngAlgorithm algorithm, string keyName, CngKeyCreationParameters creationParameters)
        {
            ECKeyPairGenerator generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(Domain, new SecureRandom()));
            BigInteger d = ((ECPrivateKeyParameters)generator.GenerateKeyPair().Private).D;
            string path = KeyPath(keyName, creationParameters.Provider);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                // CreateNew fails when the key already exists, as CNG does.
                using (FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                {
                    byte[] raw = BigIntegers.AsUnsignedByteArray(KeyLength, d);
                    stream.Write(raw, 0, raw.Length);
                }
            }
            catch (IOException ex)
            {
                throw new CryptographicException("The key already exists: " + keyName, ex);
            }
            return new CngKey(d);
        }

        public static CngKey Open(string keyName, CngProvider provider)
        {
            string path = KeyPath(keyName, provider);
            if (!File.Exists(path))
            {
                throw new CryptographicException("The key does not exist: " + keyName);
            }
            return new CngKey(new BigInteger(1, File.ReadAllBytes(path)));
        }

        /// <summary>
        /// Only EccPublicBlob is called: the BCRYPT_ECCKEY_BLOB header (magic and key length,
        /// little-endian) followed by X and Y, big-endian, 32 bytes each.
        /// </summary>
        public byte[] Export(CngKeyBlobFormat format)
        {
            Org.BouncyCastle.Math.EC.ECPoint q = Domain.G.Multiply(PrivateKey.D).Normalize();
            byte[] blob = new byte[8 + 2 * KeyLength];
            BitConverter.GetBytes(EcdsaPublicP256Magic).CopyTo(blob, 0);
            BitConverter.GetBytes(KeyLength).CopyTo(blob, 4);
            BigIntegers.AsUnsignedByteArray(KeyLength, q.AffineXCoord.ToBigInteger()).CopyTo(blob, 8);
            BigIntegers.AsUnsignedByteArray(KeyLength, q.AffineYCoord.ToBigInteger()).CopyTo(blob, 8 + KeyLength);
            return blob;
        }

        public void Dispose()
        {
        }

        private static string KeyPath(string keyName, CngProvider provider)
        {
            string folder = Environment.GetEnvironmentVariable("PLATFORM_CRYPTO_DIR");
            if (string.IsNullOrWhiteSpace(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PlatformCrypto");
            }
            // The name is hashed so any container name makes a valid file name.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(provider.Provider + "\n" + keyName));
                return Path.Combine(folder, Hex.ToHexString(hash) + ".key");
            }
        }
    }

    public sealed class ECDsaCng : IDisposable
    {
        private readonly CngKey _key;

        public ECDsaCng(CngKey key)
        {
            _key = key;
        }

        public CngAlgorithm HashAlgorithm { get; set; }

        /// <summary>
        /// Hashes the data with SHA-256 and returns r then s, 32 bytes each, big-endian.
        /// </summary>
        public byte[] SignData(byte[] data)
        {
            byte[] digest;
            using (SHA256 sha = SHA256.Create())
            {
                digest = sha.ComputeHash(data);
            }
            ECDsaSigner signer = new ECDsaSigner();
            signer.Init(true, _key.PrivateKey);
            BigInteger[] rs = signer.GenerateSignature(digest);
            byte[] signature = new byte[2 * CngKey.KeyLength];
            BigIntegers.AsUnsignedByteArray(CngKey.KeyLength, rs[0]).CopyTo(signature, 0);
            BigIntegers.AsUnsignedByteArray(CngKey.KeyLength, rs[1]).CopyTo(signature, CngKey.KeyLength);
            return signature;
        }

        public void Dispose()
        {
        }
    }
}
