/*
 * Main window shell; App sets a MainViewModel as DataContext, then shows it.
 */
using System.Windows;

namespace CalraRex.Scanner.App;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Builds the XAML-defined layout.
        InitializeComponent();
    }
}
