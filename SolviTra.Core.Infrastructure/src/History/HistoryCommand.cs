namespace SolviTra.Core.Infrastructure.History
{
    /// <summary>
    /// Base of undoable commands. A new command is rewinded (not yet run); Execute runs Forward
    /// and ExecuteInverse runs Backward.
    /// </summary>
    public abstract class HistoryCommand : IHistoryCommand
    {
        public bool IsRewinded { get; private set; } = true;

        public void Execute()
        {
            Forward();
            IsRewinded = false;
        }

        public void ExecuteInverse()
        {
            Backward();
            IsRewinded = true;
        }

        protected abstract void Forward();

        protected abstract void Backward();

        protected virtual void Dispose(bool disposing)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
