/*
 * Holds the project path settings and reads or writes them in a Config folder one level above the
 * process's current directory.
 */
using System;

namespace SolviTra.Core.NN.Structure
{
    public class ConfigSet
    {
        /// <summary>
        /// This initial value is replaced by the constructor argument.
        /// </summary>
        public ProjectPathConfig Path { get; } = new ProjectPathConfig();

        public event Config.ConfigCreatedEventHandler<ProjectPathConfig> PathConfigCreated;

        public ConfigSet(ProjectPathConfig pathConfig)
        {
            Path = pathConfig;
        }

        public void Initialize()
        {
            // Nothing is loaded unless a PathConfigCreated handler is attached; with one, a
            // missing file is created from the defaults that handler sets.
            if (PathConfigCreated == null)
            {
                return;
            }

            string currentDirectory = Environment.CurrentDirectory;
            // Built with a backslash, so the path is Windows-style: a current directory of
            // C:\App\bin gives C:\App\bin\..\Config.
            string configDir = currentDirectory + "\\..\\Config";
            Path.Load<ProjectPathConfig>(configDir, PathConfigCreated);
        }

        public void Save()
        {
            string currentDirectory = Environment.CurrentDirectory;
            string configDir = currentDirectory + "\\..\\Config";
            Path.Save(configDir);
        }

        public void Save(Config config)
        {
            string currentDirectory = Environment.CurrentDirectory;
            string configDir = currentDirectory + "\\..\\Config";
            config.Save(configDir);
        }

        /// <summary>
        /// Returns false and keeps the current values when the file is missing.
        /// </summary>
        public bool Load()
        {
            string currentDirectory = Environment.CurrentDirectory;
            string configDir = currentDirectory + "\\..\\Config";

            var result = Path.Load<ProjectPathConfig>(configDir);

            return result;
        }
    }
}
