/*
 * Code-behind for an Avalonia user control whose content is defined in its markup; its only code
 * is a constructor that loads that markup.
 */
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Projektanker.Icons.Avalonia;
using SolviTra.Avalonia.CustomControl;
using SolviTra.Avalonia.Infrastructure.Localization;

namespace SolviTra.Core.DeepManager.Pages.Test.Controls.Views;

public partial class TestImageTopView : UserControl
{
    public TestImageTopView()
    {
        // Loads the control's markup. Named child controls exist only after this call, so any code
        // added to the constructor that touches them must come after it.
        InitializeComponent();
    }

}
