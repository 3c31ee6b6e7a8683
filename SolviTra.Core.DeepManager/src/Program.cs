/*
 * Starts the desktop app: configures Avalonia with platform detection, the Inter font, trace
 * logging and ReactiveUI, then runs the classic desktop lifetime.
 */
using System;
using Avalonia;
using Avalonia.ReactiveUI;

namespace SolviTra.Core.DeepManager;

internal static class Program
{
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace()
            .UseReactiveUI();
}
