/*
 * Registers the Test page's control view models and its model-load dialog view model with Autofac.
 * Each uses InstancePerDependency, so every resolve builds a new instance and no state is shared
 * between views. TestManagerViewModel and the view classes are not registered in this module.
 */
using Autofac;
using SolviTra.Core.DeepManager.Pages.Test.Controls.ViewModels;
using SolviTra.Core.DeepManager.Pages.Test.Controls.Views;
using SolviTra.Core.DeepManager.Pages.Test.Dialogs.ViewModels;
using SolviTra.Core.DeepManager.Pages.Test.Dialogs.Views;

namespace SolviTra.Core.DeepManager.Pages.Test;

public class TestManagerUIModule : Module {
    protected override void Load(ContainerBuilder builder) {
        builder.RegisterType<LeftMenuBarViewModel>().InstancePerDependency();

        builder.RegisterType<TestClassesViewModel>().InstancePerDependency();
        builder.RegisterType<TestClasswiseResultsViewModel>().InstancePerDependency();
        builder.RegisterType<TestImageListViewModel>().InstancePerDependency();
        builder.RegisterType<TestOverallResultViewModel>().InstancePerDependency();
        builder.RegisterType<TestImageTopViewModel>().InstancePerDependency();
        builder.RegisterType<TestImageViewModel>().InstancePerDependency();

        // Each resolve yields a fresh dialog view model.
        builder.RegisterType<TestModelLoadDialogViewModel>().InstancePerDependency();
    }
}
