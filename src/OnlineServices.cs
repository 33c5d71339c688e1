using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace billiard
{
    /// <summary>
    /// Activation and updates over the online server named by appSettings "OnlineServer" in the
    /// program's config file. There is no built-in address: without one every call fails.
    /// </summary>
    static class OnlineServices
    {
        static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        static Uri Server(string path)
        {
            string server = ConfigurationManager.AppSettings["OnlineServer"];
            if (string.IsNullOrWhiteSpace(server)) throw new InvalidOperationException("آدرس سرور آنلاین تنظیم نشده است.");
            return new Uri(new Uri(server.TrimEnd('/') + "/"), path);
        }

        /// <summary>
        /// The one check of a base64 RSA-SHA256 signature: licences, update files and the support
        /// token of the admin reset.
        /// </summary>
        internal static bool Verify(byte[] data, string signature, string publicKeyXml)
        {
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicKeyXml);
                    // Mono's VerifyData throws for an empty signature, where Windows returns false.
                    byte[] signed = Convert.FromBase64String(signature ?? "");
                    return signed.Length > 0 && rsa.VerifyData(data, CryptoConfig.MapNameToOID("SHA256"), signed);
                }
            }
            catch (CryptographicException) { return false; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// A licence is a base64 RSA-SHA256 signature of "OBLEDEX-LICENSE-1\n" + the device code.
        /// </summary>
        internal static bool ValidLicense(string token, string deviceCode, string publicKeyXml)
        {
            return !string.IsNullOrWhiteSpace(token) && Verify(Encoding.UTF8.GetBytes("OBLEDEX-LICENSE-1\n" + deviceCode), token.Trim(), publicKeyXml);
        }

        internal static async Task<string> Activate(string id, string deviceCode)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "id", id }, { "device", deviceCode } });
            using (var response = await Client.PostAsync(Server("activate"), form))
            {
                response.EnsureSuccessStatusCode();
                return await response.Content.ReadAsStringAsync();
            }
        }

        internal static async Task<ReleaseInfo> CheckUpdate()
        {
            byte[] json = await Client.GetByteArrayAsync(Server("release.json"));
            using (var stream = new MemoryStream(json)) return (ReleaseInfo)new DataContractJsonSerializer(typeof(ReleaseInfo)).ReadObject(stream);
        }

        /// <summary>
        /// The file must match the record's size and SHA-256 and carry the vendor's signature;
        /// otherwise it is deleted and nothing is returned.
        /// </summary>
        internal static async Task<string> Download(ReleaseInfo release)
        {
            var url = new Uri(release.url);
            string folder = Path.Combine(Path.GetTempPath(), "billiard-update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, Path.GetFileName(url.LocalPath));
            byte[] data = await Client.GetByteArrayAsync(url);
            File.WriteAllBytes(file, data);
            string hash;
            using (var sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
            if (data.Length != release.size || !string.Equals(hash, (release.sha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase) || !Verify(data, release.signature, RecoveryCrypto.PublicKey))
            {
                File.Delete(file);
                throw new InvalidDataException("فایل آپدیت با اطلاعات نسخه یا امضای دیجیتال مطابقت ندارد.");
            }
            return file;
        }

        /// <summary>
        /// "--apply-obledex-update target pid", as UpdateForm starts the downloaded program: waits
        /// for the old process to end, copies this program over the target and starts it.
        /// </summary>
        internal static bool ApplyIfRequested(string[] args)
        {
            int pid;
            if (args.Length != 3 || args[0] != "--apply-obledex-update" || !int.TryParse(args[2], out pid)) return false;
            // Mono's WaitForExit returns at once for a process that is not this one's child.
            try { using (var old = Process.GetProcessById(pid)) while (!old.HasExited) System.Threading.Thread.Sleep(200); }
            catch (ArgumentException) { }
            File.Copy(Assembly.GetExecutingAssembly().Location, args[1], true);
            Process.Start(new ProcessStartInfo(args[1]) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(args[1])) });
            return true;
        }
    }
}
