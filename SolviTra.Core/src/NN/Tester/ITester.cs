/*
 * Lifecycle control for a test run; each call reports success as a bool.
 */
namespace SolviTra.Core.NN.Tester
{
    public interface ITester
    {
        bool Start();
        bool Stop();
        bool Pause();
        bool Resume();
    }
}
