/*
 * Wraps Autofac's service provider factory and extends the container builder with project options.
 * CreateBuilder reads AppBuildOptions and AppBuildContext from their Singleton holders, so both
 * must be set before the host builds its container. Depending on AppBuildContext's feature
 * switches, it adds a source that resolves concrete types nobody registered, filtered by
 * namespace, and runs the context's advanced registration with
 * AutoDiscoverServiceRegisterTypeFilter. Building the provider itself is left to the Autofac
 * factory.
 */
using Autofac;
using Autofac.Builder;
using Autofac.Core;
using Autofac.Extensions.DependencyInjection;
using Autofac.Features.ResolveAnything;
using MileZo.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Text.RegularExpressions;

namespace MileZo.WebApp.Hosting
{
    public class AppServcieProviderFactory : IServiceProviderFactory<ContainerBuilder>
    {
         readonly AutofacServiceProviderFactory _innerFactory;

        public AppServcieProviderFactory()
        {
            // No extra Autofac configuration callback; all additions happen in CreateBuilder.
            _innerFactory = new AutofacServiceProviderFactory(configurationAction: null);
        }


        public ContainerBuilder CreateBuilder(IServiceCollection services)
        {

            var appBuildOptions = Singleton<AppBuildOptions>.Instance;
            if (appBuildOptions == null) {
                // Fails fast with an explicit message instead of a later failure deeper in
                // container setup.
                throw new NullReferenceException("Singleton<AppBuildOptions>.Instance is null");
            }


            // The inner factory copies the IServiceCollection registrations into the Autofac
            // builder before the additions below.
            var builder = _innerFactory.CreateBuilder(services);

            // Auto register not registered Type 
            if (Singleton<AppBuildContext>.Instance.FeatureSwitch.IsEnableNotRegisteredTypeResolve)
            {
                builder.RegisterSource(CreateNotAlreadyRegisteredSource(appBuildOptions.UnregisteredTypeResolveNamespacePattern));
            }

            if (Singleton<AppBuildContext>.Instance.FeatureSwitch.IsEnableAdvancedServiceRegister)
            {
                var context = Singleton<AppBuildContext>.Instance;
                var solroVanContext = SolroVanContexts.Context;
                var logger = context.BootstrapLogger;
                logger.LogInformation("Configure AdvancedServiceRegister");
                // The filter may be null when the options leave it unset.
                solroVanContext.AdvancedServiceRegister(builder, context, appBuildOptions.AutoDiscoverServiceRegisterTypeFilter);
                logger.LogInformation("Configure AdvancedServiceRegister completed");
            }


            return builder;
        }

        public IServiceProvider CreateServiceProvider(ContainerBuilder containerBuilder)
        {
            return _innerFactory.CreateServiceProvider(containerBuilder);
        }

        internal static IRegistrationSource CreateNotAlreadyRegisteredSource(string unRegistedTypeResolvePattern)
        {
            // With no pattern every concrete type qualifies; otherwise the type's namespace, empty
            // for the global namespace, must match the pattern, ignoring case.
            return new AnyConcreteTypeNotAlreadyRegisteredSource(t => 
                !string.IsNullOrEmpty(unRegistedTypeResolvePattern) 
                ? Regex.IsMatch(t.Namespace ?? string.Empty, unRegistedTypeResolvePattern	, RegexOptions.IgnoreCase | RegexOptions.Compiled): true)
                {
                RegistrationConfiguration = registrationBuilder =>
                {
                    // Runs each time an instance from this source is about to be built; it logs
                    // only when the build context and its bootstrap logger both exist, and
                    // otherwise does nothing.
                    registrationBuilder.OnPreparing((PreparingEventArgs args) =>
                    {
                        var appBuildContext = Singleton<AppBuildContext>.Instance;
                        if (appBuildContext == null) {
                            return;
                        }

                        var bootstrapLogger = appBuildContext.BootstrapLogger;
                        if (bootstrapLogger == null) {
                            return;
                        }
                            
                        bootstrapLogger.LogInformation($"Unregisted Type Found: {args.Service.Description}");
                    });

                }
            };
        }
    }
}
