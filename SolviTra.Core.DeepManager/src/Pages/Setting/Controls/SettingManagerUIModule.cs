/*
 * Registers the three settings view models with the Autofac container as per-dependency types, so
 * each resolve builds a new instance instead of sharing one.
 */
using Autofac;
using SolviTra.Core.DeepManager.Pages.Setting.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Setting.Dialogs.ViewModels;

namespace SolviTra.Core.DeepManager.Pages.Setting.Controls
{
    public class SettingManagerUIModule : Module
    {
        /// <summary>
        /// ViewModel DI 컨테이너에 등록
        /// </summary>
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<SettingGeneralViewModel>().InstancePerDependency();
            builder.RegisterType<SettingTrainDataViewModel>().InstancePerDependency();
            // The dialog view model is registered the same way, so each resolve of it creates its
            // own pair of child view models.
            builder.RegisterType<SettingDialogViewModel>().InstancePerDependency();
        }
    }
}
