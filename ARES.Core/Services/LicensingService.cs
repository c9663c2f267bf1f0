/*
 * Issues and checks hardware-bound license keys through one shared instance. A key carries a tier,
 * a random body and a four-hex-digit HMAC tag over those plus the customer name. Activation checks
 * the key, builds a fingerprint by hashing WMI and registry identifiers, and signs a certificate
 * over fingerprint, key and expiry ticks. It saves the certificate AES-CBC encrypted, under a key
 * derived from the fingerprint, to a per-user file and a machine-wide copy. ValidateLicense reads
 * the vault back, falls back to the legacy five-component fingerprint and re-binds on a legacy
 * match, then checks signature and expiry. The fingerprint and a valid certificate are cached per
 * instance.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Management;
using Microsoft.Win32;
using ARES.Core.Common;
using ARES.Core.Models;

namespace ARES.Core.Services
{
    /// <summary>
    /// Hardware-lock licensing engine for ARES Pro.
    /// Generates HMAC-signed serial keys, stores AES-256 encrypted license vaults in LocalApplicationData
    /// (with a duplicate in ProgramData), and validates them against a hardware fingerprint built from
    /// CPU, board, system UUID and machine GUID.
    /// </summary>
    public sealed class LicensingService
    {
        /// <summary>
        /// Lazy creates the shared instance on first access, but the constructor is public, so
        /// other instances can exist, each with its own caches.
        /// </summary>
        private static readonly Lazy<LicensingService> _instance = new(() => new LicensingService());
        public static LicensingService Instance => _instance.Value;

        /// <summary>
        /// The seed is the HMAC key for keys and certificates, is appended inside each
        /// certificate's signed text, and is mixed into the AES key, so changing it invalidates
        /// every issued key and every stored vault.
        /// </summary>
        private const string MasterSecretSeed = "REPLACE_WITH_LICENSE_SECRET_SEED";
        /// <summary>
        /// Set after a successful activation or validation; while it is set and IsValid is true,
        /// ValidateLicense returns it without reading the file or rechecking expiry.
        /// </summary>
        private LicenseCertificate? _cachedCertificate = null;
        /// <summary>
        /// Computed once per instance, so hardware changes during a run are not seen until a new
        /// instance computes it.
        /// </summary>
        private string? _cachedHwid = null;

        public LicensingService()
        {
        }

        /// <summary>
        /// Builds the hardware fingerprint (HWID) from WMI CPU ProcessorId, Motherboard SerialNumber, System UUID,
        /// and the Windows registry MachineGuid.
        /// </summary>
        public string GetMachineHwid()
        {
            // A cached value skips the WMI queries and registry read, which are slow.
            if (!string.IsNullOrEmpty(_cachedHwid)) return _cachedHwid;

            // GetWmiProperty and GetMachineGuid catch their own errors and return placeholder
            // text, so a missing component changes the hash input rather than throwing; only other
            // failures reach the fixed fallback below.
            try
            {
                // Hardware components (BIOS serial number is not included)
                string procId = GetWmiProperty("Win32_Processor", "ProcessorId");
                string boardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
                string uuid = GetWmiProperty("Win32_ComputerSystemProduct", "UUID");
                
                // Windows Machine Guid
                string machineGuid = GetMachineGuid();
                
                // Labels, order and separators are all part of the hash input; changing any of
                // them changes every fingerprint and orphans existing vaults, whose AES key is
                // derived from it.
                string rawSignature = $"CPU:{procId}|BOARD:{boardSerial}|UUID:{uuid}|GUID:{machineGuid}";
                
                using var sha256 = SHA256.Create();
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawSignature));
                // BitConverter yields "AB-CD-..." pairs; stripping the dashes leaves 64 uppercase
                // hex characters.
                string fullHash = BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                
                // Only the first 16 hex characters are kept, in four groups; a hash beginning
                // 1A2B3C4D5E6F7081 gives ARES-HWID-1A2B-3C4D-5E6F-7081.
                _cachedHwid = $"ARES-HWID-{fullHash.Substring(0, 4)}-{fullHash.Substring(4, 4)}-{fullHash.Substring(8, 4)}-{fullHash.Substring(12, 4)}";
            }
            catch
            {
                // The same constant is the failure result of GetLegacyMachineHwid, so both
                // fingerprints agree when both fail.
                _cachedHwid = "ARES-HWID-8F2B-9C1D-4A7E-5E01";
            }

            return _cachedHwid;
        }

        /// <summary>
        /// Computes the legacy 5-component HWID value matching older license certificate signatures.
        /// </summary>
        public string GetLegacyMachineHwid()
        {
            // Not cached, so every call repeats the four WMI queries and the registry read.
            try
            {
                string procId = GetWmiProperty("Win32_Processor", "ProcessorId");
                string boardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
                string uuid = GetWmiProperty("Win32_ComputerSystemProduct", "UUID");
                string biosSerial = GetWmiProperty("Win32_BIOS", "SerialNumber");
                string machineGuid = GetMachineGuid();

                // Differs from the current fingerprint only by the BIOS field between UUID and
                // GUID; it must stay byte-identical to reproduce the key older vaults were
                // encrypted under.
                string rawSignature = $"CPU:{procId}|BOARD:{boardSerial}|UUID:{uuid}|BIOS:{biosSerial}|GUID:{machineGuid}";

                using var sha256 = SHA256.Create();
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawSignature));
                string fullHash = BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                
                return $"ARES-HWID-{fullHash.Substring(0, 4)}-{fullHash.Substring(4, 4)}-{fullHash.Substring(8, 4)}-{fullHash.Substring(12, 4)}";
            }
            catch
            {
                return "ARES-HWID-8F2B-9C1D-4A7E-5E01";
            }
        }

        /// <summary>
        /// Generates a random license key signed for the given tier and customer.
        /// Format: ARES-{TIER}-{PAYLOAD}-{SIGNATURE}
        /// </summary>
        public string GenerateLicenseKey(string tier = "LIFE", string customerName = "OPERATOR")
        {
            // A null tier throws here; any value other than the three known tiers quietly becomes
            // LIFE.
            tier = tier.Trim().ToUpperInvariant();
            if (tier != "LIFE" && tier != "PRO1" && tier != "TRIAL")
                tier = "LIFE";

            // Generate a random key body, signed with tier and customer
            byte[] randomBytes = new byte[6];
            // Six random bytes give 12 hex characters, split into three groups of four for the key
            // body.
            RandomNumberGenerator.Fill(randomBytes);
            string randomHex = BitConverter.ToString(randomBytes).Replace("-", "").ToUpperInvariant();
            string part1 = randomHex.Substring(0, 4);
            string part2 = randomHex.Substring(4, 4);
            string part3 = randomHex.Substring(8, 4);

            // The customer name is signed but not embedded in the key, so validation must be given
            // the same name (after trim and upper-casing) or the key must have been made for
            // OPERATOR.
            string payload = $"ARES|{tier}|{part1}-{part2}-{part3}|{customerName.Trim().ToUpperInvariant()}";
            // Only the first four hex characters of the HMAC form the tag, which is the key's last
            // group.
            string signature = ComputeHmac(payload, MasterSecretSeed).Substring(0, 4).ToUpperInvariant();

            // Produces six dash-separated fields, e.g. ARES-PRO1-0A1B-2C3D-4E5F-9B7C, the exact
            // shape ValidateKeyFormat splits on.
            return $"ARES-{tier}-{part1}-{part2}-{part3}-{signature}";
        }

        /// <summary>
        /// Validates a license key format and checksum offline.
        /// </summary>
        public bool ValidateKeyFormat(string key, string customerName, out string tier)
        {
            // Assigned first so the out parameter is set on every return; after a signature
            // mismatch it still holds the parsed, unverified tier.
            tier = "UNKNOWN";
            if (string.IsNullOrWhiteSpace(key)) return false;

            key = key.Trim().ToUpperInvariant();
            // Exactly six fields are required, so extra dashes or a missing group fail the check.
            string[] parts = key.Split('-');
            if (parts.Length != 6 || parts[0] != "ARES") return false;

            tier = parts[1];
            if (tier != "LIFE" && tier != "PRO1" && tier != "TRIAL")
                return false;

            string extractedPayloadMid = $"{parts[2]}-{parts[3]}-{parts[4]}";
            string extractedSig = parts[5];

            // Validate against the provided customer name
            string expectedPayload = $"ARES|{tier}|{extractedPayloadMid}|{customerName.Trim().ToUpperInvariant()}";
            string expectedSig = ComputeHmac(expectedPayload, MasterSecretSeed).Substring(0, 4).ToUpperInvariant();
            
            // Both sides are uppercase hex, so ordinal equality is enough.
            if (extractedSig == expectedSig)
                return true;

            // Also allow default "OPERATOR" fallback if name mismatches
            string fallbackPayload = $"ARES|{tier}|{extractedPayloadMid}|OPERATOR";
            // A key generated with the default customer name therefore passes whatever name is
            // entered.
            string fallbackSig = ComputeHmac(fallbackPayload, MasterSecretSeed).Substring(0, 4).ToUpperInvariant();
            return extractedSig == fallbackSig;
        }

        /// <summary>
        /// Activation handler. Validates the serial, binds to HWID,
        /// and writes the encrypted vault file.
        /// </summary>
        public (bool Success, string Message) ActivateMachine(string key, string customerName)
        {
            if (string.IsNullOrWhiteSpace(key))
                return (false, "Please enter a valid ARES License Key.");

            // Upper-casing keeps the stored key in the form ValidateKeyFormat accepted and the
            // certificate signature covers.
            key = key.Trim().ToUpperInvariant();
            // A blank name becomes a fixed placeholder, which passes only for keys signed with
            // that name or with OPERATOR.
            customerName = string.IsNullOrWhiteSpace(customerName) ? "ARES COMPETITIVE OPERATOR" : customerName.Trim();

            if (!ValidateKeyFormat(key, customerName, out var tier))
            {
                return (false, "Invalid License Key format or cryptographic signature checksum mismatch.");
            }

            var hwid = GetMachineHwid();

            DateTime issueDate = DateTime.UtcNow;
            // LIFE uses DateTime.MaxValue so the UTC expiry check can never trip; PRO1 adds one
            // year and TRIAL seven days to the UTC activation time.
            DateTime expDate = tier switch
            {
                "LIFE" => DateTime.MaxValue,
                "PRO1" => issueDate.AddYears(1),
                "TRIAL" => issueDate.AddDays(7), // 7-day grace trial
                _ => DateTime.MaxValue
            };

            string licenseTierName = tier switch
            {
                "LIFE" => "ARES ESPORTS LATENCY GOVERNOR (LIFETIME PRO)",
                "PRO1" => "ARES ESPORTS LATENCY GOVERNOR (ANNUAL COMPETITIVE)",
                "TRIAL" => "ARES ESPORTS LATENCY GOVERNOR (7-DAY ESPORTS TRIAL)",
                _ => "ARES ESPORTS PRO"
            };

            // ValidateLicense rebuilds this exact string (hwid, key, expiry ticks, seed, in this
            // order) when migrating and verifying, so all those places must change together.
            string cryptoSig = ComputeHmac($"{hwid}|{key}|{expDate.Ticks}|{MasterSecretSeed}", MasterSecretSeed);

            var cert = new LicenseCertificate
            {
                MachineHwid = hwid,
                LicenseKey = key,
                LicenseTier = licenseTierName,
                LicenseStatus = "AUTHENTICATED // HARDWARE-BOUND VALIDATED",
                IssuedTo = customerName,
                CryptographicSignature = cryptoSig,
                ActivationDate = issueDate,
                ExpirationDate = expDate,
                IsValid = true
            };

            // Directory or file write errors from the primary vault surface here as a failed
            // activation, and the certificate is not cached.
            try
            {
                SaveEncryptedVault(cert, hwid);
                // Caching only after a successful save means later checks in this instance reflect
                // a certificate that exists on disk.
                _cachedCertificate = cert;
                return (true, $"License successfully activated and bound to hardware profile [{hwid}]!");
            }
            catch (Exception ex)
            {
                return (false, "Failed to write cryptographic license vault: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns true if the PC is currently activated and hardware-locked.
        /// </summary>
        public bool IsActivated()
        {
            // The first call runs a full file validation; later calls usually hit the cached
            // certificate.
            return ValidateLicense() != null;
        }

        /// <summary>
        /// Reads and decrypts the license vault, verifying the hardware binding and signature.
        /// </summary>
        public LicenseCertificate? ValidateLicense()
        {
            // A cached certificate is returned without rechecking expiry, so a PRO1 or TRIAL
            // license stays accepted for the life of the instance.
            if (_cachedCertificate != null && _cachedCertificate.IsValid) return _cachedCertificate;

            string hwid = GetMachineHwid();
            string filePath = GetVaultPath();
            
            // When the per-user vault is missing, the machine-wide copy is restored; if that copy
            // fails, the read below throws and the outer catch returns null.
            if (!File.Exists(filePath))
            {
                string publicPath = GetFallbackVaultPath();
                if (File.Exists(publicPath))
                {
                    try { File.Copy(publicPath, filePath, true); } catch { }
                }
                else
                {
                    return null;
                }
            }

            try
            {
                byte[] encryptedPayload = File.ReadAllBytes(filePath);
                LicenseCertificate? cert = null;

                try
                {
                    // A vault encrypted under another fingerprint normally fails PKCS7 padding or
                    // JSON parsing here, which sends control to the legacy path.
                    cert = JsonSerializer.Deserialize<LicenseCertificate>(DecryptData(encryptedPayload, hwid));
                }
                catch
                {
                    // Fallback: check under legacy 5-component HWID
                    string legacyHwid = GetLegacyMachineHwid();
                    // If legacy decryption also fails, the exception reaches the outer catch and
                    // the result is null.
                    cert = JsonSerializer.Deserialize<LicenseCertificate>(DecryptData(encryptedPayload, legacyHwid));
                    if (cert != null)
                    {
                        // Migrate legacy license to the current HWID
                        cert.MachineHwid = hwid;
                        string updatedPayloadToSign = $"{hwid}|{cert.LicenseKey}|{cert.ExpirationDate.Ticks}|{MasterSecretSeed}";
                        cert.CryptographicSignature = ComputeHmac(updatedPayloadToSign, MasterSecretSeed);
                        SaveEncryptedVault(cert, hwid);
                    }
                }

                // Deserialize yields null for a JSON null payload.
                if (cert == null) return null;
                
                // Verify hardware binding strictly
                if (!string.Equals(cert.MachineHwid, hwid, StringComparison.OrdinalIgnoreCase))
                {
                    // Covers a vault that decrypts with the current key but still records the
                    // legacy fingerprint; it is re-bound and saved the same way.
                    string legacyHwid = GetLegacyMachineHwid();
                    if (string.Equals(cert.MachineHwid, legacyHwid, StringComparison.OrdinalIgnoreCase))
                    {
                        // Match legacy HWID! Rebind and save.
                        cert.MachineHwid = hwid;
                        string updatedPayloadToSign = $"{hwid}|{cert.LicenseKey}|{cert.ExpirationDate.Ticks}|{MasterSecretSeed}";
                        cert.CryptographicSignature = ComputeHmac(updatedPayloadToSign, MasterSecretSeed);
                        SaveEncryptedVault(cert, hwid);
                    }
                    else
                    {
                        return null; // Hardware HWID changed or mismatched
                    }
                }

                // Verify cryptographic signature
                string payloadToVerify = $"{cert.MachineHwid}|{cert.LicenseKey}|{cert.ExpirationDate.Ticks}|{MasterSecretSeed}";
                // For a certificate just migrated, this recomputation matches the signature
                // written a moment earlier.
                string computedSig = ComputeHmac(payloadToVerify, MasterSecretSeed);
                // The comparison ignores case, although ComputeHmac always emits uppercase.
                if (!string.Equals(cert.CryptographicSignature, computedSig, StringComparison.OrdinalIgnoreCase))
                {
                    return null; // Tampered license file
                }

                // Check expiration
                if (DateTime.UtcNow > cert.ExpirationDate)
                {
                    // These changes stay on a local object that is neither returned nor saved, so
                    // callers see only null.
                    cert.IsValid = false;
                    cert.LicenseStatus = "EXPIRED // RENEWAL REQUIRED";
                    return null;
                }

                cert.IsValid = true;
                // Caching here lets IsActivated and GetActiveLicense skip the file on later calls.
                _cachedCertificate = cert;
                return cert;
            }
            catch { return null; }
        }

        /// <summary>
        /// Fetches active validated license, or returns unactivated default certificate.
        /// </summary>
        public LicenseCertificate GetActiveLicense()
        {
            // Never returns null: a failed validation yields the placeholder certificate below.
            var validated = ValidateLicense();
            if (validated != null) return validated;

            // Placeholder with IsValid false and ExpirationDate at DateTime.MinValue; it is not
            // saved or cached.
            return new LicenseCertificate
            {
                MachineHwid = GetMachineHwid(),
                LicenseKey = "UNLICENSED",
                LicenseTier = "ARES UNLICENSED COCKPIT",
                LicenseStatus = "UNACTIVATED // HARDWARE BINDING REQUIRED",
                IssuedTo = "UNREGISTERED USER",
                CryptographicSignature = string.Empty,
                ExpirationDate = DateTime.MinValue,
                IsValid = false
            };
        }

        private void SaveEncryptedVault(LicenseCertificate cert, string hwid)
        {
            // The same serialized form is what ValidateLicense deserializes, so property names in
            // the model define the vault format.
            string json = JsonSerializer.Serialize(cert, new JsonSerializerOptions { WriteIndented = false });
            // Encrypted once, so both locations receive identical bytes with the same IV.
            byte[] encrypted = EncryptData(json, hwid);
            
            // Save to LocalApplicationData
            string filePath = GetVaultPath();
            string dir = Path.GetDirectoryName(filePath)!;
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            // Failures here propagate: ActivateMachine reports them, and ValidateLicense's outer
            // catch turns them into null.
            File.WriteAllBytes(filePath, encrypted);

            // Save a duplicate to CommonApplicationData
            try
            {
                // The machine-wide copy is best effort; errors such as denied write access are
                // ignored.
                string publicPath = GetFallbackVaultPath();
                string publicDir = Path.GetDirectoryName(publicPath)!;
                if (!Directory.Exists(publicDir))
                {
                    Directory.CreateDirectory(publicDir);
                }
                File.WriteAllBytes(publicPath, encrypted);
            }
            catch { }
        }

        private static string GetVaultPath()
        {
            // Per-user location, read first by ValidateLicense.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ARES", "license.vault");
        }

        private static string GetFallbackVaultPath()
        {
            // Machine-wide location, used only to restore a missing per-user vault.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ARES", "license.vault");
        }

        // ── AES-256-CBC Crypto Helpers ──

        private static byte[] EncryptData(string plainText, string hwid)
        {
            using var sha256 = SHA256.Create();
            // SHA-256 of fingerprint plus seed gives exactly 32 bytes, an AES-256 key, so only the
            // same fingerprint decrypts the vault.
            byte[] key = sha256.ComputeHash(Encoding.UTF8.GetBytes(hwid + MasterSecretSeed));
            byte[] iv = new byte[16];
            // A fresh random IV on each save means re-saving the same certificate produces
            // different bytes.
            RandomNumberGenerator.Fill(iv);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var encryptor = aes.CreateEncryptor();
            byte[] dataBytes = Encoding.UTF8.GetBytes(plainText);
            byte[] cipherBytes = encryptor.TransformFinalBlock(dataBytes, 0, dataBytes.Length);

            // Layout is 16 IV bytes followed by ciphertext; DecryptData splits at the same offset.
            byte[] finalPayload = new byte[iv.Length + cipherBytes.Length];
            Buffer.BlockCopy(iv, 0, finalPayload, 0, iv.Length);
            Buffer.BlockCopy(cipherBytes, 0, finalPayload, iv.Length, cipherBytes.Length);
            return finalPayload;
        }

        private static string DecryptData(byte[] cipherData, string hwid)
        {
            // Needs the 16-byte IV plus ciphertext; valid CBC ciphertext is a multiple of 16
            // bytes, so other lengths that pass this check still fail in TransformFinalBlock.
            if (cipherData.Length < 17) throw new InvalidDataException("Vault data too short.");

            using var sha256 = SHA256.Create();
            byte[] key = sha256.ComputeHash(Encoding.UTF8.GetBytes(hwid + MasterSecretSeed));

            byte[] iv = new byte[16];
            Buffer.BlockCopy(cipherData, 0, iv, 0, 16);
            int cipherLen = cipherData.Length - 16;
            byte[] cipherBytes = new byte[cipherLen];
            Buffer.BlockCopy(cipherData, 16, cipherBytes, 0, cipherLen);

            using var aes = Aes.Create();
            aes.Key = key;
            aes.IV = iv;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;

            using var decryptor = aes.CreateDecryptor();
            // A wrong fingerprint or corrupted bytes surface as an exception, which
            // ValidateLicense uses to decide on the legacy fallback.
            byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);
            return Encoding.UTF8.GetString(plainBytes);
        }

        private static string ComputeHmac(string data, string key)
        {
            // Returns all 64 uppercase hex characters; key tags take the first four, certificate
            // signatures keep all of them.
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key));
            byte[] hash = hmac.ComputeHash(Encoding.UTF8.GetBytes(data));
            return BitConverter.ToString(hash).Replace("-", "").ToUpperInvariant();
        }

        private static string GetWmiProperty(string table, string prop)
        {
            try
            {
                // The query text is built from the arguments, which callers pass as fixed class
                // and property names.
                using var searcher = new ManagementObjectSearcher($"SELECT {prop} FROM {table}");
                foreach (var obj in searcher.Get())
                {
                    string? val = obj[prop]?.ToString();
                    // The first non-blank value wins, so on machines with several processors or
                    // boards only the first instance counts.
                    if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                }
            }
            catch { }
            // A fixed placeholder on failure or no value keeps the fingerprint deterministic on
            // that machine.
            return "UNKNOWN_HW";
        }

        private static string GetMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or value yields null through the null-conditional chain and falls
                // through to the placeholder.
                string? guid = key?.GetValue("MachineGuid")?.ToString();
                if (!string.IsNullOrWhiteSpace(guid)) return guid.Trim();
            }
            catch { }
            return "DEFAULT_GUID";
        }
    }
}
