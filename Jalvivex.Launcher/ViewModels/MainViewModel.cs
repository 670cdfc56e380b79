/*
 * Binds a WPF launcher window to a state machine, plus an optional download service and an
 * optional CMS client. When either optional part is null, the matching actions do nothing. Every
 * Changed event from the machine re-raises change notifications for all state-derived properties
 * and asks WPF to re-query command availability. At startup the CMS is read first. Then the main
 * action either launches the game or runs a refresh, with progress reporters feeding the transfer
 * texts. The refresh may hand off to the updater, and afterwards the version labels are updated.
 * Article reading uses the last requested URL to discard late responses.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Jalvivex.Core;
using Jalvivex.Core.Cms;
using Jalvivex.Core.Diagnostics;
using Jalvivex.Core.Download;
using Jalvivex.Core.State;
using Jalvivex.Core.Update;

namespace Jalvivex.Launcher.ViewModels
{
    // La vue ne fait qu'afficher cet état. Toute la logique métier vit dans les services (Core).
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        private readonly LauncherStateMachine _machine;
        private readonly LauncherService? _service;
        private readonly CmsClient? _cms;
        /// <summary>
        /// Cancellation source of the refresh in progress: the pause command cancels it, and each
        /// new main action cancels the previous one before replacing it.
        /// </summary>
        private CancellationTokenSource? _travail;

        private double _pourcentage;
        private string _texteTransfere = "";
        private string _texteDebit = "";
        private string _texteRestant = "";
        /// <summary>
        /// Both version fields start as the same placeholder, so TexteVersions initially reads "— ·
        /// à jour" until a manifest is known.
        /// </summary>
        private string _versionInstallee = "—";
        private string _versionRequise = "—";
        private bool _estAgrandie;
        private string _nomCompte = "";
        private int _joueursConnectes;
        private bool _royaumeEnLigne;
        private Article? _articleOuvert;
        private bool _articleEnChargement;
        /// <summary>
        /// Records the most recently requested article. It serves as the stale-response check in
        /// OuvrirArticleAsync and as the target of the "on the site" command.
        /// </summary>
        private string? _urlArticleCourant;
        /// <summary>
        /// This class only ever assigns failure codes here, and a None step update never overwrites
        /// it, so an earlier error code stays until something else sets it.
        /// </summary>
        private ErrorCode _codeErreur;
        private string _statusDetail = "";

        /// <summary>
        /// Filled by RafraichirCmsAsync, which replaces the whole list only when the CMS returns at
        /// least one item.
        /// </summary>
        public ObservableCollection<Actualite> Actualites { get; } = new();

        public string UrlDiscord { get; init; } = "https://discord.gg/";

        // En mode démo (machine seule), aucun service n'est branché.
        public MainViewModel(LauncherStateMachine machine, LauncherService? service = null,
            CmsClient? cms = null)
        {
            _machine = machine;
            _service = service;
            _cms = cms;
            // The handler stays attached for the life of the machine, and it fires on every state
            // change whether or not the derived values actually differ.
            _machine.Changed += (_, _) => NotifierEtatDerive();

            // The can-execute predicate is BoutonPrincipalActif. WPF re-evaluates it when
            // NotifierEtatDerive calls InvalidateRequerySuggested.
            CommandePrincipale = new RelayCommand(_ => _ = ActionPrincipaleAsync(),
                _ => BoutonPrincipalActif);
            // Cancels the token that was passed to RefreshAsync. If no refresh has run yet,
            // _travail is null and nothing happens.
            CommandePause = new RelayCommand(_ => _travail?.Cancel());
            CommandeDiagnostic = new RelayCommand(_ => CopierDiagnostic());
            CommandeParametres = new RelayCommand(_ =>
            {
                // Les réglages s'ouvrent dans l'éditeur associé ; ils s'appliquent au démarrage suivant.
                try { Process.Start(new ProcessStartInfo { FileName = Parametres.Fichier, UseShellExecute = true }); }
                catch (Exception ex) { StatusDetail = ex.Message; }
            });
            // With no CMS the URL is null, and Ouvrir returns without opening anything.
            CommandeCompte = new RelayCommand(_ => Ouvrir(_cms?.AccountUrl));

            // A parameter that is not an Actualite becomes null, which OuvrirArticleAsync rejects
            // at once.
            CommandeArticle = new RelayCommand(a => _ = OuvrirArticleAsync(a as Actualite));
            CommandeFermerArticle = new RelayCommand(_ => ArticleOuvert = null);
            CommandeArticleSurLeSite =
                new RelayCommand(_ => Ouvrir(_urlArticleCourant));
            CommandeDossier = new RelayCommand(_ => OuvrirDossier());
            // The command parameter is appended to the public site URL, so "/regles" opens
            // PublicUrl + "/regles". A null parameter opens PublicUrl itself.
            CommandeLien = new RelayCommand(c => Ouvrir(_cms == null ? null : _cms.PublicUrl + c?.ToString()));
            CommandeDiscord = new RelayCommand(_ => Ouvrir(UrlDiscord));
        }

        /// <summary>
        /// If the machine already allows launching when this runs, the main action starts the game
        /// and shuts the launcher down straight after the news refresh.
        /// </summary>
        public async Task DemarrerAsync()
        {
            await RafraichirCmsAsync();
            await ActionPrincipaleAsync();
        }

        // Le CMS est un site grand public : il est interrogé AVANT toute connexion au serveur
        // de jeu. S'il ne répond pas, les actualités affichées restent telles quelles.
        public async Task RafraichirCmsAsync(CancellationToken cancellation = default)
        {
            if (_cms == null) return;
            // A null status is treated as offline. An online status with no player count shows
            // zero players.
            RealmStatus? status = await _cms.StatusAsync(cancellation);
            if (status != null)
            {
                RoyaumeEnLigne = status.IsOnline;
                JoueursConnectes = status.Online ?? 0;
            }
            else RoyaumeEnLigne = false;

            IReadOnlyList<NewsItem> news = await _cms.NewsAsync(3, cancellation);
            // An empty result, including an unreachable CMS, leaves the current list untouched.
            if (news.Count == 0) return; // on garde ce qui est affiché plutôt que de le vider
            Actualites.Clear();
            foreach (NewsItem n in news)
                Actualites.Add(new Actualite(n.Label(), n.Title, n.Url(_cms.PublicUrl), n.Id));
        }

        private static void Ouvrir(string? url)
        {
            // Blank or null URLs are dropped silently.
            if (string.IsNullOrWhiteSpace(url)) return;
            // HTTPS uniquement, jamais de file:// ni d'URI exotique.
            if (!url.StartsWith("https://", StringComparison.Ordinal)) return;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { /* pas de navigateur : on ignore */ }
        }

        /// <summary>
        /// Chooses between launching and refreshing. It does nothing in demo mode.
        /// </summary>
        private async Task ActionPrincipaleAsync()
        {
            if (_service == null) return; // démo : rien à faire sans service

            if (_machine.CanLaunchGame)
            {
                // Shutdown is reached only if Launch returns without throwing. On failure the
                // launcher stays open and shows GameLaunchFailed.
                try { _service.Launch(); Application.Current?.Shutdown(); }
                catch (Exception ex) { CodeErreur = ErrorCode.GameLaunchFailed; StatusDetail = ex.Message; }
                return;
            }

            _travail?.Cancel();
            _travail = new CancellationTokenSource();

            // Progress<T> captures the synchronization context current at construction, so these
            // callbacks run on the thread that invoked the command, which is where the bound
            // properties are set.
            IProgress<StepUpdate> etapes = new Progress<StepUpdate>(u =>
            {
                StatusDetail = u.Detail;
                // A step with ErrorCode.None updates the detail text but keeps any earlier error
                // code.
                if (u.Error != ErrorCode.None) CodeErreur = u.Error;
            });
            IProgress<DownloadProgress> octets = new Progress<DownloadProgress>(p => Appliquer(p));

            // Préparation + Transfert + Vérification
            await _service.RefreshAsync(etapes, octets, _travail.Token);

            // Le launcher s'est-il remplacé ?
            if (_service.UpdateReady != null)
            {
                // If HandOff throws, the error is shown and execution continues to the manifest
                // block below.
                try
                {
                    // Mise à jour du launcher : on passe la main et on quitte.
                    LauncherUpdater.HandOff(_service.UpdateReady);
                    Application.Current?.Shutdown();
                    return; // l'updater relancera la nouvelle version
                }
                catch (Exception ex)
                {
                    CodeErreur = ErrorCode.UpdaterFailed; StatusDetail = ex.Message;
                }
            }

            var manifest = _service.Manifest;
            if (manifest != null)
            {
                VersionRequise = manifest.ClientVersion;
                // The installed version is copied only when the machine now allows launching.
                // Otherwise it keeps its old value: with manifest version "1.4.2" and launching
                // not allowed, TexteVersions reads "— → 1.4.2".
                if (_machine.CanLaunchGame) VersionInstallee = manifest.ClientVersion;
            }
        }

        // Ouvre l'actualité DANS le launcher, dans le texte verrouillé. Le navigateur ne sert
        // qu'en secours, si le contenu ne se charge pas.
        private async Task OuvrirArticleAsync(Actualite? actualite)
        {
            // An Id of 0 is treated as "no article", and the click is ignored.
            if (_cms == null || actualite == null || actualite.Id == 0) return;
            _urlArticleCourant = actualite.Url;
            // Clearing the article while setting the loading flag keeps the reader visible and
            // makes TitreArticle show "Chargement…".
            ArticleOuvert = null;
            ArticleEnChargement = true;

            // No cancellation token is passed, so a slow request always completes. The URL
            // comparison below decides whether its result is used.
            Article? article = await _cms.ArticleAsync(actualite.Id);
            // Another article opened while this one loaded: it alone fills the view.
            if (_urlArticleCourant != actualite.Url) return;
            ArticleEnChargement = false;
            // If the article cannot be loaded, the browser fallback goes through Ouvrir, so it is
            // subject to the same https-only rule.
            if (article == null) { Ouvrir(actualite.Url); return; }
            ArticleOuvert = article;
        }

        public Article? ArticleOuvert
        {
            get => _articleOuvert;
            private set
            {
                // The text properties all read _articleOuvert, so each one is re-notified whenever
                // the article changes.
                if (Definir(ref _articleOuvert, value))
                {
                    Notifier(nameof(ArticleVisible));
                    Notifier(nameof(TitreArticle));
                    Notifier(nameof(DateArticle));
                    Notifier(nameof(ResumeArticle));
                    Notifier(nameof(CorpsArticle));
                }
            }
        }

        public bool ArticleEnChargement
        {
            get => _articleEnChargement;
            // ArticleVisible depends on both this flag and the article, so both setters notify it.
            private set { if (Definir(ref _articleEnChargement, value)) Notifier(nameof(ArticleVisible)); }
        }

        // Le cadre de lecture s'affiche dès qu'un article est ouvert ou en chargement.
        public Visibility ArticleVisible =>
            _articleOuvert == null && !_articleEnChargement ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// Shows the loading title whenever no article is set, which is what the reader displays
        /// while a fetch is pending.
        /// </summary>
        public string TitreArticle => _articleOuvert?.Title ?? "Chargement…";
        public string DateArticle => _articleOuvert?.DateAffichee ?? "";
        public string ResumeArticle => _articleOuvert?.Summary ?? "";
        public string CorpsArticle => _articleOuvert?.Body ?? "";

        /// <summary>
        /// Creates the client folder first so the shell can open it even before anything is
        /// installed. Failures only update StatusDetail.
        /// </summary>
        private void OuvrirDossier()
        {
            var root = _service?.ClientRoot;
            if (string.IsNullOrWhiteSpace(root)) return;
            try
            {
                Directory.CreateDirectory(root);
                Process.Start(new ProcessStartInfo { FileName = root, UseShellExecute = true });
            }
            catch (Exception ex) { StatusDetail = ex.Message; }
        }

        /// <summary>
        /// Read-only view of the machine state, notified through NotifierEtatDerive.
        /// </summary>
        public LauncherState Etat => _machine.Current;

        // Glyphes Segoe MDL2 : agrandir / restaurer.
        public string GlypheAgrandir => _estAgrandie ? "\uE923" : "\uE922";

        /// <summary>
        /// Public setter so the view can report the window's maximized state. A real change also
        /// refreshes the maximize glyph.
        /// </summary>
        public bool EstAgrandie
        {
            get => _estAgrandie;
            set { if (Definir(ref _estAgrandie, value)) Notifier(nameof(GlypheAgrandir)); }
        }

        /// <summary>
        /// Every other state, including Erreur and Ready, falls through to "Jouer".
        /// </summary>
        public string TexteBoutonPrincipal => _machine.Current switch
        {
            LauncherState.NonInstalle           => "Installer",
            LauncherState.Verification          => "Vérification…",
            LauncherState.Telechargement        => "Téléchargement…",
            LauncherState.Pause                 => "Reprendre",
            LauncherState.Installation          => "Installation…",
            LauncherState.Reparation            => "Réparation…",
            LauncherState.MiseAJourLauncher     => "Mise à jour…",
            LauncherState.ServeurHorsLigne      => "Serveur hors ligne",
            _                                   => "Jouer",
        };

        /// <summary>
        /// "is ... or ..." is a single pattern, so this means NonInstalle, Pause, or
        /// Ready when launching is allowed.
        /// </summary>
        public bool BoutonPrincipalActif => _machine.Current is
            LauncherState.NonInstalle or LauncherState.Pause
            || (_machine.Current == LauncherState.Ready && _machine.CanLaunchGame);

        // Vrai pendant que le travail tourne.
        public bool EnCours => _machine.Current is
            LauncherState.Verification or LauncherState.Telechargement
            or LauncherState.Installation or LauncherState.Reparation or LauncherState.MiseAJourLauncher;

        // Pause visible pendant le transfert seulement.
        public Visibility PauseVisible =>
            _machine.Current is LauncherState.Telechargement or LauncherState.Pause
                ? Visibility.Visible : Visibility.Collapsed;

        // Le bloc de transfert suit la même règle que la pause.
        public Visibility TransfertVisible => PauseVisible;

        /// <summary>
        /// ErreurVisible and EtatNormalVisible are exact opposites, so exactly one of the two
        /// panels is shown.
        /// </summary>
        public Visibility ErreurVisible =>
            _machine.Current == LauncherState.Erreur ? Visibility.Visible : Visibility.Collapsed;
        public Visibility EtatNormalVisible =>
            _machine.Current == LauncherState.Erreur ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// A new brush is created on every read. Green is used only in Ready, and every other state
        /// uses violet.
        /// </summary>
        public Brush PinceauBarre => _machine.Current == LauncherState.Ready
            ? new SolidColorBrush(Color.FromRgb(0x1D, 0x9E, 0x75))   // ready
            : new SolidColorBrush(Color.FromRgb(0x7F, 0x77, 0xDD));  // info

        // Pastille du royaume : accent en ligne, gris hors ligne.
        public Brush PinceauRoyaume => _royaumeEnLigne
            ? new SolidColorBrush(Color.FromRgb(0x5D, 0xCA, 0xA5))   // accent
            : new SolidColorBrush(Color.FromRgb(0x88, 0x87, 0x80));  // hors ligne

        /// <summary>
        /// For example, with 12 players online this reads "Royaume en ligne · 12 joueurs".
        /// </summary>
        public string TexteRoyaume => _royaumeEnLigne
            ? $"Royaume en ligne · {_joueursConnectes} joueurs"
            : "Royaume hors ligne";

        /// <summary>
        /// Matching strings read as up to date. Any difference shows an arrow from the installed
        /// version to the required one.
        /// </summary>
        public string TexteVersions => _versionInstallee == _versionRequise
            ? $"{_versionInstallee} · à jour"
            : $"{_versionInstallee} → {_versionRequise}";

        /// <summary>
        /// Combines the display code with the short label from LibelleCourt. Codes not listed there
        /// show the generic "erreur".
        /// </summary>
        public string TitreErreur => $"{CodeErreur.ToDisplayCode()} · {LibelleCourt(CodeErreur)}";
        public string MessageErreur => CodeErreur.ToPlayerMessage();

        /// <summary>
        /// Definir receives the property name through CallerMemberName, so these one-line setters
        /// notify their own property.
        /// </summary>
        public double Pourcentage { get => _pourcentage; set => Definir(ref _pourcentage, value); }
        public string TexteTransfere { get => _texteTransfere; set => Definir(ref _texteTransfere, value); }
        public string TexteDebit { get => _texteDebit; set => Definir(ref _texteDebit, value); }
        public string TexteRestant { get => _texteRestant; set => Definir(ref _texteRestant, value); }
        public string NomCompte { get => _nomCompte; set => Definir(ref _nomCompte, value); }
        /// <summary>
        /// Also written directly by the command handlers that catch exceptions, so it shows the
        /// latest step detail or failure message.
        /// </summary>
        public string StatusDetail { get => _statusDetail; set => Definir(ref _statusDetail, value); }

        /// <summary>
        /// TexteVersions compares both version fields, so each setter re-notifies it.
        /// </summary>
        public string VersionInstallee
        {
            get => _versionInstallee;
            set { if (Definir(ref _versionInstallee, value)) Notifier(nameof(TexteVersions)); }
        }
        public string VersionRequise
        {
            get => _versionRequise;
            set { if (Definir(ref _versionRequise, value)) Notifier(nameof(TexteVersions)); }
        }

        /// <summary>
        /// TexteRoyaume embeds the player count, so it is re-notified here as well.
        /// </summary>
        public int JoueursConnectes
        {
            get => _joueursConnectes;
            set { if (Definir(ref _joueursConnectes, value)) Notifier(nameof(TexteRoyaume)); }
        }

        /// <summary>
        /// Both the realm dot colour and the realm text depend on this flag.
        /// </summary>
        public bool RoyaumeEnLigne
        {
            get => _royaumeEnLigne;
            set
            {
                if (Definir(ref _royaumeEnLigne, value))
                {
                    Notifier(nameof(PinceauRoyaume));
                    Notifier(nameof(TexteRoyaume));
                }
            }
        }

        /// <summary>
        /// TitreErreur and MessageErreur are computed from this code, so both are re-notified on
        /// change.
        /// </summary>
        public ErrorCode CodeErreur
        {
            get => _codeErreur;
            set
            {
                if (Definir(ref _codeErreur, value))
                {
                    Notifier(nameof(TitreErreur));
                    Notifier(nameof(MessageErreur));
                }
            }
        }

        // Libellé court affiché à côté du code.
        private static string LibelleCourt(ErrorCode code) => code switch
        {
            ErrorCode.SignatureMissing => "signature du manifest absente",
            ErrorCode.SignatureInvalid => "signature du manifest invalide",
            ErrorCode.DiskFull => "espace disque insuffisant",
            ErrorCode.NetworkUnreachable => "serveur injoignable",
            ErrorCode.HttpInsecureRefused => "connexion non sécurisée",
            ErrorCode.ClientIncompatible => "client non compatible",
            ErrorCode.FileLocked => "fichier verrouillé",
            _ => "erreur",
        };

        // Le diagnostic local est prêt même si le serveur ne répond plus.
        private void CopierDiagnostic()
        {
            // Built only from local state. Missing manifest fields fall back to "—".
            var lignes = new[]
            {
                $"launcher    : {typeof(MainViewModel).Assembly.GetName().Version}",
                $"windows     : {Environment.OSVersion.VersionString}",
                $"etat        : {_machine.Current}",
                $"code erreur : {CodeErreur.ToDisplayCode()}",
                $"release     : {_service?.Manifest?.ReleaseId ?? "—"}",
                $"compat      : {_service?.Manifest?.CompatibilityId ?? "—"}",
                $"version     : {VersionInstallee} -> {VersionRequise}",
                $"detail      : {StatusDetail}",
            };
            // Lines are joined with the platform newline before being copied to the clipboard.
            try { Clipboard.SetText(string.Join(Environment.NewLine, lignes)); }
            catch (Exception) { /* presse-papiers indisponible : on ignore */ }
        }

        /// <summary>
        /// Assigned once in the constructor. The view binds to these properties.
        /// </summary>
        public ICommand CommandePrincipale { get; }
        public ICommand CommandePause { get; }
        public ICommand CommandeDiagnostic { get; }
        public ICommand CommandeParametres { get; }
        public ICommand CommandeCompte { get; }
        public ICommand CommandeArticle { get; }
        public ICommand CommandeFermerArticle { get; }
        public ICommand CommandeArticleSurLeSite { get; }
        public ICommand CommandeDossier { get; }
        public ICommand CommandeLien { get; }
        public ICommand CommandeDiscord { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Called with no argument, it reports the name of the calling member.
        /// </summary>
        private void Notifier([CallerMemberName] string? nom = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nom));

        /// <summary>
        /// Returns true only when the value really changed. Callers use that result to decide
        /// whether to notify dependent properties, so writing the same value twice raises nothing.
        /// </summary>
        private bool Definir<T>(ref T champ, T valeur, [CallerMemberName] string? nom = null)
        {
            if (EqualityComparer<T>.Default.Equals(champ, valeur)) return false;
            champ = valeur;
            Notifier(nom);
            return true;
        }

        private void NotifierEtatDerive()
        {
            // Lists every property computed from the machine state. A new state-dependent property
            // must be added here, or the view will not refresh it.
            foreach (var p in new[] { nameof(Etat), nameof(TexteBoutonPrincipal), nameof(BoutonPrincipalActif),
                                      nameof(EnCours),
                                      nameof(PauseVisible), nameof(TransfertVisible), nameof(ErreurVisible),
                                      nameof(EtatNormalVisible), nameof(PinceauBarre) })
                Notifier(p);
            // RelayCommand forwards CanExecuteChanged to RequerySuggested, so this call is what
            // re-enables or disables the main button.
            CommandManager.InvalidateRequerySuggested();
        }

        // Reporte la progression du téléchargement sur la barre et les textes de transfert.
        private void Appliquer(DownloadProgress p)
        {
            // Called through the progress reporter for each download update, so the bar and texts
            // follow the transfer.
            Pourcentage = p.Percent;
            TexteTransfere = Octets(p.DoneBytes) + " / " + Octets(p.TotalBytes);
            TexteDebit = Octets((long)p.BytesPerSecond) + "/s";
            // A null ETA shows "—". Otherwise the minutes are rounded with F0: 125 seconds gives
            // 2.08 minutes, shown as "2 min".
            TexteRestant = p.Eta is { } e ? $"{e.TotalMinutes:F0} min" : "—";
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit reaches Go. For 1536 bytes,
        /// "o" fails the test, v becomes 1.5, and "Ko" returns "1.5 Ko", with the decimal separator
        /// taken from the current culture.
        /// </summary>
        private static string Octets(long n)
        {
            double v = n;
            string[] unites = { "o", "Ko", "Mo", "Go" };
            foreach (var u in unites) { if (v < 1024 || u == "Go") return $"{v:0.#} {u}"; v /= 1024; }
            return $"{v:0.#} Go";
        }
    }

    // Une actualité du CMS telle que la liste l'affiche.
    public sealed record Actualite(string Etiquette, string Titre, string Url, int Id);

    /// <summary>
    /// A minimal ICommand that wraps two delegates. With no predicate, it is always executable.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _executer;
        private readonly Func<object?, bool>? _peutExecuter;
        public RelayCommand(Action<object?> executer, Func<object?, bool>? peutExecuter = null)
        { _executer = executer; _peutExecuter = peutExecuter; }
        public bool CanExecute(object? parametre) => _peutExecuter?.Invoke(parametre) ?? true;
        public void Execute(object? parametre) => _executer(parametre);
        public event EventHandler? CanExecuteChanged
        {
            // Availability changes come only from WPF's own re-query or from an explicit
            // InvalidateRequerySuggested call.
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }
    }
}
