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

public class TestImageTopView : UserControl
{
    public TestImageTopView()
    {
        InitializeComponent();
    }

    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.5.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            Avalonia.Markup.Xaml.AvaloniaXamlLoader.Load(this);
        }
    }
}
