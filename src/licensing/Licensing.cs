/*
 * Checks a license file against this machine and a stored hash, and records the outcome in the
 * shared config's LICENSED flag. StringCipher decrypts the Base64 key file with a passphrase into
 * eleven key=value lines. Three of those lines are compared against WMI and DNS readings of the
 * host. All eleven are then rejoined in a fixed order, hashed with SHA-256 and matched against
 * cm.LICENSE, and finally the expiry date is checked against today.
 */
using SyncAzureCloud.Core;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Security.Cryptography;
using System.Text;



namespace SyncAzureCloud.licensing
{
    public class Licensing
    {
        ConfigManager cm;

        public Licensing(ref ConfigManager cm)
        {
            this.cm = cm;
        }

        /// <summary>
        /// Reads AZURESYNC.key under cm.INSTALLATION_PATH. A file that decrypts to fewer than
        /// eleven lines makes the array indexing throw, and this method has no catch of its own.
        /// </summary>
        public void ValidateLicense()
        {
            cm.logger.log("DEBUG", "start ValidateLicense", 0);


            string currentLicensePath = cm.INSTALLATION_PATH + @"\AZURESYNC.key";
            // Lines are split on '\n' only, so a field ending in '\r' keeps that character. The
            // hash below uses the lines exactly as split.
            var licenseLinesPlainText = StringCipher.Decrypt(cm.OpenFileOneLine(currentLicensePath), "LICENSE_PASSPHRASE_PLACEHOLDER").Split('\n');
            string clientSignature = licenseLinesPlainText[0];
            string keyType = licenseLinesPlainText[1];
            string platform = licenseLinesPlainText[2];
            string macAddress = licenseLinesPlainText[3];
            string validUntil = licenseLinesPlainText[4];
            string os = licenseLinesPlainText[5];
            string cpuId = licenseLinesPlainText[6];
            string serialNumber = licenseLinesPlainText[7];
            string computerName = licenseLinesPlainText[8];
            string macAdddressBackup = licenseLinesPlainText[9];
            string ipAddress = licenseLinesPlainText[10];

            // The hash input uses a different order from the file, with ipAddress first and
            // platform last, and keeps each line whole, including its key= prefix. Changing this
            // order or the separator changes the hash.
            string licenceBuildHash = ipAddress + "\n" + macAddress + "\n" + cpuId + "\n" + macAdddressBackup + "\n" + keyType + "\n" + validUntil + "\n" + os + "\n" + clientSignature + "\n" + serialNumber + "\n" + computerName + "\n" + platform;
            string currentOS = GetOS();
            string currentCPU = GetCPU();
            string currentIP = GetIP();

            // Only the text after the first '=' of each line is compared, trimmed: computerName
            // against the OS caption, macAdddressBackup against the CPU id list, and ipAddress
            // against the host->address string. A line with no '=' makes [1] throw.
            if (computerName.Split('=')[1].Trim() == currentOS && macAdddressBackup.Split('=')[1].Trim() == currentCPU && ipAddress.Split('=')[1].Trim() == currentIP)
            {
                // GetSHA256 returns lowercase hex and the string comparison is case-sensitive, so
                // cm.LICENSE must be stored in lowercase.
                if (GetSHA256(licenceBuildHash) == cm.LICENSE)
                {

                    DateTime today = DateTime.Today;
                    string dueDateString = validUntil.Split('=')[1].Trim();
                    // The date must be written day first, as two-digit day, two-digit month and
                    // four-digit year separated by slashes; any other layout throws
                    // FormatException.
                    DateTime dueDate = DateTime.ParseExact(dueDateString, "dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);


                    // Both sides are midnight values, so the due date itself still counts as
                    // licensed.
                    if (dueDate >= today)
                    {
                        cm.LICENSED = true;
                        return;
                    }
                    else
                    {
                        cm.LICENSED = false;
                        cm.logger.log("ERROR", "The license expired on " + dueDateString + ".Please get a new license at https://licenses.example", 0);
                        return;
                    }



                }
                else
                {
                    cm.LICENSED = false;
                    cm.logger.log("ERROR", "Your ONLINE_KEY is not valid. Please get a valid ONLINE_KEY at https://licenses.example", 0);
                    return;
                }

            }
            else
            {
                cm.logger.log("ERROR", "This computer is not licensed", 0);

            }
        }

        public string GetSHA256(string str)
        {
            // Hashes the ASCII bytes of str, so any non-ASCII character becomes '?' before
            // hashing.
            SHA256 sha256 = SHA256.Create();
            ASCIIEncoding encoding = new ASCIIEncoding();
            byte[] stream = null;
            StringBuilder sb = new StringBuilder();
            stream = sha256.ComputeHash(encoding.GetBytes(str));
            // Each of the 32 hash bytes becomes two lowercase hex digits, giving a 64-character
            // string.
            for (int i = 0; i < stream.Length; i++) sb.AppendFormat("{0:x2}", stream[i]);
            return sb.ToString();
        }

        public string GetOS()
        {

            // Takes the Caption of the first Win32_OperatingSystem result and returns "Unknown"
            // when there is none.
            var name = (from x in new ManagementObjectSearcher("SELECT Caption FROM Win32_OperatingSystem").Get().Cast<ManagementObject>()
                        select x.GetPropertyValue("Caption")).FirstOrDefault();

            if (name == null)
            {
                return "Unknown";
            }
            else
            {
                return name.ToString();
            }
        }

        public string GetIP()
        {

            //Dns.GetHostName retrieves the DNS name of the Local Device in the Form a String variable. IPAddress is a C# class. 
            string strHostName = Dns.GetHostName();
            //Dns.GetHostByName takes parameter as a host and returns an object of IPHostEntry.
            var ip = Dns.GetHostByName(strHostName).AddressList[0].ToString();
            // Returns the host name, then "->", then the first resolved address, whichever address
            // family that happens to be.
            return strHostName + "->" + ip;
        }

        public string GetCPU()
        {
            var cpu = "";
            ManagementObjectSearcher mbs = new ManagementObjectSearcher("Select ProcessorID From Win32_processor");
            foreach (ManagementObject mo in mbs.Get())
            {
                // Every processor id is followed by a comma, so one CPU gives "ID," and two give
                // "ID1,ID2,". The license field has to match, trailing comma included.
                cpu += mo["ProcessorID"].ToString() + ",";
            }
            return cpu;

        }
    }



    internal class StringCipher
    {
        // This constant is used to determine the keysize of the encryption algorithm in bits.
        // We divide this by 8 within the code below to get the equivalent number of bytes.
        private const int Keysize = 256;

        // This constant determines the number of iterations for the password bytes generation function.
        private const int DerivationIterations = 1000;

        /// <summary>
        /// Derives a 32-byte key with Rfc2898DeriveBytes from the passphrase and the stored salt,
        /// then decrypts with Rijndael in CBC mode with a 256-bit block. That block size is why the
        /// IV is 32 bytes rather than AES's 16. A malformed Base64 string throws before the try
        /// block.
        /// </summary>
        public static string Decrypt(String cipherText, String passPhrase)
        {
            // Get the complete stream of bytes that represent:
            // [32 bytes of Salt] + [32 bytes of IV] + [n bytes of CipherText]
            var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
            // Get the saltbytes by extracting the first 32 bytes from the supplied cipherText bytes.
            var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
            // Get the IV bytes by extracting the next 32 bytes from the supplied cipherText bytes.
            var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
            // Get the actual cipher text bytes by removing the first 64 bytes from the cipherText string.
            var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

            using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
            {
                try
                {
                    var keyBytes = password.GetBytes(Keysize / 8);
                    using (var symmetricKey = new RijndaelManaged())
                    {
                        symmetricKey.BlockSize = Keysize;
                        symmetricKey.Mode = CipherMode.CBC;
                        symmetricKey.Padding = PaddingMode.PKCS7;
                        using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                        {
                            using (var memoryStream = new MemoryStream(cipherTextBytes))
                            {
                                using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                                {
                                    // Plaintext is never longer than its ciphertext, so a buffer
                                    // of ciphertext length is enough. Only decryptedByteCount
                                    // bytes are decoded as UTF-8.
                                    var plainTextBytes = new byte[cipherTextBytes.Length];
                                    var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                    memoryStream.Close();
                                    cryptoStream.Close();
                                    return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // Any failure during decryption, such as a wrong key or bad padding, returns
                    // null instead of throwing.
                    return null;
                }

            }

        }
    }
}
