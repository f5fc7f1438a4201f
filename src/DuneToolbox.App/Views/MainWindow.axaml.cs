/*
 * Avalonia window whose constructor builds its controls from the paired markup.
 */
using Avalonia.Controls;

namespace DuneToolbox.App.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Named controls exist only after this call.
        InitializeComponent();
    }
}
