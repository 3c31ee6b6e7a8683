/*
 * Lifecycle control for training, plus saving the result to a named file.
 */
namespace SolviTra.Core.NN.Trainer
{
    public interface ITrainer
    {
        bool Start();

        bool Stop();

        bool Pause();

        bool Resume();

        void Save(string fileName);
    }
}
