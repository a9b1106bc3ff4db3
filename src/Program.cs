/*
 * Starts a gRPC agent that can run as a Windows service. It sets up file logging and a gRPC server
 * whose calls pass through a thumbprint interceptor, and registers the deployment step services
 * and an HTTP client that filters resolved IP addresses before connecting. Before the host runs,
 * command-line switches can replace or print the agent certificate and then exit. Otherwise
 * startup makes sure a server thumbprint is stored, prompting for one if needed, and that an agent
 * certificate exists, then blocks in app.Run.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using lorneZa;
using lorneZa.Services;
using lorneZa.Services.Auth;
using lorneZa.Services.Certificate;
using lorneZa.Services.Configuration;
using lorneZa.Services.Deployment.Certificate;
using lorneZa.Services.Deployment.ConfigTransform;
using lorneZa.Services.Deployment.Http;
using lorneZa.Services.Deployment.IIS;
using lorneZa.Services.Deployment.PowerShell;
using lorneZa.Services.Deployment.Variables;
using lorneZa.Services.Package;
using Serilog;

public class Program
{
   public static void Main(string[] args)
   {
      // This instance serves only the startup steps below. The DI container builds its own
      // CertificateService singleton for the running services.
      CertificateService certificateService = new CertificateService();

      // The log path is built from the executing assembly's folder, not the working directory, so
      // logs land beside the binaries however the process is started. Files roll daily with the
      // date inserted before the extension. At most 31 are kept, each capped at 1,073,741,824
      // bytes (1024 * 1024 * 1024).
      Log.Logger = new LoggerConfiguration()
         .MinimumLevel.Information()
         .WriteTo.File(
            Path.Combine(
               Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
               "Logs", "pelvaRia_agent_log_.txt"
            ),
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
            rollingInterval: RollingInterval.Day,
            retainedFileCountLimit: 31,
            fileSizeLimitBytes: 1024 * 1024 * 1024)
         .CreateLogger();
      Log.Information("Starting pelvaRia Agent...");

      WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

      builder.Logging.AddSerilog();
      // The interceptor runs on every gRPC call this host serves. Detailed errors send exception
      // messages back to callers. Incoming messages larger than 4 * 1024 * 1024 = 4,194,304 bytes
      // are rejected.
      builder.Services.AddGrpc(options =>
      {
         options.Interceptors.Add<ThumbprintAuthInterceptor>();

         options.EnableDetailedErrors = true;
         options.ResponseCompressionLevel = System.IO.Compression.CompressionLevel.Optimal;

         options.MaxReceiveMessageSize = 4 * 1024 * 1024;
      });
      // Outside the Windows service control manager this registration has no effect, so the same
      // binary also runs from a console.
      builder.Services.AddWindowsService(options =>
      {
         options.ServiceName = "pelvaRia Agent";
      });
      builder.Services.AddHostedService<AgentHeartbeatService>();
      // The certificate service is shared for the app's lifetime, while each deployment service
      // below gets a new instance every time it is resolved.
      builder.Services.AddSingleton<CertificateService>();
      builder.Services.AddTransient<PackageUploadService>();
      builder.Services.AddTransient<VariableSubstitutionService>();
      builder.Services.AddTransient<InternetInformationServicesService>();
      builder.Services.AddTransient<PowerShellService>();
      builder.Services.AddTransient<CertificateInstallationService>();
      builder.Services.AddTransient<ConfigurationTransformService>();

      // Named HttpClient for the pelvaRia HTTP Request step. Blocks RFC1918,
      // loopback, link-local (169.254.x cloud metadata), and CGNAT ranges at
      // TCP-connect time so a malicious / DNS-rebinding target can't reach the
      // agent's internal network. Disables redirects so the per-hop validator
      // sees every URL the request will resolve to. Set
      // HttpStep:AllowInternalTargets = true to opt back into internal targets.
      builder.Services.AddHttpClient("pelvaRiaHttpStep")
         .ConfigurePrimaryHttpMessageHandler(sp =>
         {
            IConfiguration cfg = sp.GetRequiredService<IConfiguration>();
            // This is read when the factory builds a handler, not per request, so a changed
            // setting applies to handlers created afterwards.
            bool allowInternal = cfg.GetValue<bool>("HttpStep:AllowInternalTargets", defaultValue: false);
            return new SocketsHttpHandler
            {
               AllowAutoRedirect = false,
               ConnectCallback = async (ctx, ct) =>
               {
                  // DNS-resolve + IP-pick up front so we can block the
                  // whole resolution before handing the connection to
                  // the inner stream. (Hostname-based blocking alone
                  // would allow 10.0.0.1.nip.io etc.)
                  IPAddress[] addrs = await Dns.GetHostAddressesAsync(ctx.DnsEndPoint.Host, ct);
                  IPAddress[] eligible = allowInternal ? addrs : addrs.Where(ip => !UrlSafetyValidator.IsDisallowedAddress(ip)).ToArray();
                  if (eligible.Length == 0)
                  {
                     throw new HttpRequestException(
                        "HTTP request target resolves only to blocked IP ranges (loopback, private, link-local, or cloud metadata). "
                        + "Set HttpStep:AllowInternalTargets = true to allow.");
                  }
                  // The socket connects to the filtered addresses, not the hostname. This means no
                  // second DNS lookup can substitute a different address. A socket created without
                  // an address family is dual-mode, so it can reach both IPv4 and IPv6 entries.
                  Socket s = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                  try
                  {
                     // ConnectAsync tries each eligible address in turn until one accepts.
                     await s.ConnectAsync(eligible, ctx.DnsEndPoint.Port, ct);
                     // The returned stream owns the socket, so disposing the stream closes it. The
                     // catch below covers failed or cancelled connects, where no stream exists to
                     // do that.
                     return new NetworkStream(s, ownsSocket: true);
                  }
                  catch
                  {
                     s.Dispose();
                     throw;
                  }
               }
            };
         });
      builder.Services.AddTransient<HttpRequestService>();

      WebApplication app = builder.Build();

      app.MapGrpcService<lorneZa.Services.Agent>();

      // Index 0 holds the executable path, so a length above 1 means at least one real argument.
      // The switches themselves are looked up in args.
      string[] commandLineArgs = Environment.GetCommandLineArgs();

      if (commandLineArgs.Length > 1 && commandLineArgs[1] != null)
      {
         // Replacement is checked first and exits with code 0. If both switches are passed, the
         // thumbprint is never shown.
         if (args.Contains("-replace-certificate"))
         {
            Console.WriteLine("Generating a replacement pelvaRia Agent certificate...");

            // A new certificate is generated on every call and takes the place of the existing one.
            using (var certificate = certificateService.GenerateCertificate("pelvaRia Agent"))
            {
               certificateService.SaveCertificate(certificate);
               
               Console.WriteLine("Replacement certificate generated.");
               Console.WriteLine($"New certificate thumbprint: {certificate.Thumbprint}");
               Environment.Exit(0);
            }
         }

         if (args.Contains("-show-thumbprint"))
         {
            Console.WriteLine("Fetching pelvaRia Agent certificate...");

            // LoadCertificate can return null here; a using block accepts a null resource.
            using (var certificate = certificateService.LoadCertificate("pelvaRia Agent"))
            {
               if (certificate != null)
               {
                  Console.WriteLine("pelvaRia Agent certificate thumbprint:");
                  Console.WriteLine(certificate.Thumbprint);
               }
               else
               {
                  Console.WriteLine("pelvaRia Agent certificate does not exist.");
               }

               Environment.Exit(0);
            }
         }
      }

      // An empty or missing value means this is a first run. An interactive prompt follows; an
      // unattended service start, whose console input is closed, stops with exit code 1 instead.
      string serverThumbPrint = AgentConfigurationService.GetServerCertificateThumbprint();

      if (string.IsNullOrEmpty(serverThumbPrint))
      {
         Console.WriteLine("It seems like this is your first time starting pelvaRia Agent on this machine.");

         Console.Write("Input pelvaRia Server certificate thumbprint: ");
         serverThumbPrint = Console.ReadLine();

         // Whitespace-only input loops back to the prompt. A null from ReadLine means end of
         // input.
         while (string.IsNullOrWhiteSpace(serverThumbPrint))
         {
            // Console input is closed, so no thumbprint can ever be read.
            if (serverThumbPrint == null)
            {
               Console.WriteLine("No console input to read the pelvaRia Server certificate thumbprint from. pelvaRia Agent is shutting down.");
               Log.Error("No pelvaRia Server certificate thumbprint is stored and none can be read from the console. pelvaRia Agent is shutting down.");
               Environment.Exit(1);
            }

            Console.WriteLine("Invalid certificate thumbprint.");
            Console.WriteLine("Input pelvaRia Server certificate thumbprint as shown on https://YOURSERVER/configuration/thumbprint section in your pelvaRia Server dashboard.");
            Console.Write("Input pelvaRia Server certificate thumbprint: ");
            serverThumbPrint = Console.ReadLine();
         }

         // The value is stored exactly as typed, including any surrounding spaces, since only
         // blank input was rejected.
         AgentConfigurationService.UpdateServerCertificateThumbprint(serverThumbPrint);
      }

      try
      {
         Console.WriteLine("Initializing pelvaRia Agent certificate...");
         // An existing certificate is kept as is; a new one is generated only when none loads. Any
         // exception while loading, generating or saving ends the process with code 1 before the
         // host starts.
         using (var certificate = certificateService.LoadCertificate("pelvaRia Agent"))
         {
            
            if (certificate == null)
            {
               Console.WriteLine("Generating pelvaRia Agent certificate...");
               using (var newCertificate = certificateService.GenerateCertificate("pelvaRia Agent"))
               {
                  certificateService.SaveCertificate(newCertificate);
                  Console.WriteLine("pelvaRia Agent certificate generated and saved in Local Machine pelvaRia certificate store.");
                  Console.WriteLine($"pelvaRia Agent certificate thumbprint: {newCertificate.Thumbprint}");
                  Console.WriteLine("Please save the thumprint for future reference. It will be required when adding this machine to pelvaRia Server.");
               }
            }
         }
      }
      catch (Exception exception)
      {
         Log.Error(exception, "Unable to initialize agent certificate");
         Log.Error("pelvaRia Agent is shutting down.");
         Environment.Exit(1);
      }

      // Both null-conditional steps let version be null. String concatenation then prints an empty
      // version instead of throwing.
      string version = Assembly.GetExecutingAssembly()?.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version;

      Log.Information("Trusting server certificate thumbprint: {ServerThumbprint}", serverThumbPrint);
      Console.WriteLine("pelvaRia Agent version " + version + " ready.");
      // Run blocks until the host is stopped, either by the service control manager or by console
      // shutdown.
      app.Run();

   }
}
