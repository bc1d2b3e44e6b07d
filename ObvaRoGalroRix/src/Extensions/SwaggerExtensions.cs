/*
 * Registers and serves the OpenAPI description of the hub's HTTP API. The AddSwaggerGen extension
 * builds a v1 document from the controllers, their annotations and the assembly's XML doc file.
 * The UseSwagger extension serves that JSON and a Swagger UI under /swagger, styled with a custom
 * stylesheet.
 */
using System;
using System.IO;
using System.Reflection;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.OpenApi.Models;

namespace ObvaRo.GalroRix.Extensions
{
    public static class SwaggerExtensions
    {
        public static IServiceCollection AddSwaggerGen(this IServiceCollection services)
        {
            services.AddSwaggerGen(c =>
             {
                 c.SwaggerDoc("v1", new OpenApiInfo
                 {
                     Title = "ObvaRo Hub API",
                     Version = "v1",
                     Description = "Provides HTTP API calls for ObvaRo device control and ObvaRo Hub monitoring."
                 });
                 c.EnableAnnotations();
                 // The XML file is named after the assembly, so an assembly named X reads X.xml
                 // from AppContext.BaseDirectory.
                 string xmlFile = Assembly.GetExecutingAssembly().GetName().Name + ".xml";
                 string xmlPath = Path.Combine(AppContext.BaseDirectory, xmlFile);
                 c.IncludeXmlComments(xmlPath);
             });

            return services;
        }

        public static IApplicationBuilder UseSwagger(this IApplicationBuilder app)
        {
            app.UseSwagger(o =>
                o.RouteTemplate = "swagger/{documentName}/swagger.json"
            );

            app.UseSwaggerUI(o =>
            {
                o.RoutePrefix = "swagger";
                // This URL must match RouteTemplate above with documentName "v1" from SwaggerDoc.
                o.SwaggerEndpoint("/swagger/v1/swagger.json", "ObvaRo Hub HTTP API V1");
                o.InjectStylesheet("/swagger/custom.css", "screen");
                o.DocumentTitle = "ObvaRo Hub Api";
            });

            return app;
        }
    }
}
