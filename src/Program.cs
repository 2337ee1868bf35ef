using Microsoft.AspNetCore;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Serilog;
using Serilog.Events;

namespace RenvoRio.Web
{
    public class Program
    {
        public static void Main(string[] args)
        {
            // Run blocks until the host shuts down, so the logger set below is configured only
            // after the service stops; nothing logged while it runs uses this configuration.
            CreateHostBuilder(args).Build().Run();

            Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .CreateLogger();

        }

        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    // Startup is where services and the request pipeline are configured;
                    // UseIISIntegration applies when hosted behind IIS.
                    webBuilder.UseStartup<Startup>()
                    .UseIISIntegration();
                });

    }
}
