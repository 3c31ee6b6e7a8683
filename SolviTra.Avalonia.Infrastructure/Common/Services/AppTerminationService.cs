namespace SolviTra.Avalonia.Infrastructure.Common.Services;

public class AppTerminationService : IAppTerminationService
{
    public event Action? TerminationRequested;

    /// <summary>
    /// The event is raised synchronously, and with no subscribers a request does nothing.
    /// </summary>
    public void RequestTermination() => TerminationRequested?.Invoke();
}
