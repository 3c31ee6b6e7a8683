/*
 * Registers the data set page's view models and the open-data dialog view model with an Autofac
 * container builder, so they can be resolved by type. Autofac calls Load when the module is added
 * to a container builder; the module holds no state of its own.
 */
using Autofac;
using SolviTra.Core.DeepManager.Pages.DataSet.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.DataSet.Dialogs.ViewModels;

namespace SolviTra.Core.DeepManager.Pages.DataSet.Controls;

public class DataSetManagerUIModule : Autofac.Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // InstancePerDependency makes every resolution build a new view model, so two views asking
        // for the same type never share one instance or its state.
        builder.RegisterType<DataSetClassesViewModel>()
            .InstancePerDependency();

        builder.RegisterType<DataSetImageListViewModel>()
            .InstancePerDependency();

        builder.RegisterType<DataSetImageTopBarViewModel>()
            .InstancePerDependency();

        builder.RegisterType<DataSetImageViewModel>()
            .InstancePerDependency();
            
        builder.RegisterType<DataSetLabelInfomationViewModel>()
            .InstancePerDependency();

        builder.RegisterType<DataSetGroupViewModel>()
            .InstancePerDependency();

        builder.RegisterType<OpenDataDialogViewModel>()
            .InstancePerDependency();
    }
}
