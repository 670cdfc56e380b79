// Stand-in for the release channel (CDN) and the public CMS: serves a channel folder's static files
// (with Range requests) and the CMS's public API from a JSON data file, over HTTPS on 127.0.0.1.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Jalvivex.Core.Cms;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace Jalvivex.Stubs;

/// <summary>The CMS data file: the articles and the realm status.</summary>
public sealed record CmsData
{
    public List<Article> Articles { get; init; } = [];
    public RealmStatus Status { get; init; } = new();
}

public static class StubServer
{
    private const string CertificateSubject = "CN=Jalvivex stub server";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { IgnoreReadOnlyProperties = true };
    private static readonly object CertificateLock = new();

    /// <summary>The data file kept in stubs/ and copied beside the program.</summary>
    public static string DefaultCmsFile => Path.Combine(AppContext.BaseDirectory, "cms.json");

    /// <summary>
    /// Starts serving <paramref name="root"/> and the CMS read from <paramref name="cmsFile"/> on
    /// https://127.0.0.1:<paramref name="port"/> (0 takes a free port: see <see cref="Url"/>).
    /// </summary>
    public static async Task<WebApplication> StartAsync(string root, int port, string cmsFile)
    {
        var certificate = Certificate();
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
        var app = builder.Build();

        app.MapGet("/api/public/news", () => Results.Json(
            Read(cmsFile).Articles.OrderByDescending(a => a.CreatedAt)
                .Select(a => new NewsItem { Id = a.Id, Title = a.Title, Summary = a.Summary, CreatedAt = a.CreatedAt }), Json));
        app.MapGet("/api/public/news/{id:int}", (int id) =>
            Read(cmsFile).Articles.FirstOrDefault(a => a.Id == id) is { } article ? Results.Json(article, Json) : Results.NotFound());
        app.MapGet("/api/public/status", () => Results.Json(Read(cmsFile).Status, Json));

        Directory.CreateDirectory(root);
        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(Path.GetFullPath(root)),
            ServeUnknownFileTypes = true,
            DefaultContentType = "application/octet-stream",
        });

        await app.StartAsync();
        return app;
    }

    /// <summary>The address a started server listens on, e.g. https://127.0.0.1:8443.</summary>
    public static string Url(WebApplication app) =>
        app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();

    private static CmsData Read(string cmsFile) =>
        JsonSerializer.Deserialize<CmsData>(File.ReadAllBytes(cmsFile), Json) ?? new CmsData();

    /// <summary>
    /// The certificate for 127.0.0.1 and localhost: made once, kept in the user's personal store and
    /// added to the user's root store, which .NET trusts; reused on later starts.
    /// </summary>
    private static X509Certificate2 Certificate()
    {
        lock (CertificateLock)
        {
            using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            var existing = my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, CertificateSubject, false)
                .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
            if (existing is not null) return existing;

            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest(CertificateSubject, key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddIpAddress(IPAddress.Loopback);
            names.AddDnsName("localhost");
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
            using var created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
            var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.Exportable);
            my.Add(certificate);
            using var trusted = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            trusted.Open(OpenFlags.ReadWrite);
            trusted.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            return certificate;
        }
    }
}
