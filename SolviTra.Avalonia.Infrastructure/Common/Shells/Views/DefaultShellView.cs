using Avalonia.Controls;

namespace SolviTra.Avalonia.Infrastructure.Common.Shells.Views;

/// <summary>
/// Base of the application's shell window; it keeps the Window look (Window's style key).
/// </summary>
public class DefaultShellView : Window
{
}
