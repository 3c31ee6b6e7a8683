/*
 * Declares a version-control service that acts on repositories named by working directory. It
 * covers staging, committing, pushing, pulling, resetting to a commit, cloning, and reading
 * history and file contents. Completed steps are announced through events carrying the directory,
 * and three shared strings are exposed as static properties.
 */
using System.Collections.Generic;

namespace SolviTra.Core.Infrastructure.GitVersioning
{
    public interface IGitVersionService
    {
        public static string MainBranch { get; } = "main";
        public static string TempBranch { get; } = "temp";
        public static string GitExtension { get; } = ".git";

        /// <summary>
        /// None is 0, so the default value of the out parameter reads as no error.
        /// </summary>
        public enum PullError
        {
            None = 0,
            LocalChangesExist = 1,
            RemoteNotExist = 2,
        }

        public enum PushError
        {
            None = 0,
            LocalChangesExist = 1,
        }

        public delegate void StagedEventHandler(string workingDirectory);
        public delegate void CommittedEventHandler(string workingDirectory, string commitID, string commitSummary, string commitDescription);
        public delegate void PushedEventHandler(string workingDirectory);
        public delegate void PulledEventHandler(string workingDirectory, string commitID);
        public delegate void ResetDoneEventHandler(string workingDirectory, string commitID);
        /// <summary>
        /// JobCancelled carries no directory, unlike every other event here.
        /// </summary>
        public delegate void JobCancelledEventHandler();
        public event StagedEventHandler Staged;
        public event CommittedEventHandler Committed;
        public event ResetDoneEventHandler ResetDone;
        public event PushedEventHandler Pushed;
        public event PulledEventHandler Pulled;
        public event JobCancelledEventHandler JobCancelled;

        public void InitializeRepository(string workingDirectory);

        public void Stage(string workingDirectory);
        public void Commit(string workingDirectory, string summary, string description);
        /// <summary>
        /// Push and Pull return a bool and give an error code through the out parameter.
        /// </summary>
        public bool Push(string workingDirectory, out PushError pushError);
        public bool Pull(string workingDirectory, out PullError pullError);
        public void Reset(string workingDirectory, string commitID);
        public void Cancel();

        public IList<Commit> GetCommits(string workingDirectory);
        public string GetCurrentCommit(string workingDirectory);
        public bool IsExistLocalChanges(string workingDirectory);
        /// <summary>
        /// Both listing methods hand the directories back through an out list alongside a bool
        /// result.
        /// </summary>
        public bool GetAllWorkingDirectoriesFromLocal(out List<string> workingDirectories);
        public bool GetAllWorkingDirectoriesFromRemote(out List<string> workingDirectories);
        public bool Show(string workingDirectory, string fileName, out string content);
        public bool Clone(string uri, string directory);
    }
}
