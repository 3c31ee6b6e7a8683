using System;
using System.Collections.Generic;
using System.Linq;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.Infrastructure.History
{
    /// <summary>
    /// Source-View에서 수행된 커맨드들로 Undo / Redo를 기능을 제공합니다.
    /// </summary>
    public class HistoryService
    {
        #region Delegate
        public delegate void CurrentCommandIndexChangedEventHandler(int currentCommandIndex);
        public delegate void UndoableChangedEventHandler(bool undoable);
        public delegate void RedoableChangedEventHandler(bool redoable);
        #endregion

        #region Event
        public event CurrentCommandIndexChangedEventHandler CurrentCommandIndexChanged;
        public event UndoableChangedEventHandler UndoableChanged;
        public event RedoableChangedEventHandler RedoableChanged;
        #endregion

        #region Public
        public IReadOnlyCollection<IHistoryCommand> ReadOnlyCommands => Commands.AsReadOnly();

        /// <summary>
        /// 커맨드 수행
        /// </summary>
        public void Do(IHistoryCommand command)
        {
            if (command == null)
                return;

            // After this increment the index equals the count exactly when there is nothing to
            // redo. For example, with Count 5 and the index at 2 it becomes 3, and entries 3 and 4
            // are removed.
            CurrentCommandIndex++;

            // 현재 커맨드 개수가 기록된 커맨드 리스트의 마지막 인덱스 +1 이 아닌경우
            // <CurrentCommandIndex> + <PopCount>가 Count보다 작아지기 때문에 <마지막 인덱스 + 1> == <CurrentCommandIndex> 일때만 삭제 진행
            if (CurrentCommandIndex != Commands.Count)
                Commands.RemoveRange(CurrentCommandIndex, Commands.Count - CurrentCommandIndex);

            Commands.Add(command);

            // A command arriving already executed (not rewinded) is recorded without being run
            // again.
            if (command.IsRewinded)
                command.Execute();

            Undoable = CurrentCommandIndex != -1;
            Redoable = CurrentCommandIndex != Commands.Count - 1;
        }

        /// <summary>
        /// 커맨드 되돌림
        /// </summary>
        public void Undo()
        {
            // Index -1 means nothing is left to undo.
            if (CurrentCommandIndex == -1)
                return;

            var command = Commands[CurrentCommandIndex];
            CurrentCommandIndex--;

            // Skips the inverse when the command reports it is already rewound, so undo never runs
            // the same inverse twice.
            if (!command.IsRewinded)
                command.ExecuteInverse();

            Undoable = CurrentCommandIndex != -1;
            Redoable = CurrentCommandIndex != Commands.Count - 1;
        }

        public void Redo()
        {
            // The index sits on the last entry when there is nothing to redo.
            if (CurrentCommandIndex == Commands.Count - 1)
                return;

            CurrentCommandIndex++;

            var command = Commands[CurrentCommandIndex];
            if (command.IsRewinded)
                command.Execute();

            Undoable = CurrentCommandIndex != -1;
            Redoable = CurrentCommandIndex != Commands.Count - 1;
        }

        /// <summary>
        /// With dispose false the commands are dropped without being disposed, and the caller keeps
        /// responsibility for them.
        /// </summary>
        public void Clear(bool dispose = false)
        {
            if (dispose)
            {
                foreach (var command in Commands)
                {
                    command.Dispose();
                }
            }

            Commands.Clear();
            CurrentCommandIndex = -1;

            Undoable = false;
            Redoable = false;
        }

        /// <summary>
        /// Undo / Redo 할 때 한 번에 수행할 수 있도록 커맨드를 묶습니다.<br/>
        /// 예를 들면 Source를 번갈아 변경하며 발생한 커맨드들을 묶어서 한 번에 처리 가능합니다.<br/>
        /// 아이템 순서변경도 커맨드로 구현되어 있기 때문에 같이 처리됩니다. (드래그 & 드랍 Source 변경, 아이템 순서변경을 한 번에 취소 가능)
        /// </summary>
        public bool Group(int startIndex, int endIndex)
        {
            if (startIndex >= endIndex)
            {
                LogHelper.Error($"{nameof(HistoryService)}.{nameof(Group)}: 시작 인덱스({startIndex})가 끝 인덱스({endIndex})보다 큼");
                return false;
            }

            if (startIndex < 0 || endIndex > Commands.Count)
            {
                LogHelper.Error($"{nameof(HistoryService)}.{nameof(Group)}: 인덱스가 범위를 벗어남. 허용 범위[0 ~ {Commands.Count}], 실제 입력[{startIndex} ~ {endIndex}]");
                return false;
            }

            if (endIndex > CurrentCommandIndex)
            {
                LogHelper.Error($"{nameof(HistoryService)}.{nameof(Group)}: 수행한 커맨드만 그룹화할 수 있음");
                return false;
            }

            var subCommands = new List<IHistoryCommand>();
            for (var i = startIndex; i <= endIndex; i++)
            {
                subCommands.Add(Commands[i]);
            }

            // The range collapses into a single entry, so the index moves back by the number
            // removed minus one. For example, grouping 2..4 with the index at 5 leaves the index
            // at 3.
            Commands.RemoveRange(startIndex, subCommands.Count);
            Commands.Insert(startIndex, new HistoryCommandGroup(subCommands));
            // This changes CurrentCommandIndex without updating Undoable or Redoable, because the
            // redo tail is unaffected.
            CurrentCommandIndex -= subCommands.Count - 1;

            return true;
        }
        #endregion

        #region Private
        private List<IHistoryCommand> Commands { get; } = new List<IHistoryCommand>();
        private int _currentCommandIndex = -1;
        private bool _undoable = false;
        private bool _redoable = false;

        /// <summary>
        /// 현재 실행한 커맨드의 인덱스<br/>
        /// 초기값은 -1<br/>
        /// Undo 할 수 있는 스택의 최상단 인덱스
        /// </summary>
        public int CurrentCommandIndex
        {
            get => _currentCommandIndex;
            private set
            {
                if (_currentCommandIndex == value)
                    return;

                _currentCommandIndex = value;
                CurrentCommandIndexChanged?.Invoke(_currentCommandIndex);
            }
        }

        /// <summary>
        /// 실행한 커맨드가 존재할 때 true
        /// </summary>
        private bool Undoable
        {
            get => _undoable; set
            {
                if (_undoable == value)
                    return;

                _undoable = value;
                UndoableChanged?.Invoke(_undoable);
            }
        }

        /// <summary>
        /// 되돌린 커맨드 내역이 존재할 때 true
        /// </summary>
        private bool Redoable
        {
            get => _redoable; set
            {
                if (_redoable == value)
                    return;

                _redoable = value;
                RedoableChanged?.Invoke(_redoable);
            }
        }
        #endregion
    }
}
