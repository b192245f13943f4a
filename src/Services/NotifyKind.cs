/*
 * One notification kind: settings key, label, description and default state.
 */
namespace SolviLin.Launcher.Services
{
    public sealed record NotifyKind(string Key, string Title, string Description, bool Default);
}
