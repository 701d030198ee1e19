using System.Windows.Input;

namespace CalraRex.Scanner.App;

/// <summary>La pantalla de inicio; Error es el motivo por el que se volvió a ella, si lo hay.</summary>
public sealed class StartViewModel
{
    public StartViewModel(MainViewModel main) => StartCommand = new RelayCommand(main.GoScan);

    public string? Error { get; init; }
    public ICommand StartCommand { get; }
}
