using System;
using System.Globalization;
using System.IO;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace TorriTec.ClientRelease {
    /// <summary>
    /// One P-256 device key per slot, made on first use and kept in the user's local application
    /// data. Mono has no ECDsa, so BouncyCastle does the curve work.
    /// </summary>
    internal static class GuardedLauncherMode3 {
        private static readonly object Gate = new object();

        internal static string KeyFolder {
            get {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TorriTec", "DeviceKeys");
            }
        }

        /// <summary>
        /// Hands the 91-byte DER SubjectPublicKeyInfo of the slot's key to the callback and returns
        /// the ECDSA/SHA-256 signature (r || s, 32 bytes each) of the bytes it gives back.
        /// </summary>
        public static byte[] SignDeviceProfile(uint slot, Func<byte[], byte[]> messageForSpki, out byte[] spki) {
            ECPrivateKeyParameters key = LoadOrCreate(slot);
            ECPublicKeyParameters pub = new ECPublicKeyParameters(key.Parameters.G.Multiply(key.D).Normalize(), key.Parameters);
            spki = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(pub).GetDerEncoded();
            byte[] message = messageForSpki(spki);
            Sha256Digest sha = new Sha256Digest();
            byte[] digest = new byte[sha.GetDigestSize()];
            sha.BlockUpdate(message, 0, message.Length);
            sha.DoFinal(digest, 0);
            ECDsaSigner signer = new ECDsaSigner(new HMacDsaKCalculator(new Sha256Digest()));
            signer.Init(true, key);
            BigInteger[] rs = signer.GenerateSignature(digest);
            byte[] signature = new byte[64];
            rs[0].ToByteArrayUnsigned().CopyTo(signature, 32 - rs[0].ToByteArrayUnsigned().Length);
            rs[1].ToByteArrayUnsigned().CopyTo(signature, 64 - rs[1].ToByteArrayUnsigned().Length);
            return signature;
        }

        private static ECPrivateKeyParameters LoadOrCreate(uint slot) {
            X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
            ECDomainParameters domain = new ECNamedDomainParameters(X9ObjectIdentifiers.Prime256v1, curve);
            string path = Path.Combine(KeyFolder, "slot-" + slot.ToString(CultureInfo.InvariantCulture) + ".key");
            lock (Gate) {
                if (File.Exists(path)) return new ECPrivateKeyParameters(new BigInteger(1, File.ReadAllBytes(path)), domain);
                ECKeyPairGenerator generator = new ECKeyPairGenerator();
                generator.Init(new ECKeyGenerationParameters(domain, new SecureRandom()));
                ECPrivateKeyParameters key = (ECPrivateKeyParameters)generator.GenerateKeyPair().Private;
                Directory.CreateDirectory(KeyFolder);
                byte[] d = new byte[32];
                byte[] raw = key.D.ToByteArrayUnsigned();
                raw.CopyTo(d, 32 - raw.Length);
                File.WriteAllBytes(path, d);
                return key;
            }
        }
    }
}
