using Autofac;
using SolviTra.Avalonia.Infrastructure.Common.Dialogs.ViewModels;

namespace SolviTra.Avalonia.Infrastructure.Common.Dialogs;

/// <summary>
/// Registers the built-in dialog view models; every Show gets a fresh one.
/// </summary>
public class DialogUIModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SelectionBoxViewModel>().InstancePerDependency();
    }
}
