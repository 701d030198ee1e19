using System;
using System.Windows;
using System.Windows.Threading;
using CalraRex.Scanner.Core.Scanner;
using CalraRex.Scanner.Core.Reporting;

namespace CalraRex.Scanner.App;

public partial class App : Application
{
    private AppHost? _host;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnUiException;
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
        {
            // This handler can run before AppHost.Start has finished or after it failed, when
            // there is no logger yet, so the exception goes unlogged.
            if (_host is { } host)
                host.Log.Error("app", "excepción no controlada", a.ExceptionObject as Exception);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            if (_host is { } host)
                host.Log.Warn("app", "tarea con error no observado", a.Exception);
            // Marking the fault as observed keeps an unobserved task exception from escalating to
            // a process crash.
            a.SetObserved();
        };

        try
        {
            _host = AppHost.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "No se ha podido iniciar el analizador:\n\n" + ex.Message +
                "\n\nSi vuelve a pasar, avisa al Staff de CalraRex.",
                "CalraRex Security Scanner", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 means startup failed. Headless mode returns only 0 or 2, so a scheduler
            // can tell the two cases apart.
            Shutdown(1);
            return;
        }

        // `--analizar-a <ruta>`: el mismo análisis, sin abrir ventana, para programar o probar.
        int headless = Array.IndexOf(e.Args, "--analizar-a");
        // The flag must be followed by a path. A trailing flag on its own falls through to opening
        // the window.
        if (headless >= 0 && headless + 1 < e.Args.Length)
        {
            // No window is created here, so the exit code passed to Shutdown becomes the process
            // result.
            Shutdown(AnalyzeHeadless(_host, e.Args[headless + 1]));
            return;
        }

        var viewModel = new MainViewModel(_host);
        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;
        window.Show();

        // Comprobar si hay versión nueva de la herramienta y de las reglas, sin bloquear.
        _ = viewModel.CheckUpdatesAsync();
    }

    /// <summary>
    /// El análisis sin interfaz de `--analizar-a`: deja el informe y termina. El código devuelto
    /// es para que un programador de tareas pueda reaccionar: 0 si el informe se ha guardado y 2
    /// si no ha habido manera de analizar.
    /// </summary>
    private static int AnalyzeHeadless(AppHost host, string output)
    {
        try
        {
            var context = new ScanContext(host.Platform, host.Rules.Pack, host.Log);
            var result = new ScanPipeline().Run(context);
            var report = ReportBuilder.Build(result, host.Tool, host.Rules.Pack,
                host.Rules.Sha256, host.Rules.Source);
            ReportStore.Save(report, output);
            host.Log.Info("app", "análisis sin ventana guardado: " + result.Summary.StatusLabel);
            return 0;
        }
        catch (Exception ex)
        {
            host.Log.Error("app", "el análisis sin ventana ha fallado", ex);
            return 2;
        }
    }

    private void OnUiException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        _host?.Log.Error("ui", "error en la interfaz", e.Exception);
        MessageBox.Show(
            "Ha ocurrido un error inesperado. Se ha guardado en el registro de la aplicación.\n\n" + e.Exception.Message,
            "CalraRex Security Scanner", MessageBoxButton.OK, MessageBoxImage.Warning);
        // Marking the exception handled keeps the dispatcher running, so the app stays open after
        // the dialog.
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Log before disposing, because Dispose closes the logger.
        _host?.Log.Info("app", "cerrada");
        _host?.Dispose();
        base.OnExit(e);
    }
}
