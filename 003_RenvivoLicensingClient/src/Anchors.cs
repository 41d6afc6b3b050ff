/*
 * The places the licensing services keep a second copy of their state, beside their own files, so
 * deleting one file does not reset what they remember. The program binds them to its books
 * (StoreStateAnchor and StoreTrialAnchor); the services only read and write a payload string.
 */
namespace Renvivo.Licensing.Client;

/// <summary>Somewhere a service can keep one JSON payload of its state.</summary>
public interface IStateAnchor
{
    /// <summary>A short name for logs and diagnostics.</summary>
    string Name { get; }

    /// <summary>The payload last written, or null when there is none for this machine.</summary>
    string? Read();

    /// <summary>Stores the payload; an anchor that cannot write stays silent.</summary>
    void Write(string payload);
}

/// <summary>An anchor the trial keeps its start and last-seen days in.</summary>
public interface ITrialAnchor : IStateAnchor { }
