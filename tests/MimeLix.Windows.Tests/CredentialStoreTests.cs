/*
 * Round-trips a login through AuthCredentialStore in a fresh temp folder. A second instance over
 * the same folder reads what the first one saved, so the login lives on disk until Clear makes
 * loads fail again.
 */
using MimeLix.Windows.Services;

namespace MimeLix.Windows.Tests;

public class CredentialStoreTests
{
    [Fact]
    public void KeepsTheLoginUntilCleared()
    {
        var folder = Path.Combine(Path.GetTempPath(), "mimelix-credentials-" + Guid.NewGuid().ToString("N"));
        try
        {
            var store = new AuthCredentialStore(folder);
            Assert.False(store.TryLoad(out _));

            // The password contains &, # and a space, to check that these characters survive
            // saving and loading.
            store.Save("teste", "s&nha #1");
            Assert.True(new AuthCredentialStore(folder).TryLoad(out var saved));
            Assert.Equal(new SavedCredentials("teste", "s&nha #1"), saved);

            store.Clear();
            Assert.False(store.TryLoad(out _));
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
