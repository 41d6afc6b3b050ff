/*
 * Tracks, in memory, which machines hold a licence's extra-user slots, and grants, renews and
 * drops their time-limited leases. Every public method takes the one lock and first removes leases
 * whose HeldUntil has passed. It then reads or changes the dictionary keyed by client id, so a
 * seat-limit check never counts a stale holder. Acquire doubles as the heartbeat: a client already
 * present only has its expiry pushed out, while a new client gets a slot only if fewer than
 * extraUsers are held. The clock is injectable, so expiry can be driven without waiting.
 */
using System.Collections.Concurrent;

namespace Renvivo.Licensing.Domain;

/// <summary>One machine holding an extra-user slot.</summary>
public sealed record SlotHolder(string SlotId, string ClientId, string MachineName, DateTimeOffset HeldUntil);

/// <summary>Result of a slot acquisition.</summary>
public sealed record SlotResult(bool Ok, string? SlotId, int RenewWithin, string? Reason, IReadOnlyList<SlotHolder> Holders);

/// <summary>
/// Concurrent-counter accounting: who is holding an extra-user slot right now, and
/// whether a new machine may take one.
///
/// The main counter does not live here. Everything else is an extra-user slot
/// and is held only while its machine keeps heartbeating.
///
/// Why heartbeat, not TCP: NAT, sleep/hibernate and Wi-Fi all leave a socket open
/// while the machine is gone. A lease is the only honest signal.
///
/// After a restart nobody is holding anything and every machine re-acquires
/// within one heartbeat, so the in-memory dictionary is enough.
/// </summary>
public sealed class CounterSlots
{
    /// <summary>A machine may go this long silent before its slot is reaped.</summary>
    public const int LeaseSeconds   = 60;

    /// <summary>The cadence the client must heartbeat at. Tell it, don't hardcode it.</summary> 
    public const int HeartbeatSeconds = 20;

    /// <summary>
    /// Clock used for every expiry check and lease end; it defaults to the current UTC time.
    /// </summary>
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Guards _held, and the private helpers assume the caller already holds it.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by client id, so one client holds at most one slot; a lease taken at time t lasts
    /// until t + 60 s.
    /// </summary>
    private readonly Dictionary<string, SlotHolder> _held = new();

    public CounterSlots(Func<DateTimeOffset>? now = null)
        => _now = now ?? (() => DateTimeOffset.UtcNow);

    /// <param name="clientId">A client holding a slot re-heartbeats rather than needing one.</param>
    public SlotResult Acquire(string clientId, string machineName, int extraUsers)
    {
        lock (_gate)
        {
            var now = _now();
            // Reaping comes before the checks, so a machine silent for LeaseSeconds no longer
            // counts against the limit. A lease taken at t is dropped by any call at or after t +
            // 60 s.
            Expire(now);

            if (string.IsNullOrWhiteSpace(clientId))
                return Refuse("This counter did not identify itself.", now);

            // Already holding one — a heartbeat, not a second slot. This is also
            // what makes a restart a non-event for every machine still running.
            if (_held.TryGetValue(clientId, out var existing))
            {
                // Renewal keeps the existing SlotId and machine name. Because it returns before
                // the limit checks, it succeeds whatever extraUsers is passed.
                _held[clientId] = existing with { HeldUntil = now.AddSeconds(LeaseSeconds) };
                return new SlotResult(true, existing.SlotId, HeartbeatSeconds, "", Snapshot());
            }

            if (extraUsers <= 0)
                return Refuse(
                    "This licence covers the main counter only. Call RENVIVO TECHNOLOGY LLP to add an extra user.",
                    now);

            // Example: with extraUsers 2 and two live holders, a third client is refused. Once one
            // holder releases or its lease lapses, the next call reaps it, the count becomes 1,
            // and the newcomer is granted.
            if (_held.Count >= extraUsers)
                return Refuse(
                    $"All {extraUsers} extra user{(extraUsers == 1 ? "" : "s")} on this licence " +
                    "are in use. Close KhataGST on one of the machines below, or call RENVIVO to add another.",
                    now);

            // The slot id is the first 12 hex characters of a dashless GUID; a blank machine name
            // is stored as "(unnamed)", and any other name is trimmed.
            var slot = new SlotHolder(
                SlotId: Guid.NewGuid().ToString("N")[..12],
                ClientId: clientId,
                MachineName: string.IsNullOrWhiteSpace(machineName) ? "(unnamed)" : machineName.Trim(),
                HeldUntil: now.AddSeconds(LeaseSeconds));
            _held[clientId] = slot;

            return new SlotResult(true, slot.SlotId, HeartbeatSeconds, "", Snapshot());
        }
    }

    /// <summary>Explicit release on clean exit. Crashes are covered by the lease.</summary>
    public void Release(string? clientId)
    {
        // A null id is ignored, and removing an id that holds nothing changes nothing.
        if (clientId == null) return;
        lock (_gate) _held.Remove(clientId);
    }

    public IReadOnlyList<SlotHolder> Holders()
    {
        lock (_gate) { Expire(_now()); return Snapshot(); }
    }

    /// <summary>How many extra-user slots are free right now.</summary>
    public int Available(int extraUsers)
    {
        // Clamped at zero, since holders admitted under a larger limit can outnumber a smaller
        // extraUsers passed here.
        lock (_gate) { Expire(_now()); return Math.Max(0, extraUsers - _held.Count); }
    }

    // ── Helpers — call under _gate only ───────────────────────────────────

    private void Expire(DateTimeOffset now)
    {
        // The keys are copied to a list first, because removing from a Dictionary while
        // enumerating it throws.
        foreach (var id in _held.Where(kv => kv.Value.HeldUntil <= now).Select(kv => kv.Key).ToList())
            _held.Remove(id);
    }

    /// <summary>
    /// Returns a new list ordered by machine name, so callers can use it after the lock is
    /// released.
    /// </summary>
    private List<SlotHolder> Snapshot()
        => _held.Values.OrderBy(h => h.MachineName).ToList();

    /// <summary>
    /// Refusals still carry the heartbeat interval and the current holders, so the client can show
    /// which machines are using the seats.
    /// </summary>
    private SlotResult Refuse(string why, DateTimeOffset now)
        => new(false, null, HeartbeatSeconds, why, Snapshot());
}
