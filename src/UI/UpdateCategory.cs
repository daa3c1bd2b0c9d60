/*
 * Request kinds the update checker's worker switches on; zero means unknown.
 */
namespace Ixtelin.Daltevia.UI
{
    public enum UpdateCategory
    {
        unknown = 0,
        forceUpdates,
        ConfiguratorWantsUpdates,
        installConfigurator,
        UpdaterCheckTimerExpired,
    };
}
