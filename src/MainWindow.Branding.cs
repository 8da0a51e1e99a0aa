using MimeLix.Windows.Branding;

namespace MimeLix.Windows;

public partial class MainWindow
{
    private const string OfficialImageSignature = "mimelix-official-images-20260526-042159-transparent-sapphire-cyan-neon";
    private MimeLixWordmarkRenderer? _appWordmarkRenderer;
    /// <summary>
    /// Array order sets the row order in the coverage table. Key is passed to LoadTabProgressAsync
    /// as the evidence lookup; Tab and Detail are only displayed.
    /// </summary>
    private static readonly (string Tab, string Key, string Detail)[] ProductionCoverageEvidence =
    [
        ("Application shell","build, deterministic startup and official imagery","x64 tests, Release build and hashed image assets"),
        ("Official design","coal/cyan tokens, wordmark, sidebar, hero, launcher and lockup","renderer hashes, balanced hero contrast and startup/window icon evidence"),
        ("Profiles and access","lazy Profiles tab, profile management, account storage and attention diagnostics","profile-tab-special tests and isolated profile scopes"),
        ("Picture in Picture","native resizable Fill/Fit cyan mini player with controls and close","shell-control regression tests and PiP diagnostics"),
        ("Live TV","native channel list, artwork fallback, Sports Now, EPG, preview and favourites","XMLTV/EPG tests, profile containment and Release launch"),
        ("Movies and series","metadata, continue entry, favourites and encrypted downloads","metadata, persistence and download-cipher tests"),
        ("Player and resume","transport controls, playback speed and durable smart-resume checkpoints","player timeline, Pause/resume, speed and resume tests and diagnostics"),
        ("EPG and guide","current/next guide, programme details and wordmark fallback when art is absent",
            "EPG filtering/music/channel-mismatch tests, provider-failure guide test and missing-logo diagnostics"),
        ("Sports Now","current event discovery, source promotion and round registry","sports and source-promotion tests and round updates"),
        ("Official provenance","publisher art candidates and unavailable national fallback evidence","publisher-match and sync/table tests"),
        ("ACE and Torrent Stream","local engine service, SHA-256, live verification and safe download to media player","ACE and mock-peer Torrent Stream integration tests"),
        ("Casting","sanitized HLS/Jackett/OpenSubtitles adapters, device pairing, push/fallback validation and screen-mirroring exclusion","cast adapter, Google receiver proxy and real Google legacy-v2 mock-receiver tests"),
        ("Data and download management","locked Files, dedicated download worker and transactional import state","file/download lock, execution and queue tests"),
        ("Worker and unlink","supervised Torrent Stream worker, metadata timeout and torrent-file leak regression","worker tests, no child-process mutex warnings and no stale torrent handles"),
        ("Themes and language","shared tokens and persistent language refusal","all-surface theme and localisation tests"),
        ("Network and security","canonical HTTP fallback/Content-Length, sanitized diagnostics, orderly disposal and no direct player requests",
            "HTTP fallback/redirect/cookie/socket-dispose/parent-cancellation tests and sanitized diagnostics"),
        ("Update and presentation","editable release manifest and safe-area player","production-tools, manifest and playback tests")
    ];

    /// <summary>
    /// Builds one row per verified tab; unverified tabs only feed the summary reason. The table is
    /// swapped on the dispatcher once every tab has been read.
    /// </summary>
    private async Task LoadProductionCoverageTableAsync(MimeLix.Windows.Services.PremiumOpsSummary snapshot)
    {
        var diagnostics = GetFreshProductionDiagnostics(snapshot);
        var rows = new List<ProductionCoverageRow>();
        string? firstReason = null;
        foreach (var (tab, key, detail) in ProductionCoverageEvidence)
        {
            // Tabs are loaded one after another, so the total wait is the sum of each lookup.
            var progress = await _productionCoordinator.LoadTabProgressAsync(key);
            if (!progress.IsVerified)
            {
                // Only the first failing tab's reason is kept, and a blank reason becomes a
                // generic message.
                firstReason ??= string.IsNullOrWhiteSpace(progress.InvalidReason) ? "Missing production evidence" : progress.InvalidReason;
                continue;
            }
            // Signer ids are matched to team members ignoring case. Ids with no matching member
            // are dropped, and a member who signed twice is listed once.
            var completed = progress.Signers
                .Select(signerId => ProductionEvidenceCoordinator.Team.FirstOrDefault(member => string.Equals(member.Id, signerId, StringComparison.OrdinalIgnoreCase)))
                .Where(member => member is not null)
                .Cast<ProductionEvidenceCoordinator.VerificationMember>()
                .Select(member => member.Name)
                .Distinct(StringComparer.OrdinalIgnoreCase);
            var completedSet = new HashSet<string>(completed, StringComparer.OrdinalIgnoreCase);
            // Pending keeps the team's order. For a team of three where two have signed, the row
            // shows one pending name; when all have signed it shows "No personnel pending".
            var pending = ProductionEvidenceCoordinator.Team
                .Select(member => member.Name)
                .Where(name => !completedSet.Contains(name))
                .ToArray();
            rows.Add(new(tab, detail, "Verified", string.Join(", ", completed), pending.Length == 0 ? "No personnel pending" : string.Join(", ", pending)));
        }
        await Dispatcher.InvokeAsync(() =>
        {
            // Detach from the old collection first so its CollectionChanged handler does not
            // outlive the swap and fire for rows no longer shown.
            if (ProductionCoverageRows.ItemsSource is System.Collections.ObjectModel.ObservableCollection<ProductionCoverageRow> previousRows)
                previousRows.CollectionChanged -= ProductionCoverageRows_CollectionChanged;
            var observableRows = new System.Collections.ObjectModel.ObservableCollection<ProductionCoverageRow>(rows);
            ProductionCoverageRows.ItemsSource = observableRows;
            observableRows.CollectionChanged += ProductionCoverageRows_CollectionChanged;
            var verifiedRows = rows.Count(row => string.Equals(row.Status, "Verified", StringComparison.OrdinalIgnoreCase));
            ProductionCoverageSummary.Text = verifiedRows == rows.Count
                ? $"All {verifiedRows} individual tabs have current verified progress"
                : $"{verifiedRows}/{rows.Count} tabs verified · {(string.IsNullOrWhiteSpace(firstReason) ? "pending individual tabs" : firstReason)}";
            // Kept in fields so the summary and row count can be read later without touching the
            // control.
            _lastProductionCoverageSummary = ProductionCoverageSummary.Text;
            _productionCoverageRowCount = rows.Count;
            ConfineProductionCoverageText(true);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
}
