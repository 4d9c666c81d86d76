using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using MelveVo.Plugin.Misc.Passkeys.Factories;
using MelveVo.Plugin.Misc.Passkeys.Factories.Areas.Admin.Models;
using MelveVo.Plugin.Misc.Passkeys.Logger;
using MelveVo.Plugin.Misc.Passkeys.Services;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Configuration.DependencyInjection;
using MelveVo.Plugin.Misc.Passkeys.WebAuthnNop.Http;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.Passkeys.Infrastructure
{
    /// <summary>
    /// Represents object for the configuring services on application startup
    /// </summary>
    public class NopStartup : INopStartup
    {
        #region Methods

        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            services.AddScoped<TestDataPlugin>();
            services.AddScoped(_ => new ZENDATRALogger(enableLogging: true));

            services.AddScoped<IPasskeysCredentialService, PasskeysCredentialService>();
            services.AddScoped<IPasskeysCredentialAdminModelFactory, PasskeysCredentialAdminModelFactory>();
            services.AddScoped<ICustomerPasskeysModelFactory, CustomerPasskeysModelFactory>();

            services.AddTransient<FidoMetadataResilienceHandler>();

            services.AddWebAuthnSqlServer(
                    configureFidoHttpClientBuilder: builder =>
                    {
                        builder.AddHttpMessageHandler<FidoMetadataResilienceHandler>();
                    },
                    configureBackgroundIngest: options =>
                    {
                        options.ThrowExceptionOnFailure = false;
                        options.IngestInterval = TimeSpan.FromDays(7);
                    });

            var existingDescriptor = services.LastOrDefault(sd =>
                sd.ImplementationType?.Name == "PasskeysCredentialRepository");

            if (existingDescriptor is not null)
                services.Remove(existingDescriptor);
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => 11;

        #endregion
    }
}
