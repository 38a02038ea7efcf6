// The game's server stand-in: the endpoints the client calls at -servicesUrl, over HTTPS on this
// machine (127.0.0.1) with a certificate made at start. --cert FILE writes that certificate (PEM)
// for the client to trust (SSL_CERT_FILE=FILE); --port N (0: any free port). It prints
// "listening https://127.0.0.1:PORT" once it answers, and runs until stopped.
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace NorvaLor.Server
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            int port = int.Parse(After(args, "--port") ?? "0");
            X509Certificate2 cert = Certificate();
            string certFile = After(args, "--cert");
            if (certFile != null) File.WriteAllText(certFile, cert.ExportCertificatePem());

            WebApplicationBuilder builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions { Args = new string[0] });
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(cert)));
            WebApplication app = builder.Build();
            var s = new GameServerState();

            app.MapPost("/v1/receipts", async c => await Answer(c, s.Receipt(Player(c, s), await Body(c))));
            app.MapGet("/v1/boards/home", c => Answer(c, s.Home(Player(c, s), c.Request.Query["course"])));
            app.MapGet("/v1/boards/page", c => Answer(c, s.Page(Player(c, s), c.Request.Query["course"], c.Request.Query["view"], Count(c, 50))));
            app.MapGet("/v1/boards/feed", c => Answer(c, s.Feed(Count(c, 20))));
            app.MapPost("/v1/boards/party", async c => await Answer(c, s.Party(Player(c, s), await Body(c))));
            app.MapPost("/v1/name", async c => await Answer(c, s.Name(Player(c, s), await Body(c))));
            app.MapPost("/v1/account/email", async c => await Answer(c, s.Email(Player(c, s), await Body(c))));
            app.MapGet("/v1/news", c => Answer(c, s.NewsAnswer()));
            app.MapGet("/v1/campaigns/current", c => Answer(c, s.Campaign()));
            app.MapPost("/v1/discord/start", c => Answer(c, s.DiscordStart("https://" + c.Request.Host)));
            app.MapGet("/v1/discord/poll", c => Answer(c, s.DiscordPoll(c.Request.Query["state"])));
            app.MapPost("/v1/discord/refresh", c => Answer(c, s.DiscordRefresh(Token(c))));
            app.MapGet("/discord/yes", c => Answer(c, (200, "{}")));

            await app.StartAsync();
            foreach (string a in app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses)
                Console.WriteLine("listening " + a.Replace("[::1]", "127.0.0.1"));
            await app.WaitForShutdownAsync();
        }

        private static X509Certificate2 Certificate()
        {
            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using X509Certificate2 made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
            return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
        }

        private static string Token(HttpContext c)
        {
            string h = c.Request.Headers.Authorization;
            return h != null && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h.Substring(7) : null;
        }

        private static string Player(HttpContext c, GameServerState s) => s.PlayerOf(Token(c));

        private static int Count(HttpContext c, int dflt) => int.TryParse(c.Request.Query["count"], out int n) ? Math.Clamp(n, 0, 200) : dflt;

        private static async Task<string> Body(HttpContext c)
        {
            using var r = new StreamReader(c.Request.Body);
            return await r.ReadToEndAsync();
        }

        private static Task Answer(HttpContext c, (int status, string body) a)
        {
            c.Response.StatusCode = a.status;
            c.Response.ContentType = "application/json";
            return c.Response.WriteAsync(a.body);
        }

        private static string After(string[] a, string name)
        {
            int i = Array.IndexOf(a, name);
            return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
        }
    }
}
