using Newtonsoft.Json;
using SolviTra.Core.DeepManager.Core.Infomation;
using SolviTra.Core.Infrastructure.Serialization;

namespace SolviTra.Core.NN.Data
{
    /// <summary>
    /// What the program remembers between sessions: the recently opened projects and the folders
    /// and files last chosen in its dialogs. Kept as JSON in FilePath, relative to the working
    /// directory unless rooted.
    /// </summary>
    public class BackupData
    {
        public delegate void BackupDataLoadedEventHandler();
        public event BackupDataLoadedEventHandler? BackupDataLoaded;
        public delegate void BackupDataSavedEventHandler();
        public event BackupDataSavedEventHandler? BackupDataSaved;

        [JsonIgnore]
        public string FilePath { get; set; } = "BackupData.json";

        [JsonProperty] public string LastLoadingProjectPath { get; set; } = string.Empty;
        [JsonProperty] public string LastLoadingModelType { get; set; } = string.Empty;
        [JsonProperty] public string LastLoadingDirPath { get; set; } = string.Empty;
        [JsonProperty] public string LastLoadingImagePath { get; set; } = string.Empty;
        [JsonProperty] public string LastLoadingDataSetPolderPath { get; set; } = string.Empty;
        [JsonProperty] public string LastLoadingDataSetModelPath { get; set; } = string.Empty;
        [JsonProperty] public string LastLoadingTestPolderPath { get; set; } = string.Empty;
        [JsonProperty] public string LastLoadModelPath { get; set; } = string.Empty;

        /// <summary>
        /// One entry per project path, the most recently opened first.
        /// </summary>
        [JsonProperty] public List<RecentProjectSimpleInfo> RecentProjectSimpleInfos { get; set; } = new List<RecentProjectSimpleInfo>();

        public class RecentProjectSimpleInfo
        {
            [JsonProperty] public string LoadedProjectPath { get; set; } = string.Empty;
            [JsonProperty] public string DeepType { get; set; } = string.Empty;
            [JsonProperty] public DateTime ModifiedDate { get; set; }
        }

        /// <summary>
        /// Records a project that was just opened, moves it to the top of the recent list and
        /// saves.
        /// </summary>
        public void ProjectLoad(ProjectInfo projectInfo)
        {
            LastLoadingProjectPath = projectInfo.LoadedProjectPath;
            LastLoadingModelType = projectInfo.ModelType;
            LastLoadingDirPath = Path.GetDirectoryName(projectInfo.LoadedProjectPath) ?? string.Empty;
            RecentProjectSimpleInfos.RemoveAll(info => info.LoadedProjectPath == projectInfo.LoadedProjectPath);
            RecentProjectSimpleInfos.Insert(0, new RecentProjectSimpleInfo
            {
                LoadedProjectPath = projectInfo.LoadedProjectPath,
                DeepType = projectInfo.DeepType,
                ModifiedDate = projectInfo.ModifiedDate,
            });
            Save();
        }

        public void Save()
        {
            JsonConvertHelper.Save(FilePath, this);
            BackupDataSaved?.Invoke();
        }

        /// <summary>
        /// Returns false, keeping the current values, when no file has been saved yet.
        /// </summary>
        public bool Load()
        {
            if (!File.Exists(FilePath))
                return false;

            RecentProjectSimpleInfos.Clear();
            JsonConvertHelper.LoadToExistingTarget(FilePath, this);
            BackupDataLoaded?.Invoke();
            return true;
        }
    }
}
