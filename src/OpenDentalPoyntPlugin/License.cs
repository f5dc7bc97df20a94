/*
 * Reads, stores, checks and renews a license that is tied to this machine's hardware. The stored
 * text is URL-safe Base64 of a 16-byte IV followed by Rijndael ciphertext in CFB mode with 128-bit
 * blocks. The key is the SHA-256 hash of the identity from GetUniqueId, so decryption depends on
 * that identity. Get loads the text through Load and decrypts it. LoadOrRenew turns the result
 * into a LicenseStatus: it renews an expired license and, when more than 12 hours have passed
 * since the last check, asks the server again. The encrypted text lives in the ProgramSettings key
 * "globalLicense", which Save, Load, Check and LoadOrRenew all write.
 */
using log4net;
using MoolahPaymentBridge;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OpenDentalPoyntPlugin
{
    public class License
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Builds the identity as processor ID, C: volume serial and baseboard serial joined by
        /// "|", in the form "A|B|C". When WMI returns several processors or baseboards, the loops
        /// keep the last value. Any WMI failure is logged and the method returns "", which Decrypt
        /// treats as having no identity.
        /// </summary>
        public static string GetUniqueId()
        {
            try
            {
                log.Debug("Getting unique id");
                var cpu_searcher =
                    new ManagementObjectSearcher("Select ProcessorId From Win32_processor");
                ManagementObjectCollection cpu_collection = cpu_searcher.Get();
                var processorId = "";
                foreach (ManagementObject mo in cpu_collection)
                {
                    processorId = mo["ProcessorId"].ToString();
                }

                ManagementObject managementObject =
                    new ManagementObject("win32_logicaldisk.deviceid=\"c:\"");
                managementObject.Get();

                var volumeSerialNumber = managementObject["VolumeSerialNumber"].ToString();

                var motherboardSearcher =
                    new ManagementObjectSearcher("SELECT * FROM Win32_BaseBoard");

                var motherboardCollection = motherboardSearcher.Get();

                var motherboardSerial = "";
                foreach (ManagementObject motherboard in motherboardCollection)
                {
                    motherboardSerial = (string)motherboard["SerialNumber"];
                }

                var uniqueID = processorId + "|" + volumeSerialNumber + "|" + motherboardSerial;
                log.Debug("Unique id: " + uniqueID);
                return uniqueID;
            }
            catch (Exception e)
            {
                log.Fatal("failed to get unique id: " +
                    e.Message + " " + e.InnerException?.Message);
            }
            return "";
        }

        /// <summary>
        /// Expects the URL-safe Base64 form, where "-" and "_" stand for "+" and "/". When the
        /// identity is missing, decryption throws or the JSON does not parse, it returns an empty
        /// LicenseData (active false, default dates) rather than null, so callers treat it as not
        /// valid.
        /// </summary>
        public static LicenseData Decrypt(string license)
        {
            RijndaelManaged crypto = new RijndaelManaged
            {
                Mode = CipherMode.CFB,
                BlockSize = 128,
                KeySize = 128,
                FeedbackSize = 128,
                Padding = PaddingMode.None
            };

            var uniqueId = GetUniqueId();

            if (uniqueId == "")
            {
                return new LicenseData();
            }

            var cipherText = Convert.FromBase64String(license.Replace("-", "+").Replace("_", "/"));
            var hashMaker = new SHA256Managed();
            // The key is the 32-byte SHA-256 digest of the identity string. A different identity
            // gives a different key, so decryption yields bytes that do not parse as the license
            // JSON.
            var key = hashMaker.ComputeHash(Encoding.UTF8.GetBytes(uniqueId));

            // The first 16 bytes, one 128-bit block, are the IV; the rest is ciphertext.
            var iv = cipherText.Take(16).ToArray();
            var encryptedData = cipherText.Skip(16).ToArray();

            int numPadded;
            // Padding is off, so the input is zero-filled up to a multiple of crypto.BlockSize
            // (passed as 128). numPadded records how many bytes to strip after decryption.
            encryptedData = PadBytes(encryptedData, crypto.BlockSize, out numPadded);

            var paddedPlainData = new byte[encryptedData.Length];

            try
            {
                crypto.Key = key;
                crypto.IV = iv;

                var decryptor = crypto.CreateDecryptor(crypto.Key, crypto.IV);
                using (var ms = new System.IO.MemoryStream(encryptedData))
                {
                    using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        cs.Read(paddedPlainData, 0, encryptedData.Length);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return new LicenseData();
            }

            var plainText = UnpadBytes(paddedPlainData, numPadded);

            var data = new LicenseData();
            var json = Encoding.UTF8.GetString(plainText);

            try
            {
                data = JsonConvert.DeserializeObject<LicenseData>(json);
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                return new LicenseData();
            }

            return data;
        }

        /// <summary>
        /// Returns null only when no license text is stored; a stored license that cannot be
        /// decrypted comes back as an empty LicenseData.
        /// </summary>
        public static LicenseData Get()
        {
            var license = Load();
            if (license == "")
            {
                return null;
            }
            return Decrypt(license);
        }

        /// <summary>
        /// A license counts as expired once its expiry is at or before the current local time, so
        /// an expiry exactly equal to now is expired.
        /// </summary>
        public static Boolean Expired(LicenseData license)
        {
            if (DateTime.Compare(license.expires, DateTime.Now) > 0)
            {
                return false;
            }

            return true;
        }

        public static async Task<String> Activate(TextBox logbox, string fingerprint)
        {
            log.Debug("Activating license");
            Api api = new Api(logbox);
            return await api.ActivateLicense(fingerprint);
        }

        /// <summary>
        /// A negative answer clears "globalLicense". The next Load then finds it empty and falls
        /// back to the per-user setting.
        /// </summary>
        public static async Task<bool> Check(LicenseData license)
        {
            Api api = new Api(null);
            var checkVal = await api.CheckLicense(license.fingerprint);
            if (!checkVal)
            {
                Save("");
            }
            return checkVal;
        }

        /// <summary>
        /// Tests run in order: no license, deactivated flag, expiry, then validity. Each branch
        /// returns a status, and valid stays false unless a branch sets it.
        /// </summary>
        public static async Task<LicenseStatus> LoadOrRenew()
        {
            LicenseStatus output = new LicenseStatus();
            output.valid = false;

            var license = Get();

            if (license == null)
            {
                log.Debug("No license set");
                output.status = "No license, click to activate";
                return output;
            }

            if (!license.active)
            {
                log.Debug("License deactivated");
                output.status = "License is deactivated, contact support";
                return output;
            }

            if (Expired(license))
            {
                log.Debug("License expired, renewing");
                // The renewed text is saved even when it decrypts to an inactive or empty license,
                // and it replaces the expired one.
                var licenseEncrypted = await License.Renew(license);
                license = Decrypt(licenseEncrypted);
                License.Save(licenseEncrypted);

                // Valid checks the renewed license's active flag and new expiry, so a renewal that
                // still carries a past expiry gets the deactivated message.
                if (Valid(license))
                {
                    log.Debug("license renewed");
                    output.valid = true;
                    output.status = "License is active";
                    return output;
                }
                else
                {
                    log.Debug("License was deactivated");
                    output.status = "License is deactivated, contact support";
                    return output;
                }
            }

            if (Valid(license))
            {
                var lastCheckTime = ProgramSettings.GetDateTime("lastLicenseCheck");
                log.Debug("Last license check: " + lastCheckTime);
                // For example, a last check 13 hours ago gives 13 > 12 and a server check, while
                // 11 hours ago skips it.
                if ((DateTime.Now - lastCheckTime).TotalHours > 12)
                {
                    log.Debug("Checking license status on server.");
                    // The timestamp is saved before the server call, so the next check waits
                    // another 12 hours whatever this call returns.
                    ProgramSettings.Save("lastLicenseCheck", DateTime.Now);

                    var checkVal = await License.Check(license);
                    if (!checkVal)
                    {
                        log.Debug("License has been deactivated");
                        output.valid = false;
                        output.status = "License has been deactivated";
                        return output;
                    }
                }
                log.Debug("License is active and valid");
                output.valid = true;
                output.status = "License is active";
                return output;
            }

            log.Debug("Invalid license");
            output.status = "License is invalid, contact support";
            return output;
        }

        public static async Task<String> Renew(LicenseData license)
        {
            Api api = new Api(null);
            return await api.RenewLicense(license.fingerprint);
        }

        /// <summary>
        /// A null license is invalid; otherwise it needs both the active flag and an expiry still
        /// in the future.
        /// </summary>
        public static Boolean Valid(LicenseData license)
        {
            if (license != null)
            {
                if (license.active && !Expired(license))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The machine-wide "globalLicense" setting wins when it is non-empty. Otherwise the
        /// per-user setting is read and copied into "globalLicense" so later loads find it there.
        /// When both are empty, "" is saved and returned, and Get reports no license.
        /// </summary>
        public static String Load()
        {
            var globalLicense = ProgramSettings.GetString("globalLicense");
            log.Debug("global setting: " + globalLicense);
            if (!globalLicense.Equals(""))
            {
                return globalLicense;
            }
            var userLicense = Properties.OpenDentalPoyntPlugin.Default.license;
            log.Debug("user setting: " + userLicense);
            License.Save(userLicense);
            return userLicense;
        }

        public static void Save(String license)
        {
            log.Debug("Saving encrypted license...");
            ProgramSettings.Save("globalLicense", license);
        }

        /// <summary>
        /// Returns null without touching any files when no license is stored. Otherwise it rebuilds
        /// the upload folder under the roaming AppData Moolah\Logs folder, asks the manager for
        /// each log file the bridge server lists, copies in the local bridge log, and POSTs every
        /// file in the folder. A failure in one phase is logged and the next phase still runs. The
        /// count reports only files posted without an exception.
        /// </summary>
        public static async Task<String> UploadLogs(
          MoolahPaymentBridgeServer server,
          MoolahPaymentBridgeManager manager)
        {
            log.Info("Called upload logs");

            var license = License.Get();
            if (license != null)
            {
                var logLocation = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\Moolah\\Logs";
                log.Debug("Copying log files");
                if (System.IO.Directory.Exists(logLocation + "\\upload"))
                {
                    // Deleting and recreating the folder leaves only files placed there during
                    // this run.
                    System.IO.Directory.Delete(logLocation + "\\upload", true);
                }
                System.IO.Directory.CreateDirectory(logLocation + "\\upload");
                try
                {
                    var logFiles = await manager.GetLogFiles(server);

                    foreach (var logFile in logFiles)
                    {
                        await manager.GetLogFile(server, int.Parse(logFile.id));
                    }
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                }

                try
                {
                    System.IO.File.Copy(logLocation + "\\moolah_payment_bridge.log", logLocation + "\\upload\\moolah_payment_bridge.log");
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                }

                log.Info("Sending log files");
                var uploadFiles = System.IO.Directory.EnumerateFiles(logLocation + "\\upload");
                var count = 0;
                foreach (var logFile in uploadFiles)
                {
                    try
                    {
                        using (var stream = System.IO.File.Open(logFile, System.IO.FileMode.Open))
                        {
                            using WebClient client = new WebClient();
                            var token = "UPLOAD_TOKEN_PLACEHOLDER";
                            var url = Api.host + "files" + "?token=" + token;
                            // The tags carry the license's customer and fingerprint, separated by
                            // a comma.
                            url = url + "&tags=" + license.customer + "," + license.fingerprint;
                            log.Debug("uploading to: " + Api.host + "files");
                            using System.IO.Stream rStream = client.OpenWrite(url, "POST");
                            stream.CopyTo(rStream);
                            rStream.Close();
                        }
                        log.Info("logfile sent: " + logFile);
                        count++;
                    }
                    catch (Exception e)
                    {
                        log.Debug("failed to upload: " + logFile + " - " + e.Message);
                    }
                }

                return "Your customer number is " + license.customer + ".  Uploaded " + count + " files";
            }
            return null;
        }

        /// <summary>
        /// Appends zero bytes up to the next multiple of blockSize, treated as a byte count. For
        /// example, 200 bytes with blockSize 128 gives 200 % 128 = 72, numPadded = 56 and a
        /// 256-byte result. A length that is already a multiple returns the same array with
        /// numPadded 0.
        /// </summary>
        private static byte[] PadBytes(byte[] encryptedBytes, int blockSize, out int numPadded)
        {
            numPadded = 0;
            var rem = encryptedBytes.Length % blockSize;
            if (rem != 0)
            {
                numPadded = blockSize - rem;

                var padding = new byte[numPadded];
                for (var i = 0; i < padding.Length; i++)
                {
                    padding[i] = 0;
                }

                return encryptedBytes.Concat(padding).ToArray();
            }

            return encryptedBytes;
        }

        /// <summary>
        /// Drops the last numPadded bytes, which come from the zero fill. For example, 256 bytes
        /// with numPadded 56 gives back a 200-byte plaintext.
        /// </summary>
        private static byte[] UnpadBytes(byte[] decryptedBytes, int numPadded)
        {
            if (numPadded != 0)
            {
                var unpadded = new byte[decryptedBytes.Length - numPadded];
                Array.Copy(decryptedBytes, unpadded, unpadded.Length);
                return unpadded;
            }
            return decryptedBytes;
        }
    }
}
