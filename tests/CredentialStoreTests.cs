/*
 * Saves, replaces and deletes the publishing key in one CredentialStore, checking Load after each
 * step; it begins with Delete so a key already stored cannot affect the first Load.
 */
using D4BuildGenerator.Interop;

namespace D4BuildGenerator.Tests;

public class CredentialStoreTests
{
    [Fact]
    public void Keeps_replaces_and_forgets_the_publishing_key()
    {
        var store = new CredentialStore();
        store.Delete();

        Assert.Null(store.Load());
        Assert.True(store.Save("first_key_0123456789abcdef"));
        Assert.Equal("first_key_0123456789abcdef", store.Load());
        Assert.True(store.Save("second-key-ABCDEFGHIJKLMNOP"));
        Assert.Equal("second-key-ABCDEFGHIJKLMNOP", store.Load());
        store.Delete();
        Assert.Null(store.Load());
    }
}
