/*
 * Bundles several history commands into one, so they are executed, inverted and disposed together.
 * Forward runs the children in their stored order and Backward runs their inverses in reverse, so
 * the last change is undone first. Groups may nest, and GetChilds flattens them.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SolviTra.Core.Infrastructure.History
{
    /// <summary>
    /// Undo 되면 그룹화된 커맨드 전체를 Undo합니다.<br/>
    /// Redo 되면 그룹화된 커맨드 전체를 Redo합니다.<br/>
    /// </summary>
    public class HistoryCommandGroup : HistoryCommand, IDisposable
    {
        #region Public

        /// <summary>
        /// <see cref="HistoryCommandGroup"/> 생성자
        /// </summary>
        public HistoryCommandGroup(IEnumerable<IHistoryCommand> commands)
        {
            // Copied into a list, so later changes to the passed sequence do not alter the group.
            Commands = commands.ToList();
        }

        /// <summary>
        /// 하위 커맨드 반환<br/>
        /// 직계가 아닌 하위 커맨드들도 반환합니다.
        /// </summary>
        public IEnumerable<T> GetChilds<T>() where T : IHistoryCommand
        {
            var result = new List<T>();
            foreach (var command in Commands)
            {
                // A nested group is searched rather than returned, so groups never appear in the
                // result even when T matches them.
                if (command is HistoryCommandGroup group)
                {
                    result.AddRange(group.GetChilds<T>());
                }
                else if (command is T child)
                {
                    result.Add(child);
                }
            }

            return result;
        }

        #endregion

        #region Private
        private IEnumerable<IHistoryCommand> Commands { get; }
        #endregion

        #region Protected
        protected override void Forward()
        {
            foreach (var command in Commands)
            {
                command.Execute();
            }
        }

        protected override void Backward()
        {
            // The stored order is walked backwards; for example, children A, B, C are inverted as
            // C, B, A.
            var commands = Commands.Reverse();
            foreach (var command in commands)
            {
                command.ExecuteInverse();
            }
        }

        private bool _disposedValue = false;
        protected override void Dispose(bool disposing)
        {
            if (!_disposedValue)
            {
                // Children are disposed only for an explicit dispose; the flag keeps a second call
                // from disposing them twice.
                if (disposing)
                {
                    foreach (var command in Commands)
                    {
                        command.Dispose();
                    }
                }

                _disposedValue = true;
                base.Dispose(disposing);
            }
        }
        #endregion
    }
}
