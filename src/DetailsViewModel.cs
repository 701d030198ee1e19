/*
 * Backs the detail screen for one finding: Back asks the main view model to restore the results
 * screen it came from, and CopyId puts the finding's id on the clipboard, reporting the outcome
 * through Copied.
 */
using System.Windows;
using System.Windows.Input;

namespace CalraRex.Scanner.App;

public sealed class DetailsViewModel : ObservableObject
{
    private string? _copied;

    public DetailsViewModel(MainViewModel main, FindingItem item)
    {
        Item = item;
        BackCommand = new RelayCommand(main.BackToResults);
        CopyIdCommand = new RelayCommand(() =>
        {
            // Clipboard.SetText can throw, so the catch turns a failure into a message instead of
            // an error.
            try { Clipboard.SetText(item.Id); Copied = "Copiado"; }
            catch { Copied = "No se pudo copiar"; }
        });
    }

    public FindingItem Item { get; }
    public ICommand BackCommand { get; }
    public ICommand CopyIdCommand { get; }

    public string? Copied
    {
        get => _copied;
        private set => Set(ref _copied, value);
    }
}
