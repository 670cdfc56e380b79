/*
 * Builds the launcher from its saved settings. It creates the update service and the CMS client
 * first. Then it shows the window, bound to the view model. Only after that does it await the view
 * model's startup. On exit both clients are disposed.
 */
using System.Windows;
using Jalvivex.Core;
using Jalvivex.Core.Cms;
using Jalvivex.Launcher.ViewModels;

namespace Jalvivex.Launcher
{
    // Démarrage : les réglages, les services, la vue-modèle et la fenêtre.
    public partial class App : Application
    {
        private LauncherService? _service;
        private CmsClient? _cms;

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            var parametres = Parametres.Charger();
            _service = new LauncherService(new LauncherOptions
            {
                ClientRoot = Environment.ExpandEnvironmentVariables(parametres.DossierClient),
                ChannelUrl = parametres.UrlCanal,
                BaseUrl = parametres.UrlMisesAJour,
                PublicKeyBase64 = parametres.ClePublique,
                LauncherVersion = typeof(App).Assembly.GetName().Version!,
                Parallel = parametres.TelechargementsParalleles,
            });
            _cms = new CmsClient(parametres.UrlCms);
            var vueModele = new MainViewModel(_service.Machine, _service, _cms);
            MainWindow = new MainWindow { DataContext = vueModele };
            MainWindow.Show();
            // Show runs before this await, so the window is visible while startup work such as
            // refreshing runs.
            await vueModele.DemarrerAsync();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Null-conditional because OnStartup may have thrown before either field was assigned.
            _service?.Dispose();
            _cms?.Dispose();
            base.OnExit(e);
        }
    }
}
