/*
 * Registers the train page's view models with the Autofac container when the module is loaded.
 * Each is InstancePerDependency, so every resolve builds a new instance and no view model state is
 * shared between resolves; shared data has to come through an injected dependency.
 */
using Autofac;
using SolviTra.Core.DeepManager.Pages.Train.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Train.Dialogs.ViewModels;

namespace SolviTra.Core.DeepManager.Pages.Train
{
    public class TrainManagerUIModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<TrainManagerViewModel>().InstancePerDependency();
            builder.RegisterType<TrainDataListViewModel>().InstancePerDependency();
            builder.RegisterType<LeftMenuBarViewModel>().InstancePerDependency();
            builder.RegisterType<TrainAddModelListViewModel>().InstancePerDependency();
            builder.RegisterType<TrainProgressViewModel>().InstancePerDependency();
            builder.RegisterType<ValidationImageViewModel>().InstancePerDependency();
            builder.RegisterType<TrainAddListDialogViewModel>().InstancePerDependency();
        }
    }
}
