/*
 * Fetches a signed release manifest over HTTPS, checks its RSA signature and every field it relies
 * on, then streams the installer to disk and checks that file before use. Latest downloads the
 * manifest and turns it into a Release through Verify. Download writes the bytes that Release
 * describes, and VerifyFile checks the written file against the same Release. Scratch creates a
 * uniquely named working folder and Cleanup removes it. NoLinks is shared by Scratch, VerifyFile
 * and Cleanup to refuse any path that passes through a reparse point.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DraviRa.Bootstrapper
{
    /// <summary>
    /// Values copied from a manifest that passed signature and field checks. In the shown code only
    /// Package.Verify creates one, and it sets every field once.
    /// </summary>
    internal sealed class Release
    {
        internal string Version;
        /// <summary>
        /// Always 64 lowercase hex characters, so it can be compared directly with the lowercase
        /// hash string built in VerifyFile.
        /// </summary>
        internal string Sha256;
        /// <summary>
        /// Null unless PublisherRequired is true. Unlike Sha256, both upper and lower case hex are
        /// accepted here.
        /// </summary>
        internal string CertificateSha256;
        internal Uri Url;
        /// <summary>
        /// Between 2 and MaximumBytes. Both the response Content-Length and the streamed total must
        /// equal it exactly.
        /// </summary>
        internal long Bytes;
        internal bool PublisherRequired;
    }

    internal static class ReleaseSignature
    {
        /// <summary>
        /// Returns false when the signature does not match. A malformed key instead makes
        /// FromXmlString throw.
        /// </summary>
        internal static bool Verify(byte[] payload, byte[] signature, string key)
        {
            // RSA with PKCS#1 v1.5 padding over the SHA-256 of the payload; the key is the public
            // half in .NET's RSA XML form.
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(key);
                return rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            }
        }
    }

    internal static class Package
    {
        /// <summary>
        /// 512 MiB, that is 536,870,912 bytes.
        /// </summary>
        internal const long MaximumBytes = 512L * 1024L * 1024L;

        /// <summary>
        /// Reads a text resource embedded in the running assembly and trims surrounding whitespace.
        /// An unknown name gives a null stream, which StreamReader rejects by throwing.
        /// </summary>
        internal static string Resource(string name)
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
            using (StreamReader reader = new StreamReader(stream)) return reader.ReadToEnd().Trim();
        }

        internal static JavaScriptSerializer Json()
        {
            // Each call returns a new serializer capped at 65,536 characters of JSON and 16 levels
            // of nesting.
            return new JavaScriptSerializer { MaxJsonLength = 64 * 1024, RecursionLimit = 16 };
        }

        /// <summary>
        /// A missing key and a non-string value both raise the same error. For example, "version":
        /// 4 is rejected even though the key exists.
        /// </summary>
        internal static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            if (!data.TryGetValue(key, out value) || !(value is string)) throw new InvalidDataException("The release information is incomplete.");
            return (string)value;
        }

        internal static Release Verify(byte[] envelopeBytes, Uri origin, string key, DateTime now)
        {
            // Rejects the raw envelope before any parsing. The limit matches the 65,536-byte cap
            // Latest passes to ReadBounded.
            if (envelopeBytes.Length > 65536) throw new InvalidDataException("The release information is too large.");
            Dictionary<string, object> envelope = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(envelopeBytes));
            byte[] payload = Convert.FromBase64String(Text(envelope, "payload"));
            byte[] signature = Convert.FromBase64String(Text(envelope, "signature"));
            // The decoded sizes are bounded before the more costly RSA check runs.
            if (payload.Length > 32768 || signature.Length > 1024) throw new InvalidDataException("Invalid release signature.");
            if (!ReleaseSignature.Verify(payload, signature, key)) throw new InvalidDataException("The release signature could not be verified.");
            // The payload is parsed only after its signature verifies, so every field read below
            // comes from signed bytes.
            Dictionary<string, object> release = Json().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(payload));
            string version = Text(release, "version");
            object schema;
            // The version must be three dot-separated numbers of at most 3, 3 and 5 digits.
            // "4.12.305" passes, while "4.12" and "1000.0.0" fail.
            if (!release.TryGetValue("schema", out schema) || Convert.ToInt32(schema) != 1 || Text(release, "product") != "DraviRa" || !Regex.IsMatch(version, @"\A\d{1,3}\.\d{1,3}\.\d{1,5}\z")) throw new InvalidDataException("This is not a supported DraviRa release.");
            Uri url = new Uri(Text(release, "url"), UriKind.Absolute);
            // The origin must be a bare https root, and the installer must share its scheme, host
            // and port. For version 4.12.305 the only accepted path and query is
            // "/downloads/DraviRa-Setup.exe?v=4.12.305".
            if (origin.Scheme != Uri.UriSchemeHttps || origin.UserInfo != String.Empty || origin.AbsolutePath != "/" || origin.Query != String.Empty || origin.Fragment != String.Empty || url.GetLeftPart(UriPartial.Authority) != origin.GetLeftPart(UriPartial.Authority) || url.UserInfo != String.Empty || url.Fragment != String.Empty || url.AbsolutePath != "/downloads/DraviRa-Setup.exe" || url.Query != "?v=" + version) throw new InvalidDataException("The release uses an unexpected download address.");
            object rawBytes;
            // The size must be a JSON integer, which the serializer yields as int or long. A
            // quoted size or a fractional one is rejected.
            if (!release.TryGetValue("bytes", out rawBytes) || !(rawBytes is int || rawBytes is long)) throw new InvalidDataException("The release size is invalid.");
            long bytes = Convert.ToInt64(rawBytes);
            string sha256 = Text(release, "sha256");
            // Only lowercase hex is accepted, so VerifyFile can compare hashes without folding
            // case.
            if (bytes < 2 || bytes > MaximumBytes || !Regex.IsMatch(sha256, @"\A[a-f0-9]{64}\z")) throw new InvalidDataException("The release size or checksum is invalid.");
            DateTime published, expires;
            // With now at 12:00 UTC, a publishedAt of 12:09 is accepted but 12:11 is not.
            // expiresAt must be later than now and no more than 367 days ahead. The now argument
            // is expected in UTC, which Latest supplies.
            if (!DateTime.TryParse(Text(release, "publishedAt"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out published) || !DateTime.TryParse(Text(release, "expiresAt"), System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out expires) || published.ToUniversalTime() > now.AddMinutes(10) || expires.ToUniversalTime() <= now || expires <= published || expires.ToUniversalTime() > now.AddDays(367)) throw new InvalidDataException("The release has expired or your Windows clock needs checking.");
            object publisher;
            bool required = false;
            string certificate = null;
            // The authenticode object must always be present. A certificate hash is read only when
            // required is true; otherwise CertificateSha256 stays null.
            if (release.TryGetValue("authenticode", out publisher))
            {
                Dictionary<string, object> policy = publisher as Dictionary<string, object>;
                object rawRequired;
                if (policy == null || !policy.TryGetValue("required", out rawRequired) || !(rawRequired is bool)) throw new InvalidDataException("The publisher policy is invalid.");
                required = (bool)rawRequired;
                if (required)
                {
                    certificate = Text(policy, "certificateSha256");
                    if (!Regex.IsMatch(certificate, @"\A[a-fA-F0-9]{64}\z")) throw new InvalidDataException("The publisher certificate is invalid.");
                }
            }
            else throw new InvalidDataException("The publisher policy is missing.");
            // Built only once every check above has passed, so a Release never holds unchecked
            // values.
            return new Release { Version = version, Url = url, Bytes = bytes, Sha256 = sha256, PublisherRequired = required, CertificateSha256 = certificate };
        }

        internal static HttpClient Client()
        {
            // With redirects off, a 3xx response reaches the OK status checks in Latest and
            // Download and fails there instead of being followed. With decompression off,
            // Content-Length counts the same bytes that Download streams.
            HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, AutomaticDecompression = System.Net.DecompressionMethods.None });
            client.Timeout = TimeSpan.FromMinutes(20);
            return client;
        }

        /// <summary>
        /// Collects the whole stream while enforcing a total cap. With a limit of 65536, exactly
        /// 65,536 bytes are returned and 65,537 throw before the extra chunk is written.
        /// </summary>
        internal static async Task<byte[]> ReadBounded(Stream stream, int limit, CancellationToken token)
        {
            using (MemoryStream writer = new MemoryStream())
            {
                byte[] buffer = new byte[8192]; int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                {
                    if (writer.Length + read > limit) throw new InvalidDataException("The release information is too large.");
                    writer.Write(buffer, 0, read);
                }
                return writer.ToArray();
            }
        }

        internal static async Task<Release> Latest(HttpClient client, Uri origin, string key, CancellationToken token)
        {
            // Verify later requires the origin path to be "/", so this resolves to
            // /downloads/dravira-release.json.
            using (HttpResponseMessage response = await client.GetAsync(new Uri(origin, "downloads/dravira-release.json"), HttpCompletionOption.ResponseHeadersRead, token))
            {
                // Any status other than 200 fails, including redirects, because the client never
                // follows them.
                if (response.StatusCode != System.Net.HttpStatusCode.OK) throw new IOException("Cannot check the latest release. Check your internet connection and retry.");
                using (Stream stream = await response.Content.ReadAsStreamAsync()) return Verify(await ReadBounded(stream, 65536, token), origin, key, DateTime.UtcNow);
            }
        }

        internal static async Task Download(HttpClient client, Release release, string file, Action<long,long> progress, CancellationToken token)
        {
            using (HttpResponseMessage response = await client.GetAsync(release.Url, HttpCompletionOption.ResponseHeadersRead, token))
            {
                // A response without Content-Length also fails, since a null length never equals
                // release.Bytes.
                if (response.StatusCode != System.Net.HttpStatusCode.OK || response.Content.Headers.ContentLength != release.Bytes) throw new IOException("The download changed or is unavailable. Retry to get the latest version.");
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (FileStream target = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                {
                    long total = 0; byte[] buffer = new byte[65536]; int read;
                    // The size check runs before each write, so no more than Bytes ever reach the
                    // disk. progress receives the running total and the expected size after each
                    // chunk.
                    while ((read = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0) { if (total + read > release.Bytes) throw new InvalidDataException("The download exceeded its verified size."); await target.WriteAsync(buffer, 0, read, token); total += read; progress(total, release.Bytes); }
                    // Catches a stream that ends early, for example 100 bytes received when 120
                    // were expected.
                    if (total != release.Bytes) throw new IOException("The download was interrupted. Check your connection and retry.");
                }
            }
        }

        internal static void VerifyFile(string file, Release release)
        {
            // Link checking happens before the file is sized or opened.
            NoLinks(file);
            if (new FileInfo(file).Length != release.Bytes) throw new InvalidDataException("The downloaded file size is incorrect.");
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 hash = SHA256.Create())
            {
                // A Windows executable begins with the bytes 77 and 90, the characters "MZ".
                if (stream.ReadByte() != 77 || stream.ReadByte() != 90) throw new InvalidDataException("The download is not a Windows application.");
                // The stream is rewound so the hash covers the entire file, including the two
                // bytes just read. The result is 64 lowercase hex characters with no dashes.
                stream.Position = 0; string actual = BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", String.Empty).ToLowerInvariant();
                if (actual != release.Sha256) throw new InvalidDataException("The download checksum failed. Nothing was installed.");
            }
            // Runs only when the manifest demanded it and only after the checksum has matched.
            if (release.PublisherRequired) PublisherTrust.Verify(file, release.CertificateSha256);
        }

        internal static void NoLinks(string file)
        {
            // Walks from the full path up to the root, where GetDirectoryName returns null and the
            // loop ends. Components that do not exist are skipped instead of failing.
            for (string node = Path.GetFullPath(file); !String.IsNullOrEmpty(node); node = Path.GetDirectoryName(node))
                if ((File.Exists(node) || Directory.Exists(node)) && (File.GetAttributes(node) & FileAttributes.ReparsePoint) != 0) throw new IOException("Choose a local folder without symbolic links.");
        }

        internal static string Scratch(string parent)
        {
            NoLinks(parent);
            // The "N" format gives 32 hex digits with no dashes. The folder is checked again after
            // it is created.
            string folder = Path.Combine(Path.GetFullPath(parent), "mellano-web-install-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(folder); NoLinks(folder); return folder;
        }

        internal static void Cleanup(string folder)
        {
            // Best effort: every exception is swallowed. Only the two known file names are
            // deleted, and the non-recursive Directory.Delete fails silently if anything else
            // remains. A detected link stops the process before any further deletion.
            try { NoLinks(folder); string file; foreach (string name in new string[]{"DraviRa-Setup.exe.part","DraviRa-Setup.exe"}) { file=Path.Combine(folder,name); NoLinks(file); if (File.Exists(file)) File.Delete(file); } Directory.Delete(folder,false); } catch { }
        }
    }
}
