/*
 * Builds the app's service container on construction and catches exceptions escaping the UI
 * dispatcher, showing and logging them instead of letting the app close.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight.Messaging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace velveLin.Configure
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        internal readonly ServiceProvider _serviceProvider;
        public App()
        {
            var services = new ServiceCollection();
            ConfigureServices(services);
            _serviceProvider = services.BuildServiceProvider();
            // Attached after the provider is built, because the handler resolves a logger from it.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
        }

        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            Helpers.ShowError(e.Exception, "Critical error", _serviceProvider.GetService<ILogger<App>>());
            // Marking it handled stops WPF from ending the process.
            e.Handled = true;
        }

        private void ConfigureServices(IServiceCollection services)
        {
            services.AddHttpClient();
            // Singletons, so one instance is shared per provider.
            services.AddSingleton<Sync>();
            services.AddSingleton<MainViewModel>();
        }
    }
}
