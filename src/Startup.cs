using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Serialization;

namespace RenvoRio.Web
{
	public class Startup
	{
		public Startup(IConfiguration configuration)
		{
			Configuration = configuration;
		}

		public IConfiguration Configuration { get; }

		// This method gets called by the runtime. Use this method to add services to the container.
		public void ConfigureServices(IServiceCollection services)
		{
			// Endpoint routing is turned off so the UseMvc call below can use classic MVC routing.
			// Newtonsoft.Json reads the [JsonProperty] names of VenNotaFiscal, and the default contract
			// resolver keeps the property names of the replies as written.
			services.AddMvc(o => o.EnableEndpointRouting = false)
				.AddNewtonsoftJson(o => o.SerializerSettings.ContractResolver = new DefaultContractResolver());

			services.Configure<IISOptions>(c =>
			{
				c.ForwardClientCertificate = false;
			});
		}

		// This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
		public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
		{
			if (env.IsDevelopment())
			{
				app.UseDeveloperExceptionPage();
			}

			// UseDefaultFiles only rewrites the path, so it has to come before UseStaticFiles for
			// index files to be served.
			app.UseDefaultFiles();

			app.UseStaticFiles();

			app.UseMvc();

			// Placed after MVC, it handles only requests that MVC did not answer.
			app.UseFileServer();
		}
	}
}
