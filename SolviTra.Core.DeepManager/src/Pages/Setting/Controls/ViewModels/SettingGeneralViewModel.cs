/*
 * A settings view model that adds no state or behavior to its base, apart from a factory delegate
 * type.
 */
namespace SolviTra.Core.DeepManager.Pages.Setting.Controls.ViewModels
{
    public class SettingGeneralViewModel : SolviTra.Avalonia.Infrastructure.Common.ViewModelBase
    {
        public SettingGeneralViewModel()
        {
         
        }


        public delegate SettingGeneralViewModel Factory();
    }
}
