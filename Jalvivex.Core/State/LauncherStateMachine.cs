namespace Jalvivex.Core.State;

/// <summary>
/// Machine à états du launcher. Source de vérité unique, exposée à l'UI via le binding de
/// l'application. Le bouton « Jouer » ne s'active que dans <see cref="LauncherState.Ready"/>.
/// </summary>
public sealed class LauncherStateMachine
{
    /// <summary>
    /// Any transition not listed here throws. Ready is reached only from Verification, and Erreur
    /// only leads back to Verification or NonInstalle.
    /// </summary>
    private static readonly Dictionary<LauncherState, LauncherState[]> Allowed = new()
    {
        [LauncherState.NonInstalle]       = new[] { LauncherState.Verification, LauncherState.MiseAJourLauncher, LauncherState.Telechargement, LauncherState.ServeurHorsLigne, LauncherState.Erreur },
        [LauncherState.Verification]      = new[] { LauncherState.Telechargement, LauncherState.Reparation, LauncherState.Installation, LauncherState.MiseAJourLauncher, LauncherState.ServeurHorsLigne, LauncherState.Erreur, LauncherState.Ready, LauncherState.NonInstalle },
        [LauncherState.Telechargement]    = new[] { LauncherState.Pause, LauncherState.Installation, LauncherState.Verification, LauncherState.Erreur, LauncherState.ServeurHorsLigne },
        [LauncherState.Pause]             = new[] { LauncherState.Telechargement, LauncherState.Erreur },
        [LauncherState.Installation]      = new[] { LauncherState.Verification, LauncherState.Erreur },
        [LauncherState.Reparation]        = new[] { LauncherState.Telechargement, LauncherState.Installation, LauncherState.Verification, LauncherState.Erreur },
        [LauncherState.MiseAJourLauncher] = new[] { LauncherState.Erreur, LauncherState.Verification },
        [LauncherState.ServeurHorsLigne]  = new[] { LauncherState.Verification, LauncherState.Erreur },
        [LauncherState.Erreur]            = new[] { LauncherState.Verification, LauncherState.NonInstalle },
        [LauncherState.Ready]             = new[] { LauncherState.Verification, LauncherState.Telechargement, LauncherState.MiseAJourLauncher, LauncherState.ServeurHorsLigne, LauncherState.Erreur },
    };

    public LauncherState Current { get; private set; } = LauncherState.NonInstalle;

    /// <summary>Déclenchée à chaque transition (ancien, nouveau) — pour le log et l'UI.</summary>
    public event Action<LauncherState, LauncherState>? Changed;

    public bool CanLaunchGame => Current == LauncherState.Ready;

    /// <summary>
    /// Staying in the current state always counts as allowed, matching the no-op in TransitionTo.
    /// </summary>
    public bool CanTransitionTo(LauncherState next) => next == Current || Allowed[Current].Contains(next);

    public void TransitionTo(LauncherState next)
    {
        // Re-entering the current state returns early without raising Changed.
        if (next == Current) return;
        if (!Allowed[Current].Contains(next))
            throw new InvalidOperationException($"transition interdite: {Current} -> {next}");
        LauncherState previous = Current;
        Current = next;
        // Changed fires after Current is updated, so handlers already see the new state.
        Changed?.Invoke(previous, next);
    }

    /// <summary>
    /// Passe en Prêt si le rapport de préparation est clair ; sinon reste sur l'état courant et renseigne
    /// la première cause bloquante.
    /// </summary>
    public bool TryBecomeReady(ReadinessReport report, out string? blocker)
    {
        // If there is a blocker, no transition is attempted. Otherwise TransitionTo still throws
        // when Ready is not reachable from the current state.
        blocker = report.FirstBlocker();
        if (blocker is not null) return false;
        TransitionTo(LauncherState.Ready);
        return true;
    }
}
