/*
 * Holds the folders the application reads and writes as Json.NET-serializable settings, each
 * defaulting to a sibling of the working directory; Initialize creates any that are missing, one
 * after another.
 */
using Newtonsoft.Json;
using SolviTra.Core.Infrastructure.Logging;

namespace SolviTra.Core.Infrastructure;

public class PathConfig
{
    #region Properties

    [JsonProperty]
    public string LocalizationPath { get; set; } = $"..\\Localization";


    [JsonProperty]
    public string AuthorizationPath { get; set; } = $"..\\Authorization";


    [JsonProperty]
    public string RecipePath { get; set; } = $"..\\Recipe";


    [JsonProperty]
    public string CGModelPath { get; set; } = $"..\\ComputationGraph";


    [JsonProperty]
    public string ConfigPath { get; set; } = $"..\\Config";


    [JsonProperty]
    public string LogPath { get; set; } = $"..\\Log";


    [JsonProperty]
    public string ResultPath { get; set; } = $"..\\Result";


    [JsonProperty]
    public string IsolatedSerializablePath { get; set; } = $"..\\IsolatedSerializable";

    #endregion

    public void Initialize()
    {
        CreateDirectory(LocalizationPath);
        CreateDirectory(AuthorizationPath);
        CreateDirectory(RecipePath);
        CreateDirectory(CGModelPath);
        CreateDirectory(ConfigPath);
        CreateDirectory(LogPath);
        CreateDirectory(ResultPath);
        CreateDirectory(IsolatedSerializablePath);
    }

    /// <summary>
    /// Directory.CreateDirectory also creates missing parents. Failures such as an invalid path or
    /// denied access are logged and swallowed, so Initialize goes on with the next folder and never
    /// throws; a missing folder only shows up on a later read or write.
    /// </summary>
    private static void CreateDirectory(string path)
    {
        try
        {
            if (Directory.Exists(path) == false)
            {
                Directory.CreateDirectory(path);
            }
        }
        catch (Exception e)
        {
            LogHelper.Error($"{nameof(PathConfig)}.{nameof(CreateDirectory)}: 경로({path})에 디렉토리 만들기 도중 예외 발생 ", e);
        }
    }
}
