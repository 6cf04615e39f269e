// Stand-in for the company's cloud: the front end (customer documents, installers), the API
// (stored database queries) and the sign-in service (OpenID metadata, keys and tokens for each
// company issuer and for the support authority). It serves https://localhost:44327 (front end,
// issuers) and https://localhost:44328 (API) with a self-signed certificate for localhost,
// written as PEM to --CertFile so that runs can trust it through SSL_CERT_FILE.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

const string FrontEnd = "https://localhost:44327/";
// The audience that the app's support scheme expects.
const string SupportAudience = "<support-app-client-id>";

var builder = WebApplication.CreateBuilder(args);
var dataFolder = Path.Combine(AppContext.BaseDirectory, "data");
var installersFolder = builder.Configuration["Installers"] ?? Path.Combine(dataFolder, "installers");
var companies = JsonSerializer.Deserialize<Company[]>(File.ReadAllText(Path.Combine(dataFolder, "companies.json")), JsonSerializerOptions.Web)!
    .ToDictionary(company => company.CompanyId);
var queries = JsonSerializer.Deserialize<Dictionary<long, string>>(File.ReadAllText(Path.Combine(dataFolder, "queries.json")))!;

var certificate = createCertificate();
if (builder.Configuration["CertFile"] is { } certFile)
{
    File.WriteAllText(certFile, certificate.ExportCertificatePem());
}
builder.WebHost.ConfigureKestrel(options =>
{
    options.ListenLocalhost(44327, listen => listen.UseHttps(certificate));
    options.ListenLocalhost(44328, listen => listen.UseHttps(certificate));
});

// Replies are compressed when the request accepts it, as a server that honours Accept-Encoding does.
builder.Services.AddResponseCompression(options => options.EnableForHttps = true);

var app = builder.Build();
app.UseResponseCompression();
var keys = new Dictionary<string, RsaSecurityKey>();

app.MapGet("/info/{companyId}.json", (string companyId) =>
    companies.TryGetValue(companyId, out var company)
        ? Results.Json(new
        {
            clientId = company.ClientId,
            issuer = issuerOf(companyId),
            logoutUrl = $"{FrontEnd}logout",
            urlPrefix = FrontEnd,
        })
        : Results.NotFound());

// Company issuers sign tokens for their company's client; the support authority for the
// support audience.
app.MapGet("/issuers/{companyId}/.well-known/openid-configuration", (string companyId) =>
    companies.ContainsKey(companyId) ? metadata(issuerOf(companyId)) : Results.NotFound());
app.MapGet("/issuers/{companyId}/jwks", (string companyId) =>
    companies.ContainsKey(companyId) ? jwks(issuerOf(companyId)) : Results.NotFound());
app.MapPost("/issuers/{companyId}/token", (string companyId) =>
    companies.TryGetValue(companyId, out var company) ? token(issuerOf(companyId), company.ClientId) : Results.NotFound());
app.MapGet("/support/.well-known/openid-configuration", () => metadata($"{FrontEnd}support"));
app.MapGet("/support/jwks", () => jwks($"{FrontEnd}support"));
app.MapPost("/support/token", () => token($"{FrontEnd}support", SupportAudience));

// latest.txt and the installer are files of the installers folder; hash.txt is the SHA-256 of
// the installer, unless the folder holds a hash.txt of its own.
app.MapGet("/installers/{file}", (string file) =>
{
    var path = Path.Combine(installersFolder, Path.GetFileName(file));
    if (File.Exists(path))
    {
        return Results.File(path, "application/octet-stream");
    }
    var installer = Path.Combine(installersFolder, "GS Local-latest.exe");
    return file == "hash.txt" && File.Exists(installer)
        ? Results.Text(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(installer))))
        : Results.NotFound();
});

app.MapGet("/setup/v1/databaseQuery/{id}", (long id, HttpRequest request) =>
    !request.Headers.ContainsKey("Authorization") ? Results.Unauthorized()
    : queries.TryGetValue(id, out var query) ? Results.Json(new { query })
    : Results.NotFound())
    .RequireHost("*:44328");

app.Run();

string issuerOf(string companyId) => $"{FrontEnd}issuers/{companyId}";

RsaSecurityKey keyOf(string issuer)
{
    lock (keys)
    {
        if (!keys.TryGetValue(issuer, out var key))
        {
            keys[issuer] = key = new RsaSecurityKey(RSA.Create(2048)) { KeyId = Guid.NewGuid().ToString("N") };
        }
        return key;
    }
}

IResult metadata(string issuer) => Results.Json(new
{
    issuer,
    jwks_uri = $"{issuer}/jwks",
    token_endpoint = $"{issuer}/token",
    id_token_signing_alg_values_supported = new[] { SecurityAlgorithms.RsaSha256 },
});

IResult jwks(string issuer)
{
    var key = keyOf(issuer);
    var parameters = key.Rsa.ExportParameters(false);
    return Results.Json(new
    {
        keys = new[]
        {
            new
            {
                kty = "RSA",
                use = "sig",
                alg = SecurityAlgorithms.RsaSha256,
                kid = key.KeyId,
                n = Base64UrlEncoder.Encode(parameters.Modulus),
                e = Base64UrlEncoder.Encode(parameters.Exponent),
            },
        },
    });
}

IResult token(string issuer, string audience) => Results.Json(new
{
    access_token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
    {
        Issuer = issuer,
        Audience = audience,
        Expires = DateTime.UtcNow.AddHours(1),
        SigningCredentials = new SigningCredentials(keyOf(issuer), SecurityAlgorithms.RsaSha256),
    }),
    token_type = "Bearer",
    expires_in = 3600,
});

static X509Certificate2 createCertificate()
{
    using var rsa = RSA.Create(2048);
    var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
    var names = new SubjectAlternativeNameBuilder();
    names.AddDnsName("localhost");
    names.AddIpAddress(IPAddress.Loopback);
    request.CertificateExtensions.Add(names.Build());
    request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
    using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1));
    // Kestrel needs the key in a form it can use on every platform, hence the PKCS#12 round trip.
    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pkcs12), null);
}

record Company(string CompanyId, string ClientId);
