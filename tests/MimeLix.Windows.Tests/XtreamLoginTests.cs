/*
 * Tests XtreamLogin against the stub server from the class fixture, while UnusedUrl supplies an
 * address that nobody answers. The tests check three things: falling back to a saved server list,
 * preferring a real refusal over an outage, and reporting an outage when no server replies.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class XtreamLoginTests(StubServerFixture stub) : IClassFixture<StubServerFixture>
{
    [Fact]
    public async Task SavedServerListSignsInWhenThePanelIsUnreachable()
    {
        // FromPanel is false, so the login below runs against the given list, whose first entry
        // never answers.
        var dns = await XtreamLogin.GetDnsListAsync([StubServerFixture.UnusedUrl(), stub.Url], CancellationToken.None);
        Assert.False(dns.FromPanel);

        var result = await XtreamLogin.LoginAsync(dns.Dns, StubServerFixture.User, StubServerFixture.Password, CancellationToken.None);

        Assert.True(result.Ok);
        Assert.Equal(stub.Url, result.Upstream);
    }

    [Theory]
    [InlineData("teste", "errada", "Usuario ou senha invalidos.")]
    [InlineData("vencido", "vencido123", "Assinatura vencida. Fale com o seu revendedor.")]
    public async Task RefusalOutranksAServerThatIsDown(string user, string password, string message)
    {
        // The stub's refusal message is returned, not the dead server's error, and ServerReplied
        // shows an answer arrived.
        var result = await XtreamLogin.LoginAsync([StubServerFixture.UnusedUrl(), stub.Url], user, password, CancellationToken.None);

        Assert.False(result.Ok);
        Assert.True(result.ServerReplied);
        Assert.Equal(message, result.Error);
    }

    [Fact]
    public async Task NoServerAnsweringIsAnOutageNotACredentialError()
    {
        // With only an unreachable address, ServerReplied stays false and the error reads as an
        // outage, not as bad credentials.
        var result = await XtreamLogin.LoginAsync([StubServerFixture.UnusedUrl()], "teste", "teste123", CancellationToken.None);

        Assert.False(result.Ok);
        Assert.False(result.ServerReplied);
        Assert.StartsWith("Servidor indisponivel", result.Error);
    }
}
