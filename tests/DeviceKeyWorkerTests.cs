/*
 * Runs the SaDeviceKeyWorker executable as a child process and checks its line protocol. Each call
 * passes an operation, a Base64 container name and a payload, and reads back OK|, MISS or ERR| on
 * standard output. Each test instance points PLATFORM_CRYPTO_DIR at a new empty folder, so the
 * file-backed CngKey store starts with no key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Xunit;
using BigInteger = Org.BouncyCastle.Math.BigInteger;

namespace Tests
{
    public class DeviceKeyWorkerTests
    {
        private static readonly string Exe = Programs.Output("001_SaDeviceKeyWorker", "SaDeviceKeyWorker.exe");
        private readonly Dictionary<string, string> _environment = new Dictionary<string, string> { { "PLATFORM_CRYPTO_DIR", Programs.TempFolder() } };

        private static string B64(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        private string Reply(string operation, string payload = "-")
        {
            string output;
            // The container name holds non-ASCII characters and a space, and Base64 turns it into
            // one plain argument. A non-zero exit code fails the test here.
            Assert.Equal(0, Programs.Run(Exe, _environment, out output, operation, B64("设备 key"), payload));
            return output;
        }

        [Fact]
        public void KeyIsCreatedOnceAndSignsThePayload()
        {
            // Before create, exists answers OK|0 while info and sign answer MISS. A second create
            // still answers OK|1 and does not fail on the existing key.
            Assert.Equal("OK|0", Reply("exists"));
            Assert.Equal("MISS", Reply("info"));
            Assert.Equal("MISS", Reply("sign", B64("data")));
            Assert.Equal("OK|1", Reply("create"));
            Assert.Equal("OK|1", Reply("create"));
            Assert.Equal("OK|1", Reply("exists"));

            // Substring(3) drops "OK|". The 72 bytes are the 8-byte header plus the 32-byte X and
            // Y, the layout CngKey.Export writes.
            byte[] blob = Convert.FromBase64String(Reply("info").Substring(3));
            Assert.Equal(72, blob.Length);
            // The header is the ECS1 magic and then the key length 32, both little-endian Int32
            // values.
            Assert.Equal(new byte[] { 0x45, 0x43, 0x53, 0x31, 32, 0, 0, 0 }, blob.Take(8).ToArray());
            X9ECParameters curve = ECNamedCurveTable.GetByName("P-256");
            ECPublicKeyParameters publicKey = new ECPublicKeyParameters(
                curve.Curve.CreatePoint(new BigInteger(1, blob, 8, 32), new BigInteger(1, blob, 40, 32)),
                new ECDomainParameters(curve.Curve, curve.G, curve.N, curve.H));

            // The signature is r then s, 32 bytes each. The check hashes the UTF-8 text with
            // SHA-256, as SignData does, so it must accept "payload" and reject "other".
            byte[] signature = Convert.FromBase64String(Reply("sign", B64("payload")).Substring(3));
            Assert.Equal(64, signature.Length);
            Func<string, bool> verifies = data =>
            {
                ECDsaSigner verifier = new ECDsaSigner();
                verifier.Init(false, publicKey);
                byte[] digest = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(data));
                return verifier.VerifySignature(digest, new BigInteger(1, signature, 0, 32), new BigInteger(1, signature, 32, 32));
            };
            Assert.True(verifies("payload"));
            Assert.False(verifies("other"));
        }

        [Theory]
        [InlineData(64, "BAD_ARGUMENT_COUNT", new[] { "exists", "bmFtZQ==" })]
        [InlineData(65, "BAD_ARGUMENT", new[] { "exists", " ", "-" })]
        [InlineData(66, "UNKNOWN_OPERATION", new[] { "delete", "bmFtZQ==", "-" })]
        [InlineData(70, "FormatException:", new[] { "exists", "not base64!", "-" })]
        public void BadCallsAnswerErrWithTheirCode(int code, string message, string[] args)
        {
            string output;
            // Each case expects its own exit code and an ERR| line whose Base64 text decodes to a
            // message starting with the given prefix. The FormatException case comes from a name
            // that is not Base64.
            Assert.Equal(code, Programs.Run(Exe, _environment, out output, args));
            Assert.StartsWith("ERR|", output);
            Assert.StartsWith(message, Encoding.UTF8.GetString(Convert.FromBase64String(output.Substring(4))));
        }
    }
}
