namespace SolviTra.Avalonia.Infrastructure.Common.Shells.ViewModels;

/// <summary>
/// Marks the view model of the application's shell window (DefaultShellView).
/// </summary>
public interface IDefaultShellViewModel
{
}
