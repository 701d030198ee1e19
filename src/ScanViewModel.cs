/*
 * Drives one scan for the scan screen. It starts the pipeline on a background thread as soon as it
 * is built, marks each step running or done as progress arrives, and hands the result to the main
 * view model. Disposing cancels the scan, and a cancelled scan neither navigates nor reports an
 * error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CalraRex.Scanner.Core.Scanner;

namespace CalraRex.Scanner.App;

/// <summary>El análisis en marcha, paso a paso. Al salir de la pantalla se cancela.</summary>
public sealed class ScanViewModel : IDisposable
{
    private readonly CancellationTokenSource _cts = new();

    public ScanViewModel(MainViewModel main)
    {
        Steps = ScanSteps.All.Select(s => new StepItem(s)).ToList();
        CancelCommand = new RelayCommand(() => main.GoStart());
        // The task isn't awaited, and RunAsync catches its own exceptions.
        _ = RunAsync(main);
    }

    public IReadOnlyList<StepItem> Steps { get; }
    public ICommand CancelCommand { get; }

    private async Task RunAsync(MainViewModel main)
    {
        var host = main.Host;
        // Progress creado en el hilo de la interfaz avisa en ese mismo hilo.
        var progress = new Progress<ScanStep>(step =>
        {
            // A reported step becomes running and the previously running one becomes done; the
            // last step stays running until the screen changes.
            foreach (var item in Steps)
                if (item.Step == step) item.State = "running";
                else if (item.State == "running") item.State = "done";
        });
        var context = new ScanContext(host.Platform, host.Rules.Pack, host.Log);
        var token = _cts.Token;
        try
        {
            var result = await Task.Run(() => new ScanPipeline().Run(context, progress, token), token);
            // Run can finish after cancellation if it had passed its last check, so its result is
            // dropped here.
            if (token.IsCancellationRequested) return;
            main.PlayerName = result.Minecraft.Player;
            // PlayerLookupPending is set only when the command line gave a player name.
            main.PlayerLookupPending = result.Minecraft.Player is not null;
            main.GoResults(result);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            host.Log.Error("analisis", "el análisis ha fallado", ex);
            if (!token.IsCancellationRequested) main.GoStart("No se ha podido completar el análisis: " + ex.Message);
        }
    }

    public void Dispose() => _cts.Cancel();
}
