/*
 * Avalonia user control whose constructor loads its paired XAML markup to build its content.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;

namespace SolviTra.Core.DeepManager.Pages.Home.Controls.Views
{
    public partial class HomeSampleView : UserControl
    {
        public HomeSampleView()
        {
            // Runs first, so named child controls exist before any other code touches them.
            InitializeComponent();
        }
    }
}
