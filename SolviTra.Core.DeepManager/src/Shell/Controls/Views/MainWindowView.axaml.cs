/*
 * Avalonia user control whose constructor only builds its content from the matching XAML markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Threading;

namespace SolviTra.Core.DeepManager.Shell.Controls.Views;



public partial class MainWindowView : UserControl
{
    public MainWindowView()
    {
        // Loads the markup-declared children; they do not exist until this call runs.
        this.InitializeComponent();
    }
}
