/*
 * Code-behind for a user control whose constructor only builds its content from the paired markup.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

namespace SolviTra.Core.DeepManager.Shell.Controls.Views;

public partial class TitleBarView : UserControl
{
    public TitleBarView()
    {
        // Without this call the control has no content from its markup.
        this.InitializeComponent();
    }

}
