/*
 * Starts the web application. It configures the global Serilog logger at Information level, then
 * builds and runs a host that uses the Startup class and IIS integration.
 */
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
            Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .CreateLogger();

            // Run blocks until the host shuts down, so the logger is configured before it.
            CreateHostBuilder(args).Build().Run();
        }

        /// <summary>
        /// The method stays public and static under this name, so tools that find the host builder
        /// by convention can build the host without running Main.
        /// </summary>
        public static IHostBuilder CreateHostBuilder(string[] args) =>
            Host.CreateDefaultBuilder(args)
                .ConfigureWebHostDefaults(webBuilder =>
                {
                    webBuilder.UseStartup<Startup>()
                    .UseIISIntegration();
                });

    }
}
