/*
 * Configures an ASP.NET Core web host. ConfigureServices registers MVC controllers with views and
 * Newtonsoft JSON, and Configure builds the request pipeline in this order: static files, routing,
 * authorization, endpoints.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace ASLConnector
{
    public class Startup
    {
        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            // UseMemberCasing keeps JSON property names exactly as the C# members are declared
            // instead of converting them to camel case.
            services.AddControllersWithViews(ConfigureMvcOptions)
            .AddNewtonsoftJson(options => options.UseMemberCasing());
        }

        public void Configure(IApplicationBuilder app, IWebHostEnvironment env)
        {
            if (env.IsDevelopment())
            {
                app.UseDeveloperExceptionPage();
            }            
                       

            app.UseStaticFiles();

            // Routing must come before authorization and endpoints, so that the endpoint is chosen
            // before it is checked.
            app.UseRouting();
            app.UseAuthorization();            
            app.UseEndpoints(endpoints =>
            {                

                // An empty path maps to the Index action of the Home controller; the id segment is
                // optional.
                endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
            });


        }

        private void ConfigureMvcOptions(MvcOptions mvcOptions)
        {
        }
    }
}
