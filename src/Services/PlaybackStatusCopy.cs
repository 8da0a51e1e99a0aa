/*
 * Builds each player status record from fixed Portuguese texts, choosing the wording by the item's
 * kind and by whether the network is up. Transient states (connecting, buffering, no internet,
 * restored, reconnecting) set IsBusy and hide retry. Final states (unavailable, ended, stopped)
 * show retry and clear IsBusy.
 */
namespace MimeLix.Windows.Services;

/// <summary>
/// What the player tells the user. ShowRetry without IsBusy is a failure view with a retry button;
/// IsBusy keeps the loading view.
/// </summary>
public sealed record UserPlaybackStatus(string Title, string Detail, bool ShowRetry, bool IsBusy);

/// <summary>The player's status texts, one per situation.</summary>
public static class PlaybackStatusCopy
{
    public static UserPlaybackStatus Connecting(StreamItem item) =>
        new("Conectando...", item.Name, false, true);

    public static UserPlaybackStatus Buffering(StreamItem item) =>
        new("Carregando...", item.Kind == CatalogKind.Live
            ? "O sinal do canal esta lento. Aguarde um instante."
            : "O video esta carregando. Aguarde um instante.", false, true);

    /// <summary>
    /// The item is not used; every item gets the same text.
    /// </summary>
    public static UserPlaybackStatus NoInternet(StreamItem item) =>
        new("Sem internet...", "Verifique a conexao. O video volta assim que a internet voltar.", false, true);

    public static UserPlaybackStatus NetworkRestored(StreamItem item) =>
        new("Conexao restaurada", $"Retomando {item.Name}...", false, true);

    /// <summary>
    /// The attempt number is shown as given. With the network down, the item name gives way to a
    /// wait message.
    /// </summary>
    public static UserPlaybackStatus Reconnecting(StreamItem item, int attempt, bool networkAvailable) =>
        new($"Reconectando (tentativa {attempt})...", networkAvailable
            ? item.Name
            : "Sem internet no momento. Aguardando a conexao voltar.", false, true);

    public static UserPlaybackStatus Unavailable(StreamItem item, bool networkAvailable) =>
        new(item.Kind == CatalogKind.Live ? "Canal indisponivel" : "Conteudo indisponivel", networkAvailable
            ? "Nao foi possivel abrir agora. Tente de novo ou escolha outro."
            : "Sem internet no momento. Verifique a conexao e tente de novo.", true, false);

    /// <summary>
    /// Every kind besides Live and Series, that is movies, gets the end-of-movie title.
    /// </summary>
    public static UserPlaybackStatus Ended(StreamItem item) => item.Kind switch
    {
        CatalogKind.Live => new("Transmissao encerrada", $"{item.Name} parou de transmitir. Tente de novo.", true, false),
        CatalogKind.Series => new("Fim do episodio", item.Name, true, false),
        _ => new("Fim do filme", item.Name, true, false),
    };

    /// <summary>
    /// A null item, when nothing has been chosen, asks the user to pick a channel.
    /// </summary>
    public static UserPlaybackStatus Stopped(StreamItem? item) =>
        new("Parado", item is null ? "Escolha um canal para assistir." : $"{item.Name} esta parado.", true, false);
}
