/*
 * An undoable command: Execute applies it, ExecuteInverse reverts it, and it is disposable.
 */
using System;

namespace SolviTra.Core.Infrastructure.History
{
    public interface IHistoryCommand : IDisposable
    {
        bool IsRewinded { get; }
        void Execute();
        void ExecuteInverse();
    }
}
