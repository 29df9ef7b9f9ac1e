/*
 * Checks a signed release feed over HTTPS, stages a newer executable beside the running one and
 * swaps it in through a helper process. UpdateFeed.Find downloads an envelope and checks its RSA
 * SHA-256 signature with a key from an embedded resource. UpdateInstaller.Stage then downloads the
 * package into a .MailPopup-update-<guid> folder, checks it, and copies the current executable
 * there as the helper. StartHelper re-verifies the stage and launches the helper. The helper waits
 * for the old process, swaps the executable while keeping a backup, and starts the new one, which
 * signals a named event through Started. On failure the backup is restored, or the old executable
 * is relaunched.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

/// <summary>
/// SignedManifest keeps the raw envelope bytes, so a staged copy can be verified again later
/// against the feed key.
/// </summary>
internal sealed class Release {
    public readonly Version Version;
    public readonly Uri Url;
    public readonly string Hash;
    public readonly long Size;
    public readonly byte[] SignedManifest;
    public Release(Version version, Uri url, string hash, long size, byte[] signedManifest) {
        Version = version; Url = url; Hash = hash; Size = size; SignedManifest = signedManifest;
    }
    /// <summary>
    /// Only version and hash are compared; URL and size are ignored.
    /// </summary>
    internal bool Matches(Release other) {
        return other != null && Version == other.Version && string.Equals(Hash, other.Hash, StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// Size is checked before the costlier SHA-256. The file's embedded version and product name
    /// must then also match, and every mismatch raises the same InvalidDataException.
    /// </summary>
    public void CheckFile(string path) {
        if (new FileInfo(path).Length != Size ||
            !string.Equals(Hash, HashFile(path), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(L.T("UpdateInvalid"));
        FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
        Version actual = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        if (info.ProductName != "MailPopup" || actual != Version) throw new InvalidDataException(L.T("UpdateInvalid"));
    }
    internal static string HashFile(string path) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream stream = File.OpenRead(path)) return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
    }
    /// <summary>
    /// Accepts exactly 64 hex digits in either case.
    /// </summary>
    internal static bool IsHash(string value) { return value != null && value.Length == 64 && Array.TrueForAll(value.ToCharArray(), Uri.IsHexDigit); }
}
internal sealed class StagedMailUpdate {
    public readonly string Id;
    public readonly Release Release;
    public StagedMailUpdate(string id, Release release) { Id = id; Release = release; }
}
internal sealed class UpdateFeed {
    /// <summary>
    /// JSON envelope with two Base64 fields: payload holds the inner release JSON, and signature is
    /// computed over those payload bytes.
    /// </summary>
    [DataContract] sealed class SignedManifest {
        [DataMember(Name = "payload", IsRequired = true)] public string Payload { get; set; }
        [DataMember(Name = "signature", IsRequired = true)] public string Signature { get; set; }
    }
    [DataContract] sealed class ReleaseManifest {
        [DataMember(Name = "product", IsRequired = true)] public string Product { get; set; }
        [DataMember(Name = "version", IsRequired = true)] public string Version { get; set; }
        [DataMember(Name = "url", IsRequired = true)] public string Url { get; set; }
        [DataMember(Name = "sha256", IsRequired = true)] public string Sha256 { get; set; }
        [DataMember(Name = "size", IsRequired = true)] public long Size { get; set; }
    }
    internal static string Display(Version version) {
        return version.ToString(version.Revision == 0 ? 3 : 4);
    }
    /// <summary>
    /// The manifest cap applies both when downloading and when reading a staged release.json.
    /// </summary>
    public const int ManifestLimit = 64 * 1024;
    public const int PackageLimit = 32 * 1024 * 1024;
    public static readonly TimeSpan Interval = TimeSpan.FromHours(8);
    public static readonly TimeSpan Retry = TimeSpan.FromMinutes(30);
    public static readonly Version Installed = typeof(UpdateFeed).Assembly.GetName().Version;
    readonly Uri source;
    readonly RSAParameters key;
    internal UpdateFeed(Uri source, RSAParameters key) { this.source = source; this.key = key; }
    /// <summary>
    /// The resource holds three lines: feed URL, Base64 modulus and Base64 exponent. With no
    /// resource this returns null, and FindStaged and RunHelper then treat updates as unavailable.
    /// </summary>
    public static UpdateFeed Configured() {
        using (Stream stream = typeof(UpdateFeed).Assembly.GetManifestResourceStream("MailPopup.UpdateFeed")) {
            if (stream == null) return null;
            using (StreamReader reader = new StreamReader(stream)) {
                Uri uri = Https(reader.ReadLine());
                return new UpdateFeed(uri, new RSAParameters {
                    Modulus = Convert.FromBase64String(reader.ReadLine()),
                    Exponent = Convert.FromBase64String(reader.ReadLine())
                });
            }
        }
    }
    /// <summary>
    /// Rejects relative, non-HTTPS, credential-bearing or fragment URLs; it guards the feed URL,
    /// the package URL and every redirect target.
    /// </summary>
    internal static Uri Https(string value) {
        Uri uri;
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length != 0 || uri.Fragment.Length != 0) throw new InvalidDataException(L.T("UpdateInvalid"));
        return uri;
    }
    /// <summary>
    /// Returns null when the newest signed release is not newer than the running assembly.
    /// </summary>
    public Release Find(CancellationToken cancel) {
        using (MemoryStream document = new MemoryStream()) {
            Fetch(source, document, ManifestLimit, cancel);
            Release latest = Verify(document.ToArray());
            return latest.Version > Installed ? latest : null;
        }
    }
    internal Release Verify(byte[] document) {
        // Oversized documents and moduli under 256 bytes are rejected before any parsing.
        if (document.Length > ManifestLimit || key.Modulus == null || key.Modulus.Length < 256) throw new InvalidDataException(L.T("UpdateInvalid"));
        SignedManifest envelope = Read<SignedManifest>(document);
        byte[] payload = Convert.FromBase64String(envelope.Payload);
        byte[] signature = Convert.FromBase64String(envelope.Signature);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(24))) {
            // PersistKeyInCsp false keeps the imported public key out of any stored key container.
            rsa.PersistKeyInCsp = false; rsa.ImportParameters(key);
            // The payload is verified before it is parsed, so unsigned JSON is never deserialized.
            if (!rsa.VerifyData(payload, CryptoConfig.MapNameToOID("SHA256"), signature)) throw new InvalidDataException(L.T("UpdateInvalid"));
        }
        ReleaseManifest release = Read<ReleaseManifest>(payload);
        Version version;
        if (release.Product != "MailPopup" || !Version.TryParse(release.Version, out version) ||
            version.Revision < 0 ||
            release.Size <= 0 || release.Size > PackageLimit || !Release.IsHash(release.Sha256)) throw new InvalidDataException(L.T("UpdateInvalid"));
        // The whole envelope is kept, not just the payload, so VerifyStage and RunHelper can
        // repeat the signature check.
        return new Release(version, Https(release.Url), release.Sha256, release.Size, document);
    }
    static T Read<T>(byte[] bytes) {
        using (MemoryStream stream = new MemoryStream(bytes, false))
            return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream);
    }
    /// <summary>
    /// TLS 1.2 and revocation checking are set process-wide through ServicePointManager, not only
    /// for this request.
    /// </summary>
    internal static void Fetch(Uri url, Stream target, long limit, CancellationToken cancel) {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        ServicePointManager.CheckCertificateRevocationList = true;
        Stopwatch clock = Stopwatch.StartNew();
        // Redirects are followed by hand, so each hop passes through Https; after five hops the
        // call fails below.
        for (int hops = 0; hops < 5; hops++) {
            cancel.ThrowIfCancellationRequested();
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.AllowAutoRedirect = false; request.UseDefaultCredentials = false;
            request.Timeout = 12000; request.ReadWriteTimeout = 12000;
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            // Registering Abort lets cancellation unblock a pending GetResponse or Read.
            using (CancellationTokenRegistration stop = cancel.Register(request.Abort))
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if ((int)response.StatusCode >= 300 && (int)response.StatusCode < 400) {
                    Uri next;
                    // A relative Location header is resolved against the current URL; a missing or
                    // invalid one fails.
                    if (!Uri.TryCreate(url, response.Headers[HttpResponseHeader.Location], out next)) throw new InvalidDataException(L.T("UpdateInvalid"));
                    url = Https(next.AbsoluteUri); continue;
                }
                // ContentLength is -1 when unknown and passes here, so the running total below
                // still enforces the limit.
                if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > limit) throw new InvalidDataException(L.T("UpdateInvalid"));
                using (Stream source = response.GetResponseStream()) {
                    byte[] buffer = new byte[16 * 1024]; long total = 0; int read;
                    while ((read = source.Read(buffer, 0, buffer.Length)) != 0) {
                        cancel.ThrowIfCancellationRequested(); total += read;
                        // The two-minute budget covers all hops together, on top of the 12-second
                        // per-request timeouts.
                        if (total > limit || clock.Elapsed > TimeSpan.FromMinutes(2)) throw new IOException(L.T("UpdateInvalid"));
                        target.Write(buffer, 0, read);
                    }
                }
                return;
            }
        }
        throw new IOException(L.T("UpdateInvalid"));
    }
}
internal static class UpdateInstaller {
    const string Prefix = ".MailPopup-update-", Helper = "MailPopup.helper.exe", Download = "MailPopup.download.exe", Manifest = "release.json", Backup = "MailPopup.backup.exe", Target = "target.txt";
    internal static StagedMailUpdate Stage(Release release, string executable, CancellationToken cancel) {
        return Stage(release, executable, cancel, UpdateFeed.Fetch);
    }
    /// <summary>
    /// The fetch delegate can be swapped out; the declared release size serves as the download
    /// limit, so a larger body fails.
    /// </summary>
    internal static StagedMailUpdate Stage(Release release, string executable, CancellationToken cancel, Action<Uri, Stream, long, CancellationToken> fetch) {
        string id = Guid.NewGuid().ToString("N"), directory = StagePath(executable, id);
        Directory.CreateDirectory(directory);
        try {
            string package = Path.Combine(directory, Download);
            // CreateNew with no sharing makes sure nothing else writes the package during the
            // download.
            using (FileStream output = new FileStream(package, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                fetch.Invoke(release.Url, output, release.Size, cancel);
            cancel.ThrowIfCancellationRequested(); release.CheckFile(package);
            // release.json, helper and target.txt are written only after the package passes
            // CheckFile. Any failure deletes the whole stage folder before rethrowing.
            File.WriteAllBytes(Path.Combine(directory, Manifest), release.SignedManifest);
            File.Copy(executable, Path.Combine(directory, Helper));
            File.WriteAllText(Path.Combine(directory, Target), Path.GetFileName(executable));
            return new StagedMailUpdate(id, release);
        } catch { Clean(directory); throw; }
    }
    /// <summary>
    /// Returns the highest-version stage that still verifies. Broken stages are skipped, and a
    /// folder listing failure yields null.
    /// </summary>
    internal static StagedMailUpdate FindStaged(string executable, UpdateFeed feed) {
        if (feed == null) return null;
        try {
            StagedMailUpdate best = null;
            foreach (string directory in Directory.GetDirectories(Path.GetDirectoryName(executable), Prefix + "*")) {
                string name = Path.GetFileName(directory); Guid parsed;
                // The wildcard match is not case-sensitive, so the name is checked again
                // ordinally, and the suffix must be an N-format GUID.
                if (!name.StartsWith(Prefix, StringComparison.Ordinal) ||
                    !Guid.TryParseExact(name.Substring(Prefix.Length), "N", out parsed)) continue;
                try {
                    StagedMailUpdate staged = VerifyStage(executable, parsed.ToString("N"), feed);
                    if (best == null || staged.Release.Version > best.Release.Version) best = staged;
                } catch (Exception error) { if (!InvalidStage(error)) throw; }
            }
            return best;
        } catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }
    static bool InvalidStage(Exception error) {
        return error is IOException || error is InvalidDataException ||
            error is UnauthorizedAccessException || error is SerializationException ||
            error is FormatException || error is CryptographicException || error is XmlException;
    }
    static StagedMailUpdate VerifyStage(string executable, string id, UpdateFeed feed) {
        string directory = StagePath(executable, id);
        // A missing folder or file makes GetAttributes throw FileNotFoundException, an
        // IOException, which callers treat as an invalid stage.
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(L.T("UpdateInvalid"));
        string target = Path.Combine(directory, Target), package = Path.Combine(directory, Download),
            helper = Path.Combine(directory, Helper), signed = Path.Combine(directory, Manifest) ;
        string[] paths = { target, package, helper, signed };
        // The stage must target this executable's name, and its helper must be byte-identical to
        // the running executable.
        if (Array.Exists(paths, path => (File.GetAttributes(path) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0) ||
            new FileInfo(target).Length > 1024 || !string.Equals(File.ReadAllText(target), Path.GetFileName(executable), StringComparison.OrdinalIgnoreCase) ||
            new FileInfo(helper).Length != new FileInfo(executable).Length ||
            Release.HashFile(helper) != Release.HashFile(executable)) throw new InvalidDataException(L.T("UpdateInvalid"));
        Release release = feed.Verify(ReadStagedManifest(signed));
        // The signature is re-checked with the caller's feed key, and the release must still be
        // newer than the installed version.
        if (release.Version <= UpdateFeed.Installed) throw new InvalidDataException(L.T("UpdateInvalid"));
        release.CheckFile(package);
        return new StagedMailUpdate(id, release);
    }
    internal static void StartHelper(string executable, StagedMailUpdate staged, UpdateFeed feed) {
        // Verification is repeated just before launch, and the result must match the version and
        // hash recorded when the stage was made.
        string id = staged.Id; if (!VerifyStage(executable, id, feed).Release.Matches(staged.Release)) throw new InvalidDataException(L.T("UpdateInvalid"));
        using (Process self = Process.GetCurrentProcess())
        using (Start(Path.Combine(StagePath(executable, id), Helper), "--apply-update " + self.Id.ToString(CultureInfo.InvariantCulture) + " " + Quote(Path.GetFileName(executable)))) { }
    }
    internal static void RunHelper(string helper, string[] arguments) {
        // Only the argument count is checked; arguments[0] is not inspected. The helper must carry
        // the fixed helper name and sit inside a prefixed, non-reparse folder that has a parent.
        if (arguments.Length != 3 || !string.Equals(Path.GetFileName(helper), Helper, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(L.T("UpdateInvalid"));
        DirectoryInfo directory = new DirectoryInfo(Path.GetDirectoryName(helper));
        if (!directory.Name.StartsWith(Prefix, StringComparison.Ordinal) ||
            directory.Parent == null || (directory.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException(L.T("UpdateInvalid"));
        string id = Id(directory.Name.Substring(Prefix.Length));
        int pid; string executableName = arguments[2];
        // The executable argument must be a bare file name ending in .exe, so it cannot point
        // outside the parent folder.
        if (!int.TryParse(arguments[1], out pid) || Path.GetFileName(executableName) != executableName ||
            !string.Equals(Path.GetExtension(executableName), ".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(L.T("UpdateInvalid"));
        string executable = Path.Combine(directory.Parent.FullName, executableName);
        string package = Path.Combine(directory.FullName, Download), backup = Path.Combine(directory.FullName, Backup);
        // Before the swap, the helper must still match the installed executable byte for byte.
        if ((File.GetAttributes(executable) & FileAttributes.ReparsePoint) != 0 || Release.HashFile(helper) != Release.HashFile(executable)) throw new InvalidDataException(L.T("UpdateInvalid"));
        // Waits up to 30 seconds for the old process to exit; an unknown pid is treated as already
        // gone.
        WaitForExit(pid);
        try {
            // The key comes from the helper's own embedded resource, so the manifest is verified
            // independently of the caller.
            UpdateFeed feed = UpdateFeed.Configured();
            byte[] signed = ReadStagedManifest(Path.Combine(directory.FullName, Manifest));
            Release release = feed == null ? null : feed.Verify(signed);
            if (release == null || release.Version <= UpdateFeed.Installed) throw new InvalidDataException(L.T("UpdateInvalid"));
            release.CheckFile(package);
            // The named event is created before launch so the new process can open and set it.
            using (EventWaitHandle ready = new EventWaitHandle(false, EventResetMode.ManualReset, EventName(id)))
                ReplaceAndStart(package, executable, backup, () => StartAndWait(executable, id, ready));
        } catch {
            // No backup means the swap never happened, so the old executable is relaunched and the
            // stage removed. With a backup, ReplaceAndStart has already rolled back.
            if (!File.Exists(backup) && File.Exists(executable)) {
                using (Start(executable, "")) { }
                Clean(directory.FullName);
            }
            throw;
        }
    }
    internal static void ReplaceAndStart(string package, string executable, string backup, Action launch) {
        // File.Replace moves the package over the executable and keeps the old one as backup. If
        // launch throws, the backup is restored and the error rethrown.
        try { File.Replace(package, executable, backup); launch.Invoke(); }
        catch { if (File.Exists(backup)) { if (File.Exists(executable)) File.Replace(backup, executable, null); else File.Move(backup, executable); } throw; }
    }
    /// <summary>
    /// Polls the event every 200 ms for up to 30 seconds. An early exit of the new process fails at
    /// once, and a timeout kills it.
    /// </summary>
    static void StartAndWait(string executable, string id, EventWaitHandle ready) {
        using (Process process = Start(executable, "--updated " + id)) {
            Stopwatch timer = Stopwatch.StartNew();
            while (timer.Elapsed < TimeSpan.FromSeconds(30)) {
                if (ready.WaitOne(200)) return;
                if (process.HasExited) throw new IOException(L.T("UpdateStartFailed"));
            }
            try { process.Kill(); } catch (InvalidOperationException) { }
            process.WaitForExit(5000);
            throw new IOException(L.T("UpdateStartFailed"));
        }
    }
    /// <summary>
    /// Runs in the updated process: it sets the helper's event, then retries deleting the stage up
    /// to 8 times, 1.5 s apart, while the helper may still hold its files.
    /// </summary>
    internal static void Started(string executable, string id) {
        using (EventWaitHandle ready = EventWaitHandle.OpenExisting(EventName(id))) ready.Set();
        Task.Run(async delegate {
            for (int attempt = 0; attempt < 8 && Directory.Exists(StagePath(executable, id)); attempt++) {
                await Task.Delay(1500).ConfigureAwait(false); Clean(StagePath(executable, id));
            }
        });
    }
    internal static void CancelStage(string executable, string id) { Clean(StagePath(executable, id)); }
    /// <summary>
    /// Deletes only the five known files and then the directory non-recursively, so a folder with
    /// extra content stays. Reparse points are skipped, and IO or access errors are ignored.
    /// </summary>
    static void Clean(string directory) {
        try {
            if (!Directory.Exists(directory) || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0) return;
            foreach (string name in new[] { Manifest, Download, Backup, Helper, Target }) File.Delete(Path.Combine(directory, name));
            Directory.Delete(directory, false);
        } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
    static void WaitForExit(int pid) {
        Process process; try { process = Process.GetProcessById(pid); } catch (ArgumentException) { return; }
        using (process) if (!process.WaitForExit(30000)) throw new IOException(L.T("UpdateStartFailed"));
    }
    /// <summary>
    /// Size is checked before reading, so an oversized staged file is never loaded into memory.
    /// </summary>
    static byte[] ReadStagedManifest(string path) {
        if (new FileInfo(path).Length > UpdateFeed.ManifestLimit) throw new InvalidDataException(L.T("UpdateInvalid"));
        return File.ReadAllBytes(path);
    }
    /// <summary>
    /// Id normalizes the GUID, so stage paths are always Prefix plus 32 lowercase hex digits.
    /// </summary>
    static string StagePath(string executable, string id) { return Path.Combine(Path.GetDirectoryName(executable), Prefix + Id(id)); }
    /// <summary>
    /// The Local\ prefix limits the event to the current session.
    /// </summary>
    static string EventName(string id) { return @"Local\MailPopup.Update." + Id(id); }
    static string Id(string value) { Guid id; if (!Guid.TryParseExact(value, "N", out id)) throw new InvalidDataException(L.T("UpdateInvalid")); return id.ToString("N"); }
    static string Quote(string fileName) { return "\"" + fileName + "\""; }
    /// <summary>
    /// UseShellExecute false starts the executable directly with the given arguments.
    /// </summary>
    static Process Start(string executable, string arguments) { return Process.Start(new ProcessStartInfo(executable, arguments) { UseShellExecute = false }); }
}
