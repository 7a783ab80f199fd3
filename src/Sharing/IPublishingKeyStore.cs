/*
 * Loads, saves and deletes a publishing key; Save returns a bool result.
 */
namespace D4BuildGenerator.Sharing;

public interface IPublishingKeyStore
{
    string? Load();
    bool Save(string key);
    void Delete();
}
