// Replacement for ReactiveUI.Fody.Helpers.ReactiveAttribute (package ReactiveUI.Fody, not served by the NuGet
// mirror), written from its callers: the view models mark auto-properties [Reactive] so that they notify.
// The marker alone does nothing; the weaver in ../ReactiveUI.Fody (run by Fody through ../ReactiveUI.Fody.props)
// turns each marked auto-property's setter into ReactiveUI's RaiseAndSetIfChanged.
namespace ReactiveUI.Fody.Helpers;

[AttributeUsage(AttributeTargets.Property)]
public sealed class ReactiveAttribute : Attribute
{
}
