namespace SolviTra.Avalonia.Infrastructure.Common.Services;

/// <summary>
/// Lets any part of the app ask the shell to close at once, without the usual confirmation.
/// </summary>
public interface IAppTerminationService
{
    event Action? TerminationRequested;

    void RequestTermination();
}
