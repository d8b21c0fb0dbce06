using Obmelor.Gateway.Configuration;
using Obmelor.Gateway.Diagnostics;
using Obmelor.Gateway.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Hosting.Systemd;
using Microsoft.Extensions.Hosting.WindowsServices;
using Serilog;
using Serilog.Settings.Configuration;

internal class Program
{
    static int Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
        {
            Args = args,

            // Resolve content relative to the executable's directory, so
            // where the service happens to start from does not matter.
            ContentRootPath = AppContext.BaseDirectory,
        });

        // The host also registers its own default logging providers; clear
        // them so the one Serilog pipeline is the only output in the journal.
        builder.Logging.ClearProviders();

        // The Console and File sink assemblies are named explicitly, so configuration resolves
        // those sinks without relying on assembly discovery.
        var configurationReader = new ConfigurationReaderOptions(
            typeof(Serilog.ConsoleLoggerConfigurationExtensions).Assembly,
            typeof(Serilog.FileLoggerConfigurationExtensions).Assembly);
        var logger = new LoggerConfiguration()
            .ReadFrom.Configuration(builder.Configuration, configurationReader)
            .CreateLogger();
        // Main's own Log.Fatal and Log.CloseAndFlush calls go through this same logger, including
        // failures before or after the host runs.
        Log.Logger = logger;
        // With dispose: true the logging provider disposes the logger along with the host. The
        // CloseAndFlush calls below still flush it on every exit path.
        builder.Logging.AddSerilog(logger, dispose: true);

        var options = new GatewayOptions();
        // Options are bound once into a plain instance and registered as a singleton, so
        // configuration edits made after startup are not seen.
        builder.Configuration.GetSection(GatewayOptions.SectionName).Bind(options);

        // --validate checks the configuration and exits without starting the
        // host; otherwise validation runs in StartAsync, where a bad value
        // fails the host immediately.
        if (args.Contains("--validate"))
        {
            var validationErrors = options.Validate();
            if (validationErrors.Count == 0)
            {
                Console.WriteLine(
                    $"Configuration is valid: listen {options.ListenAddress}:{options.ListenPort} " +
                    $"-> upstream {options.UpstreamHost}:{options.UpstreamPort}");
                Log.CloseAndFlush();
                return 0;
            }

            Console.Error.WriteLine("Gateway configuration is invalid:");
            foreach (var error in validationErrors)
            {
                Console.Error.WriteLine("  - " + error);
            }

            Log.CloseAndFlush();
            return 78; // EX_CONFIG
        }

        builder.Services.AddSingleton(options);
        builder.Services.AddSingleton<GatewayMetrics>();
        builder.Services.AddSingleton<TcpRelayService>();
        // TcpRelayService is one singleton that also runs as the hosted service. Anything
        // injecting it reads ActiveConnections and BoundEndpoint from the running instance, not
        // from a second copy.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<TcpRelayService>());
        builder.Services.AddHostedService<GatewayHealthService>();

        // Dual target: a systemd *service* on Linux, a Windows *service* on
        // Windows, a plain console process everywhere else. Each registration
        // only takes effect when running under its own service manager.
        builder.Services.AddWindowsService(o => o.ServiceName = "ObmelorGateway");
        builder.Services.AddSystemd();

        try
        {
            builder.Build().Run();
            return 0;
        }
        catch (OptionsValidationException ex)
        {
            // TcpRelayService.StartAsync throws this, and its message already lists every error,
            // so only the message is logged.
            Log.Fatal(ex.Message);
            return 78; // EX_CONFIG: do not restart-loop on bad config
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Obmelor Gateway terminated unexpectedly");
            return 1;
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }
}
