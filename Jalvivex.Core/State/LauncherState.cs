/*
 * Lists launcher states without explicit values, so they number from zero in order: NonInstalle is
 * 0 and Ready is 9.
 */
namespace Jalvivex.Core.State
{
    /// <summary>
    /// États visibles du launcher.
    /// </summary>
    public enum LauncherState
    {
        NonInstalle,
        Verification,
        Telechargement,
        Pause,
        Installation,
        Reparation,
        MiseAJourLauncher,
        ServeurHorsLigne,
        Erreur,
        Ready
    }
}
