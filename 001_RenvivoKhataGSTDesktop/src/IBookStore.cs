/*
 * The contract every book store keeps, so the bridge reads and writes the same way whether the
 * books are the local encrypted files (LocalStore) or the main counter's, reached over the
 * network (RemoteBookStore).
 */
namespace Renvivo.KhataGST.Desktop;

/// <summary>String values under string keys, with JSON-array records merged by id.</summary>
public interface IBookStore
{
    /// <summary>The stored value, or null when the key is absent.</summary>
    string? Get(string key);

    bool Set(string key, string value);

    /// <summary>Adds or replaces the record with this id in the JSON array under the key.</summary>
    bool Upsert(string key, string recordId, string recordJson);

    /// <summary>Drops the record with this id from the JSON array under the key.</summary>
    bool Remove(string key, string recordId);

    bool IsEmpty();

    List<string> Keys();

    /// <summary>Where the books are: the instance file, or the main counter's address.</summary>
    string DatabasePath { get; }
}
