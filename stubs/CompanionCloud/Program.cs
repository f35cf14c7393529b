// Stand-in for the servers the program talks to and that can't be had here: the licence server
// (always refuses), the companion cloud API and its object store. It listens on HTTPS
// port 443 of the loopback addresses with the certificate that stubs/setup.sh makes.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using CompanionCloud;

var certificateFolder = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", ".cert");
var certificate = X509Certificate2.CreateFromPemFile(Path.Combine(certificateFolder, "cloud.crt"), Path.Combine(certificateFolder, "cloud.key"));
certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
var builder = WebApplication.CreateBuilder(args);
builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(certificate));
    kestrel.Listen(IPAddress.IPv6Loopback, 443, listen => listen.UseHttps(certificate));
});
builder.Logging.SetMinimumLevel(LogLevel.Warning);
builder.Services.AddCloud();
var app = builder.Build();
CloudStub.Map(app);
app.Run();
