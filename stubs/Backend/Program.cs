// Stand-in for the school's servers: the relay (wss on port 65432) and the HTTPS services (443)
// for the host names the app uses, on one store in RENSAZA_BACKEND_DIR (default /tmp/rensaza-backend).
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using RensaZa.Backend;

var dataDirectory = Directory.CreateDirectory(Environment.GetEnvironmentVariable("RENSAZA_BACKEND_DIR") ?? "/tmp/rensaza-backend").FullName;
var store = new Store(Path.Combine(dataDirectory, "backend.sqlite"), Path.Combine(AppContext.BaseDirectory, "seed.json"));
var certificate = Certificates.ServerCertificate(dataDirectory);

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenLocalhost(int.Parse(Environment.GetEnvironmentVariable("RENSAZA_RELAY_PORT") ?? "65432"), listen => listen.UseHttps(certificate));
    kestrel.ListenLocalhost(int.Parse(Environment.GetEnvironmentVariable("RENSAZA_HTTPS_PORT") ?? "443"), listen => listen.UseHttps(certificate));
});
var app = builder.Build();
app.UseWebSockets();
var relay = new Relay(store);
app.Map("/", (Func<HttpContext, Task>)relay.Serve).RequireHost("relay.example", "relay2.example");
new Portal(store).Map(app);
app.Run();

/// <summary>
/// A certificate authority kept in the data folder (setup.sh makes the machine trust it) and a
/// server certificate it signs for every host name the app calls over TLS.
/// </summary>
static class Certificates
{
    private static readonly string[] Hosts =
        ["relay.example", "relay2.example", "portal.example", "www.portal.example", "app.portal.example", "app2.portal.example", "stage.portal.example", "votes.example", "feedback.example"];

    public static X509Certificate2 ServerCertificate(string directory)
    {
        var caFile = Path.Combine(directory, "rensaza-ca.crt");
        var keyFile = Path.Combine(directory, "rensaza-ca.key");
        X509Certificate2 ca;
        if (File.Exists(caFile) && File.Exists(keyFile))
            ca = X509Certificate2.CreateFromPemFile(caFile, keyFile);
        else
        {
            using var caKey = RSA.Create(2048);
            var request = new CertificateRequest("CN=RensaZa Stand-in CA", caKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            ca = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            File.WriteAllText(caFile, ca.ExportCertificatePem());
            File.WriteAllText(keyFile, caKey.ExportPkcs8PrivateKeyPem());
        }

        using var key = RSA.Create(2048);
        var server = new CertificateRequest("CN=portal.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        foreach (var host in Hosts) names.AddDnsName(host);
        server.CertificateExtensions.Add(names.Build());
        server.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var signed = server.Create(ca, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1), RandomNumberGenerator.GetBytes(8));
        return X509CertificateLoader.LoadPkcs12(signed.CopyWithPrivateKey(key).Export(X509ContentType.Pfx), null);
    }
}
