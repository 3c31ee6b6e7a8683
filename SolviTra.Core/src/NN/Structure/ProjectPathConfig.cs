/*
 * Stores the project's folder locations, each defaulting to a relative path that the file system
 * resolves against the process's current directory. Initialize creates nine of these folders when
 * they are missing; Model and TempGerberBackupPath are not created here.
 */
using Newtonsoft.Json;
using System.IO;

namespace SolviTra.Core.NN.Structure
{
    public class ProjectPathConfig : Config
    {
        /// <summary>
        /// Each property marked this way is written to and read from the .cfg file by
        /// Newtonsoft.Json, so the saved file overrides these defaults.
        /// </summary>
        [JsonProperty]
        public string LocalizationPath { get; set; } = @"..\Localization";

        [JsonProperty]
        public string AuthorizationPath { get; set; } = @"..\Authorization";

        [JsonProperty]
        public string RecipePath { get; set; } = @"..\Recipe";

        [JsonProperty]
        public string LibraryPath { get; set; } = @"..\Library";

        [JsonProperty]
        public string ConfigPath { get; set; } = @"..\Config";

        [JsonProperty]
        public string LogPath { get; set; } = @"..\Log";

        [JsonProperty]
        public string ResultPath { get; set; } = @"..\Result";

        /// <summary>
        /// A file path rather than a folder, so Initialize does not create it.
        /// </summary>
        [JsonProperty]
        public string TempGerberBackupPath { get; set; } = @"..\backUpGerber.xml";

        /// <summary>
        /// Root of the model folder tree; DirNode.Generate creates it when missing, not Initialize.
        /// </summary>
        [JsonProperty]
        public string Model { get; set; } = @"..\Model";

        [JsonProperty]
        public string IsolatedSerializablePath { get; set; } = @"..\IsolatedSerializable";

        [JsonProperty]
        public string TempBackupPath { get; set; } = @"..\BackupTemp";

        public void Initialize()
        {
            CreateDirectory(LocalizationPath);
            CreateDirectory(AuthorizationPath);
            CreateDirectory(RecipePath);
            CreateDirectory(LibraryPath);
            CreateDirectory(ConfigPath);
            CreateDirectory(LogPath);
            CreateDirectory(ResultPath);
            CreateDirectory(IsolatedSerializablePath);
            CreateDirectory(TempBackupPath);
        }

        /// <summary>
        /// Leaves an existing folder as it is, so Initialize can be called on every start.
        /// </summary>
        private static void CreateDirectory(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
    }
}
