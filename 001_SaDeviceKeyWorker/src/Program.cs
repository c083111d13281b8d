/*
 * Runs a command-line worker that keeps a non-exportable ECDSA P-256 signing key, persisted by
 * name in one CNG provider, and reports whether it exists, creates it, exports its public key or
 * signs data with it. Main takes exactly three arguments: an operation word, a Base64 UTF-8
 * container name and a Base64 payload. Each outcome goes through WriteAndReturn as one stdout
 * reply, "OK|…", "MISS" or "ERR|" plus Base64 text, and Main returns that call's exit code.
 * Temporary byte buffers are zeroed once used.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SaDeviceKeyWorker
{
    internal static class Program
    {
        /// <summary>
        /// Every operation opens or creates keys through this provider, so a key created here is
        /// found only by the same provider name.
        /// </summary>
        private const string ProviderName = "Microsoft Platform Crypto Provider";

        /// <summary>
        /// Exit codes are 0 for every handled reply including MISS, 64 for a wrong argument count,
        /// 65 for a blank name, 66 for an unknown operation and 70 for any exception.
        /// </summary>
        private static int Main(string[] args)
        {
            try
            {
                // The payload slot must be present even for operations that ignore it.
                if (args == null || args.Length != 3)
                {
                    return WriteAndReturn(BuildError("BAD_ARGUMENT_COUNT"), 64);
                }

                // Only surrounding spaces are forgiven; the comparisons below are case-sensitive.
                string operation = (args[0] ?? string.Empty).Trim();
                // Invalid Base64 throws FormatException here, which the outer catch turns into
                // exit code 70.
                string containerName = DecodeArg(args[1]);
                string payload = args[2] ?? string.Empty;

                if (string.IsNullOrWhiteSpace(containerName))
                {
                    return WriteAndReturn(BuildError("BAD_ARGUMENT"), 65);
                }

                CngProvider provider = new CngProvider(ProviderName);

                if (operation == "exists")
                {
                    bool exists = CngKey.Exists(containerName, provider);
                    return WriteAndReturn(exists ? "OK|1" : "OK|0", 0);
                }

                // Returns OK|1 whether the key was just made or already there.
                if (operation == "create")
                {
                    if (!CngKey.Exists(containerName, provider))
                    {
                        try
                        {
                            CngKeyCreationParameters createParams = new CngKeyCreationParameters();
                            createParams.Provider = provider;
                            // With no export policy, only the public half can ever leave the
                            // provider, through the info operation.
                            createParams.ExportPolicy = CngExportPolicies.None;
                            createParams.KeyUsage = CngKeyUsages.Signing;

                            // The handle is disposed at once; the key stays persisted under
                            // containerName.
                            using (CngKey key = CngKey.Create(CngAlgorithm.ECDsaP256, containerName, createParams))
                            {
                            }
                        }
                        catch (CryptographicException)
                        {
                            // A failed create still counts as success if the key exists now, for
                            // example when another process made it between the check and the
                            // create.
                            if (!CngKey.Exists(containerName, provider))
                            {
                                throw;
                            }
                        }
                    }

                    return WriteAndReturn("OK|1", 0);
                }

                if (operation == "info")
                {
                    if (!CngKey.Exists(containerName, provider))
                    {
                        return WriteAndReturn("MISS", 0);
                    }

                    byte[] publicBlob = null;
                    try
                    {
                        using (CngKey key = CngKey.Open(containerName, provider))
                        {
                            // EccPublicBlob is the provider's raw public key blob, sent as Base64.
                            publicBlob = key.Export(CngKeyBlobFormat.EccPublicBlob);
                        }

                        return WriteAndReturn("OK|" + Convert.ToBase64String(publicBlob), 0);
                    }
                    finally
                    {
                        if (publicBlob != null)
                        {
                            Array.Clear(publicBlob, 0, publicBlob.Length);
                        }
                    }
                }

                if (operation == "sign")
                {
                    if (!CngKey.Exists(containerName, provider))
                    {
                        return WriteAndReturn("MISS", 0);
                    }

                    // A blank payload or "-" gives empty data, which still yields a valid
                    // signature.
                    byte[] data = DecodeBytes(payload);
                    byte[] signature = null;
                    try
                    {
                        using (CngKey key = CngKey.Open(containerName, provider))
                        using (ECDsaCng ecdsa = new ECDsaCng(key))
                        {
                            // SignData hashes the data with SHA-256 and signs that digest.
                            ecdsa.HashAlgorithm = CngAlgorithm.Sha256;
                            signature = ecdsa.SignData(data ?? new byte[0]);
                        }

                        return WriteAndReturn("OK|" + Convert.ToBase64String(signature ?? new byte[0]), 0);
                    }
                    finally
                    {
                        if (data != null)
                        {
                            Array.Clear(data, 0, data.Length);
                        }

                        if (signature != null)
                        {
                            Array.Clear(signature, 0, signature.Length);
                        }
                    }
                }

                return WriteAndReturn(BuildError("UNKNOWN_OPERATION"), 66);
            }
            catch (Exception ex)
            {
                return WriteAndReturn(BuildError(ex.GetType().Name + ":" + ex.Message), 70);
            }
        }

        /// <summary>
        /// Writes UTF-8 bytes with no newline straight to the standard output stream and swallows
        /// write failures, so the exit code is returned either way.
        /// </summary>
        private static int WriteAndReturn(string text, int code)
        {
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                try
                {
                    using (Stream stream = Console.OpenStandardOutput())
                    {
                        stream.Write(bytes, 0, bytes.Length);
                        stream.Flush();
                    }
                }
                finally
                {
                    Array.Clear(bytes, 0, bytes.Length);
                }
            }
            catch
            {
            }

            return code;
        }

        /// <summary>
        /// A blank value returns empty, which Main rejects with BAD_ARGUMENT; "YWJj" decodes to
        /// "abc".
        /// </summary>
        private static string DecodeArg(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            byte[] raw = Convert.FromBase64String(value);
            try
            {
                return Encoding.UTF8.GetString(raw);
            }
            finally
            {
                Array.Clear(raw, 0, raw.Length);
            }
        }

        /// <summary>
        /// Unlike DecodeArg, this accepts "-" as an explicit empty payload.
        /// </summary>
        private static byte[] DecodeBytes(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "-")
            {
                return new byte[0];
            }

            return Convert.FromBase64String(value);
        }

        /// <summary>
        /// Base64 keeps "|" or line breaks in exception messages from breaking the reply format:
        /// "BAD_ARGUMENT" becomes "ERR|QkFEX0FSR1VNRU5U".
        /// </summary>
        private static string BuildError(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? "UNKNOWN");
            try
            {
                return "ERR|" + Convert.ToBase64String(bytes);
            }
            finally
            {
                Array.Clear(bytes, 0, bytes.Length);
            }
        }
    }
}
