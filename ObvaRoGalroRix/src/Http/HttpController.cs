using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Swashbuckle.AspNetCore.Swagger;
using Swashbuckle.AspNetCore.SwaggerGen;
using Swashbuckle.AspNetCore.SwaggerUI;
using System;
using System.IO;
using System.Linq;
using Microsoft.OpenApi.Models;
using System.Reflection;
using NLog;

namespace ObvaRo.GalroRix.Http
{
    /// <summary>
    /// Startup class: registers services, then builds the request pipeline.
    /// </summary>
    public class HttpController
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        // Set from configure, after startup
        private IServerAddressesFeature serverAddressesFeature;

        public HttpController(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        // This method gets called by the runtime. Use this method to add services to the container.
        public void ConfigureServices(IServiceCollection services)
        {
            // The registered Func reads the field at call time. Controllers therefore get the
            // value assigned in Configure, not the null present while services are registered.
            services.AddControllers();

            // Allow controllers to access the serverAddressesFeature instance (which is not available until after startup)
            services.AddSingleton<Func<IServerAddressesFeature>>(() => serverAddressesFeature);
            
            services.AddSwaggerGen( c =>
            {
                c.SwaggerDoc("v1", new OpenApiInfo
                {
                    Title = "GalroRix API", Version = "v1", Description = "Provides HTTP API calls for ObvaRo device control and ObvaRo Hub monitoring."
                });
                
                // Set the comments path for the Swagger JSON and UI.
                string xmlFile = Assembly.GetExecutingAssembly().GetName().Name + ".xml";
                string xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                // Expects the XML doc file next to the assembly and named after it, e.g.
                // "ObvaRo.GalroRix.xml".
                c.IncludeXmlComments(xmlPath);
            });
        }

        // This method gets called by the runtime. Use this method to configure the HTTP request pipeline.
        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }

            // Fetch the serverAddresses feature, to allow us to control thingy
            serverAddressesFeature = app.ServerFeatures.Get<IServerAddressesFeature>();

            // Swagger comes first, so its routes are answered before the SPA fallback. The "v1" in
            // the endpoint URL must match the SwaggerDoc name above.
            app.UseSwagger(o => { o.RouteTemplate = "swagger/{documentName}/swagger.json"; })
                .UseSwaggerUI(o =>
                {
                    o.RoutePrefix = "swagger";
                    o.SwaggerEndpoint("/swagger/v1/swagger.json", "ObvaRo Hub API V1");
                    // This stylesheet is served by UseStaticFiles further down the pipeline.
                    o.InjectStylesheet("/swagger/custom.css", "screen");
                    o.DocumentTitle = "ObvaRo Hub Api";
                });

            // Order matters. ExceptionHandler wraps everything after it, and RequestLogger sees
            // every request. The fallback must sit before static files and routing, so that its
            // second next() runs them again with the new path.
            app.UseMiddleware<ExceptionHandler>()
               .UseMiddleware<RequestLogger>()
               .Use(async (context, next) =>
                {
                    await next();               // May return 404 from anywhere in the pipeline

                    // Check for a 404 return AFTER the other middleware have run (e.g. Index.html is created by StaticFiles), 
                    // so it is not known whether 404 is appropriate until after the entire pipeline has returned.
                    // It this is not an API call (doesn't have an extension) then re-execute again to serve index.html, file not found
                    // will be returned to the client and the SPA router on the client side displays the appropriate content.

                    var path = context.Request.Path.Value;
                    // Example: a 404 for "/devices/3" is re-run as "/index.html", while "/api/x"
                    // and "/app.js" keep their 404.
                    if (context.Response.StatusCode == 404 && !Path.HasExtension(path) && !path.StartsWith("/api/"))
                    {
                        context.Request.Path = "/index.html";
                        await next(); // call the next middleware in the pipeline, with the path for "Index.html"
                    }
                })
               .UseStaticFiles()            // kinda treat everything as a file first
               .UseRouting()                // then try as API
               .UseEndpoints(ep =>
                {
                    ep.MapControllers();
                });
        }
    }
}
