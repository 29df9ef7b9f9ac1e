/*
 * Exercises the update path: UpdateFeed verifies a signed release document against a public key
 * made at run time, and UpdateInstaller stages the package beside a copied executable, picks the
 * best staged release, swaps the executable in and checks helper arguments. A document is JSON
 * holding the base64 release JSON as payload and an RSA SHA-256 signature over those payload
 * bytes. Packages are small assemblies built at run time, so they carry real version information.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>Job 10 with keys made here, against the update server's stand-in (stubs/nginx.conf).</summary>
public class UpdateTests {
    /// <summary>
    /// A new 2048-bit key is made for each run, and only its public part is given to the feed.
    /// </summary>
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static readonly UpdateFeed Feed = new UpdateFeed(new Uri("https://localhost:8443/release.json"), Key.ExportParameters(false));

    static string Payload(string product = "MailPopup", string version = "1.1.0.0", string url = "https://localhost:8443/p.exe", string hash = null, long size = 1000) {
        // Braces are doubled because string.Format reads single ones as placeholders; hash
        // defaults to 64 a characters and size to 1000.
        return string.Format("{{\"product\":\"{0}\",\"version\":\"{1}\",\"url\":\"{2}\",\"sha256\":\"{3}\",\"size\":{4}}}", product, version, url, hash ?? new string('a', 64), size);
    }

    static byte[] Document(string payload, string signed = null) {
        // signed lets a test sign bytes that differ from the payload it publishes, giving a
        // document whose signature does not match.
        byte[] signature = Key.SignData(Encoding.UTF8.GetBytes(signed ?? payload), "SHA256");
        return Encoding.UTF8.GetBytes("{\"payload\":\"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)) + "\",\"signature\":\"" + Convert.ToBase64String(signature) + "\"}");
    }

    /// <summary>A small package whose product is MailPopup and whose file version is the given one.</summary>
    static string Package(string folder, string version, string name) {
        // Save access plus DefineVersionInfoResource writes a file with a version resource
        // carrying the given file version and product.
        AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("MailPopup"), AssemblyBuilderAccess.Save, folder);
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { version }));
        builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "MailPopup" }));
        builder.DefineDynamicModule(name, name);
        builder.DefineVersionInfoResource();
        builder.Save(name);
        return Path.Combine(folder, name);
    }

    static Release Publish(string package, string version, string url = "https://localhost:8443/p.exe", long extra = 0) {
        // The hash and size come from the package file, and extra is added to the stated size so
        // the download no longer matches it.
        return Feed.Verify(Document(Payload(version: version, url: url, hash: Release.HashFile(package), size: new FileInfo(package).Length + extra)));
    }

    static Action<Uri, Stream, long, CancellationToken> Serve(string package) {
        // Ignores the URL, limit and token and writes the package bytes into the target, so
        // staging needs no network.
        return (url, target, limit, cancel) => { byte[] bytes = File.ReadAllBytes(package); target.Write(bytes, 0, bytes.Length); };
    }

    static string Executable() {
        string executable = Path.Combine(Gui.Folder(), "MailPopup.exe");
        // Copies the assembly under test into a fresh folder so each test stages beside its own
        // executable.
        File.Copy(typeof(UpdateFeed).Assembly.Location, executable);
        return executable;
    }

    [Fact]
    public void Job10_FindsTheServedReleaseAndStagesItNextToTheExe() {
        string name = Guid.NewGuid().ToString("N"), server = "https://localhost:8443/" + name;
        // The package and its document go into the folder served at localhost:8443, under a random
        // name so runs do not clash.
        string package = Package(Path.Combine(Gui.Root, "stubs/work/www"), "1.1.0.0", name + ".exe");
        File.WriteAllBytes(Path.Combine(Gui.Root, "stubs/work/www", name + ".json"),
            Document(Payload(url: server + ".exe", hash: Release.HashFile(package), size: new FileInfo(package).Length)));
        UpdateFeed feed = new UpdateFeed(new Uri(server + ".json"), Key.ExportParameters(false));
        Release release = feed.Find(CancellationToken.None);
        Assert.Equal(new Version(1, 1, 0, 0), release.Version);
        string executable = Executable();
        UpdateInstaller.Stage(release, executable, CancellationToken.None);
        Assert.True(UpdateInstaller.FindStaged(executable, feed).Release.Matches(release));
        Gui.Run(() => {
            Gui.Start(new SettingsStore(Gui.Folder()));
            // A default start, with no feed configured, shows UpdateNotConfigured in the settings
            // window.
            Assert.True(Gui.Shows(Gui.Open<SettingsWindow>(), "UpdateNotConfigured"));
        });
    }

    [Fact]
    public void VerifyAcceptsOnlyASignedWellFormedRelease() {
        Release good = Feed.Verify(Document(Payload()));
        Assert.Equal(new Version(1, 1, 0, 0), good.Version);
        Assert.Equal("https://localhost:8443/p.exe", good.Url.AbsoluteUri);
        Assert.Equal(1000, good.Size);
        // Each bad document breaks one rule: a signature over another payload, another product, a
        // three-part version, a size one over PackageLimit, and a plain http URL.
        foreach (byte[] bad in new[] {
            Document(Payload(), Payload(version: "9.0.0.0")), Document(Payload(product: "Other")), Document(Payload(version: "1.1.0")),
            Document(Payload(size: UpdateFeed.PackageLimit + 1)), Document(Payload(url: "http://localhost/p.exe")) })
            Assert.Throws<InvalidDataException>(() => Feed.Verify(bad));
    }

    [Fact]
    public void StageChecksThePackageAndRemovesAFailedStage() {
        string executable = Executable(), folder = Path.GetDirectoryName(executable);
        StagedMailUpdate staged = UpdateInstaller.Stage(Publish(executable, "1.0.0.0"), executable, CancellationToken.None, Serve(executable));
        // The stage folder, named with the stage Id, holds exactly these four files, sorted in
        // ordinal order for comparison.
        Assert.Equal(new[] { "MailPopup.download.exe", "MailPopup.helper.exe", "release.json", "target.txt" },
            Directory.GetFiles(Path.Combine(folder, ".MailPopup-update-" + staged.Id)).Select(Path.GetFileName).OrderBy(file => file, StringComparer.Ordinal));
        // A stated size one byte larger than the package must fail, and the failed stage's folder
        // is removed, leaving only the first stage.
        Assert.Throws<InvalidDataException>(() => UpdateInstaller.Stage(Publish(executable, "1.0.0.0", extra: 1), executable, CancellationToken.None, Serve(executable)));
        Assert.Single(Directory.GetDirectories(folder));
    }

    [Fact]
    public void FindStagedTakesTheHighestValidStage() {
        string executable = Executable(), folder = Path.GetDirectoryName(executable);
        string older = Package(folder, "1.1.0.0", "older.exe"), newer = Package(folder, "1.2.0.0", "newer.exe");
        UpdateInstaller.Stage(Publish(older, "1.1.0.0"), executable, CancellationToken.None, Serve(older));
        StagedMailUpdate best = UpdateInstaller.Stage(Publish(newer, "1.2.0.0"), executable, CancellationToken.None, Serve(newer));
        Assert.Equal(new Version(1, 2, 0, 0), UpdateInstaller.FindStaged(executable, Feed).Release.Version);
        File.AppendAllText(Path.Combine(folder, ".MailPopup-update-" + best.Id, "MailPopup.download.exe"), "x");
        Assert.Equal(new Version(1, 1, 0, 0), UpdateInstaller.FindStaged(executable, Feed).Release.Version);
        Assert.Null(UpdateInstaller.FindStaged(executable, null));
    }

    [Fact]
    public void ReplaceAndStartPutsTheOldExeBackWhenTheLaunchFails() {
        string folder = Gui.Folder(), executable = Path.Combine(folder, "MailPopup.exe"), package = Path.Combine(folder, "new.exe"), backup = Path.Combine(folder, "backup.exe");
        File.WriteAllText(executable, "old");
        File.WriteAllText(package, "new");
        // The launch callback sees the new content in place and then throws; ReplaceAndStart must
        // pass the IOException on, restore the old content and delete the backup.
        Assert.Throws<IOException>(() => UpdateInstaller.ReplaceAndStart(package, executable, backup, () => {
            Assert.Equal("new", File.ReadAllText(executable));
            throw new IOException("The new version did not start.");
        }));
        Assert.Equal("old", File.ReadAllText(executable));
        Assert.False(File.Exists(backup));
    }

    [Fact]
    public void RunHelperRefusesArgumentsOfTheWrongForm() {
        string stage = Path.Combine(Gui.Folder(), ".MailPopup-update-" + Guid.NewGuid().ToString("N")), helper = Path.Combine(stage, "MailPopup.helper.exe");
        Directory.CreateDirectory(stage);
        // Each call breaks one rule: too few arguments, a helper with another file name, a helper
        // outside a stage folder, a second argument that is not a number, a target with a path,
        // and a target that is not an .exe.
        foreach (Tuple<string, string[]> call in new[] {
            Tuple.Create(helper, new[] { "--apply-update", "1" }),
            Tuple.Create(Path.Combine(stage, "Other.exe"), new[] { "--apply-update", "1", "MailPopup.exe" }),
            Tuple.Create(Path.Combine(Gui.Folder(), "MailPopup.helper.exe"), new[] { "--apply-update", "1", "MailPopup.exe" }),
            Tuple.Create(helper, new[] { "--apply-update", "one", "MailPopup.exe" }),
            Tuple.Create(helper, new[] { "--apply-update", "1", "../MailPopup.exe" }),
            Tuple.Create(helper, new[] { "--apply-update", "1", "MailPopup.dll" }) })
            Assert.Throws<InvalidDataException>(() => UpdateInstaller.RunHelper(call.Item1, call.Item2));
    }
}
