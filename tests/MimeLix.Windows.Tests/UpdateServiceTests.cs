/*
 * Tests UpdateService against an in-memory HTTP handler, so no network is used. Each test instance
 * gets its own temporary folder, its own P-256 key and 4096 random installer bytes, and Dispose
 * removes the folder. SignedManifest signs the bytes that UpdateManifestReader.SignedBytes
 * produces for the manifest record, using ECDSA over SHA-256, then writes the fields to JSON.
 * NewService builds the service with current version 1.0.0 and the public key in
 * SubjectPublicKeyInfo form, so a manifest must be both newer and correctly signed.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public sealed class UpdateServiceTests : IDisposable
{
    private const string ManifestUrl = "https://updates.test/manifest.json";
    private const string InstallerUrl = "https://updates.test/MimeLixTV-Setup-2.0.0-x64.exe";
    /// <summary>
    /// xUnit makes a new class instance for each test, so the Guid keeps every test's download
    /// folder apart.
    /// </summary>
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "mimelix-update-" + Guid.NewGuid().ToString("N"));
    private readonly ECDsa _key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly byte[] _installer = RandomNumberGenerator.GetBytes(4096);

    public void Dispose()
    {
        _key.Dispose();
        if (Directory.Exists(_folder)) Directory.Delete(_folder, recursive: true);
    }

    [Fact]
    public async Task NewerSignedManifestDownloadsVerifiedInstaller()
    {
        var service = NewService(SignedManifest(new Version(2, 0, 0)));

        var ready = await service.CheckAndDownloadAsync(CancellationToken.None);

        Assert.NotNull(ready);
        Assert.Equal(new Version(2, 0, 0), ready.Versao);
        Assert.Equal("Correções", ready.Notas);
        Assert.Equal(_installer, File.ReadAllBytes(ready.InstallerPath));
        // OpenIfStillValid returns something disposable that the test only checks is non-null.
        using var locked = UpdateService.OpenIfStillValid(ready);
        Assert.NotNull(locked);
    }

    [Fact]
    public async Task TamperedOrOldManifestsAreRefused()
    {
        // Changing the host after signing alters the signed URL, so signature checking must reject
        // this manifest.
        var tampered = SignedManifest(new Version(2, 0, 0)).Replace("updates.test/MimeLix", "mirror.test/MimeLix");
        Assert.Null(await NewService(tampered).CheckAndDownloadAsync(CancellationToken.None));

        // A version equal to the current 1.0.0 is refused too, and neither refusal may leave a
        // file in the folder.
        Assert.Null(await NewService(SignedManifest(new Version(1, 0, 0))).CheckAndDownloadAsync(CancellationToken.None));
        Assert.False(Directory.Exists(_folder) && Directory.GetFiles(_folder).Length > 0);
    }

    [Fact]
    public async Task InstallerThatDiffersFromTheSignedHashIsDiscarded()
    {
        var manifest = SignedManifest(new Version(2, 0, 0));
        // The hash was taken before this flip, and Server copies the array only when a request
        // arrives, so the download no longer matches the signed hash.
        _installer[0] ^= 0xFF;

        Assert.Null(await NewService(manifest).CheckAndDownloadAsync(CancellationToken.None));
        // Directory.GetFiles throws when the folder is missing, so this assertion also needs the
        // service to have created the folder.
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public void ManifestReaderRejectsIncompleteText()
    {
        // A manifest holding only a version, and text that isn't JSON, must both give null rather
        // than throw.
        Assert.Null(UpdateManifestReader.Parse("{\"versao\":\"2.0.0\"}"));
        Assert.Null(UpdateManifestReader.Parse("not json"));
    }

    private UpdateService NewService(string manifestJson) =>
        new(_folder, new Version(1, 0, 0), Convert.ToBase64String(_key.ExportSubjectPublicKeyInfo()),
            new Server(manifestJson, _installer), ManifestUrl, maxBytesPerSecond: 0);

    private string SignedManifest(Version version)
    {
        var unsigned = new UpdateManifest(version, "Correções", InstallerUrl,
            Convert.ToHexString(SHA256.HashData(_installer)), _installer.Length, "");
        var signature = _key.SignData(UpdateManifestReader.SignedBytes(unsigned), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new
        {
            versao = version.ToString(),
            notas = unsigned.Notas,
            url = unsigned.Url,
            sha256 = unsigned.Sha256,
            tamanho = unsigned.Tamanho,
            assinatura = Convert.ToBase64String(signature),
        });
    }

    /// <summary>
    /// Every request gets status 200: the manifest URL gets the manifest text and any other URL
    /// gets a fresh copy of the installer bytes.
    /// </summary>
    private sealed class Server(string manifest, byte[] installer) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.AbsoluteUri == ManifestUrl
                    ? new StringContent(manifest)
                    : new ByteArrayContent(installer.ToArray()),
            };
            return Task.FromResult(response);
        }
    }
}
