/*
 * Checks licensing, the trial clock and the online update path. Licences are RSA signatures over a
 * fixed prefix and a machine code, checked by OnlineServices.ValidLicense against a given public
 * key. TrialState is driven with explicit times, so the one-day limit and a clock moved back are
 * tested without waiting. Server runs a local HttpListener for CheckUpdate, Download and Activate.
 * The last test starts a real shell process to see ApplyIfRequested wait for it and then copy this
 * program over the target.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using BilliardLicensing;
using Xunit;

namespace billiard.Tests
{
    public class LicensingTests
    {
        [Fact]
        public void LicenceIsValidOnlyForTheDeviceItWasSignedFor()
        {
            // A fresh key pair signs the licence text for one machine code, so only that code
            // under this public key should verify.
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                string device = LicenseProtocol.MachineCode("DISK-1"), other = LicenseProtocol.MachineCode("DISK-2");
                // The signed text is the fixed prefix line followed by the machine code, hashed
                // with SHA-256.
                string token = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes("OBLEDEX-LICENSE-1\n" + device), CryptoConfig.MapNameToOID("SHA256")));
                string key = rsa.ToXmlString(false);
                Assert.True(OnlineServices.ValidLicense(token, device, key));
                Assert.False(OnlineServices.ValidLicense(token, other, key));
                // Text that is not base64, and an empty token, give false rather than an
                // exception.
                Assert.False(OnlineServices.ValidLicense("not base64!", device, key));
                Assert.False(OnlineServices.ValidLicense("", device, key));
                // A valid token is refused under a different public key.
                Assert.False(OnlineServices.ValidLicense(token, device, RecoveryCrypto.PublicKey));
            }
        }

        [Fact]
        public void PastedWrongCodeIsRefusedAndTheTrialGoesOn()
        {
            TestHome.Ready();
            // A made-up activation code for this device is refused, and the trial keeps running.
            Assert.Throws<InvalidOperationException>(() => Licensing.Activate("AAAA" + Licensing.DeviceCode));
            Assert.True(Licensing.Check());
            // The status text still reports demo mode.
            Assert.StartsWith("دمو", Licensing.StatusText);
        }

        [Fact]
        public void TrialEndsAfterADayLocksOnAClockMovedBackAndRoundTrips()
        {
            var start = new DateTime(2026, 12, 1, 8, 0, 0, DateTimeKind.Utc);
            var trial = new TrialState { FirstUtc = start, LastUtc = start };
            // Up to 23 hours after the start the trial is still open; at 24 hours it has ended.
            Assert.True(trial.Advance(start.AddHours(23), start.AddHours(23)));
            Assert.False(trial.Advance(start.AddHours(24), start.AddHours(24)));
            // After the limit, an earlier pair of times still returns false and leaves LastUtc at
            // the 24-hour mark rather than moving it back.
            Assert.False(trial.Advance(start.AddHours(1), start.AddHours(2)));
            Assert.Equal(start.AddHours(24), trial.LastUtc);

            var moved = new TrialState { FirstUtc = start, LastUtc = start };
            // A first time four minutes behind the second is accepted; moving it back from 56 to
            // 54 minutes then returns false and locks the state.
            Assert.True(moved.Advance(start.AddMinutes(56), start.AddHours(1)));
            Assert.False(moved.Advance(start.AddMinutes(54), start.AddHours(1)));
            Assert.True(moved.Locked);

            // Serialize binds the state to a code: parsing with the same code restores both times
            // and the lock. Another code throws InvalidOperationException, and unreadable text
            // throws FormatException.
            var copy = TrialState.Parse(moved.Serialize("CODE-1"), "CODE-1");
            Assert.Equal(new object[] { moved.FirstUtc, moved.LastUtc, true }, new object[] { copy.FirstUtc, copy.LastUtc, copy.Locked });
            Assert.Throws<InvalidOperationException>(() => TrialState.Parse(moved.Serialize("CODE-1"), "CODE-2"));
            Assert.Throws<FormatException>(() => TrialState.Parse("garbage", "CODE-1"));
        }

        /// <summary>
        /// Serves the release record and its file on the address the test config names, and
        /// refuses activation, as the stand-in server does.
        /// </summary>
        static HttpListener Server(byte[] file, string record)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:18765/");
            listener.Start();
            // Requests are served on a background loop until GetContext throws, which ends the
            // loop once the using block disposes the listener.
            Task.Run(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    string path = context.Request.Url.AbsolutePath;
                    // The release record and the file are served by path; any other path gets an
                    // empty body.
                    byte[] body = path == "/release.json" ? Encoding.UTF8.GetBytes(record) : path == "/billiard.exe" ? file : new byte[0];
                    // Every POST is answered with 403, so activation always fails here; GETs get
                    // 200.
                    context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 403 : 200;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return listener;
        }

        [Fact]
        public void UpdateIsOfferedButAFileWithoutTheRightSizeHashOrSignatureIsRefused()
        {
            byte[] file = Encoding.ASCII.GetBytes("new program");
            // Lowercase hex SHA-256 of the file, the form the release record carries.
            string hash = string.Concat(SHA256.Create().ComputeHash(file).Select(b => b.ToString("x2")));
            string url = "http://127.0.0.1:18765/billiard.exe";
            using (Server(file, "{\"version\":\"9.0.0\",\"url\":\"" + url + "\",\"size\":" + file.Length + ",\"sha256\":\"" + hash + "\",\"signature\":\"\"}"))
            {
                // CheckUpdate reads the served record and must return its fields unchanged.
                var offered = OnlineServices.CheckUpdate().GetAwaiter().GetResult();
                Assert.Equal(new object[] { "9.0.0", url, (long)file.Length, hash }, new object[] { offered.version, offered.url, offered.size, offered.sha256 });
                // Each release differs from the served one in one way: a size one byte too large,
                // a hash of zeros that does not match the file, a zero-filled signature, or no
                // signature. Each must throw InvalidDataException.
                foreach (var release in new[]
                {
                    new ReleaseInfo { url = url, size = file.Length + 1, sha256 = hash, signature = "" },
                    new ReleaseInfo { url = url, size = file.Length, sha256 = new string('0', 64), signature = "" },
                    new ReleaseInfo { url = url, size = file.Length, sha256 = hash, signature = Convert.ToBase64String(new byte[256]) },
                    new ReleaseInfo { url = url, size = file.Length, sha256 = hash, signature = "" },
                })
                {
                    var error = Assert.ThrowsAny<Exception>(() => OnlineServices.Download(release).GetAwaiter().GetResult());
                    Assert.IsType<InvalidDataException>(error);
                }
                // Refused downloads leave no files in any billiard-update-* temp folder.
                Assert.Empty(Directory.GetDirectories(Path.GetTempPath(), "billiard-update-*").SelectMany(Directory.GetFiles));
                // Activate must surface the server's refusal as an exception.
                Assert.ThrowsAny<Exception>(() => OnlineServices.Activate("0123456789abcdef01234567", "CODE").GetAwaiter().GetResult());
            }
        }

        [Fact]
        public void ApplyUpdateReplacesTheTargetWithThisProgramOnceTheOldOneHasEnded()
        {
            // Without the apply flag as the first argument, nothing is applied and false comes
            // back.
            Assert.False(OnlineServices.ApplyIfRequested(new string[0]));
            Assert.False(OnlineServices.ApplyIfRequested(new[] { "--other", "x", "1" }));
            // A scratch folder holds the target file with known old content.
            string folder = Path.Combine(Path.GetTempPath(), "billiard-apply-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, "billiard.exe");
            File.WriteAllText(target, "old program");
            string display = Environment.GetEnvironmentVariable("DISPLAY");
            // The started copy has no display, so it ends at once instead of opening windows.
            Environment.SetEnvironmentVariable("DISPLAY", null);
            // The old program is not this process's child: a shell starts it, reaps it and prints its pid.
            using (var shell = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 2 & echo $!; wait'") { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // The first output line is the pid of the background sleep, which lives about two
                // seconds.
                string old = shell.StandardOutput.ReadLine();
                var waited = Stopwatch.StartNew();
                // ApplyIfRequested must wait for that pid to end before replacing the target,
                // which the 1.5 to 10 second elapsed range checks.
                try { Assert.True(OnlineServices.ApplyIfRequested(new[] { "--apply-obledex-update", target, old })); }
                finally { Environment.SetEnvironmentVariable("DISPLAY", display); }
                Assert.InRange(waited.ElapsedMilliseconds, 1500, 10000);
            }
            // The target now holds the exact bytes of the assembly that contains OnlineServices.
            Assert.Equal(File.ReadAllBytes(typeof(OnlineServices).Assembly.Location), File.ReadAllBytes(target));
        }
    }
}
