using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using SolviTra.Avalonia.Infrastructure.Common.Converters.EventArgsConverters;

namespace SolviTra.Core.DeepManager.Shell.Controls.Views;

public class TitleBarView : UserControl
{
    public TitleBarView()
    {
        this.InitializeComponent();
    }

    /// <summary>
    /// Load the associated XAML file.
    /// </summary>
    [GeneratedCode("Avalonia.Generators.NameGenerator.InitializeComponentCodeGenerator", "11.2.5.0")]
    [ExcludeFromCodeCoverage]
    public void InitializeComponent(bool loadXaml = true)
    {
        if (loadXaml)
        {
            AvaloniaXamlLoader.Load(this);
        }
    }
}
