/*
 * Base class for settings stored as JSON in a file named after the config's class with a .cfg
 * extension, inside a given folder. Save writes the instance there, and both Load overloads fill
 * this same instance from that file, so loaded values replace those already set.
 */
using System.IO;
using SolviTra.Core.Infrastructure;
using SolviTra.Core.Infrastructure.Serialization;

namespace SolviTra.Core.NN.Structure
{
    public abstract class Config:NamedEntity
    {
        public delegate void ConfigCreatedEventHandler<T>(T config);

        public void Save(string configDir, params INamedEntity[] dependencies)
        {
            // Uses the runtime type name, while Load uses typeof(T); both name the same file when
            // T is the instance's own class.
            string configName = this.GetType().Name + ".cfg";
            
            string filePath = Path.Combine(configDir, configName);

            string directory = Path.GetDirectoryName(filePath);
            // GetDirectoryName returns null for a root path, and then nothing is written.
            if(directory == null)
                return;

            if (!Directory.Exists(directory))
                Directory.CreateDirectory(directory);   
            
            JsonConvertHelper.Save(filePath, this, dependencies);
            
        }

        public void Load<T>(string configDir, ConfigCreatedEventHandler<T> configCreated, params INamedEntity[] dependencies) where T : Config
        {
            string filePath = Path.Combine(configDir, typeof(T).Name + ".cfg");
            if (!File.Exists(filePath))
            {
                // A missing file lets the handler set defaults on this same instance, which is
                // then written so later loads find the file; the cast throws if the instance is
                // not a T.
                configCreated?.Invoke((T)this);
                Save(configDir, dependencies);
            }
            else
            {
                JsonConvertHelper.LoadToExistingTarget(filePath, (T)this, dependencies);
            }
        }

        public bool Load<T>(string configDir, params INamedEntity[] dependencies) where T : Config
        {
            string filePath = Path.Combine(configDir, typeof(T).Name + ".cfg");
            if (!File.Exists(filePath))
            {
                // A missing file leaves the current values untouched.
                return false;
            }
            else
            {
                JsonConvertHelper.LoadToExistingTarget(filePath, (T)this, dependencies);
                return true;
            }
        }
    }
}
