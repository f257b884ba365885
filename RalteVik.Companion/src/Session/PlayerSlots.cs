using System.Net;

namespace RalteVik.Companion.Session;

/// <summary>
/// The player slots (P1…Pn) and which phone holds each. A slot's session, and with it its pad, is
/// built the first time a phone takes the slot and kept for the slot's life, so the game sees
/// the same controller when a phone comes back. A phone is known by its device id: pairing again
/// with it gets its own slot back, reported as resumed. Thread-safe.
/// </summary>
public sealed class PlayerSlots
{
    private readonly Func<int, SessionManager> _create;
    private readonly Slot[] _slots;
    private readonly object _lock = new();

    public PlayerSlots(int maxPlayers, Func<int, SessionManager> create)
    {
        _create = create;
        _slots = Enumerable.Range(0, maxPlayers).Select(_ => new Slot()).ToArray();
    }

    public int OccupiedCount
    {
        get
        {
            lock (_lock) return _slots.Count(slot => slot.Endpoint is not null);
        }
    }

    /// <summary>
    /// Gives the phone its slot: its own again when the device id is known (resumed), else the
    /// lowest free one; null when every slot is taken. Throws when the endpoint already holds a
    /// slot for another device, or when the slot's pad cannot be made.
    /// </summary>
    public (int Index, bool Resumed)? TryPair(IPEndPoint remote, string? deviceId, DateTime now)
    {
        lock (_lock)
        {
            var index = Array.FindIndex(_slots, slot => slot.Endpoint is not null
                && !string.IsNullOrEmpty(deviceId) && slot.DeviceId == deviceId);
            var resumed = index >= 0;
            if (!resumed)
            {
                var taken = Array.FindIndex(_slots, slot => remote.Equals(slot.Endpoint));
                if (taken >= 0)
                {
                    throw new InvalidOperationException(
                        $"{remote} already holds P{taken + 1} for another device.");
                }
                index = Array.FindIndex(_slots, slot => slot.Endpoint is null);
                if (index < 0)
                {
                    return null;
                }
            }

            var claimed = _slots[index];
            // Built before the slot is claimed, so a pad that cannot be made leaves it free.
            claimed.Session ??= _create(index);
            claimed.Endpoint = remote;
            claimed.DeviceId = deviceId;
            claimed.Silent = false;
            claimed.Session.MarkHeard(now);
            return (index, resumed);
        }
    }

    /// <summary>The slot and session of a paired phone, by the endpoint it sends from.</summary>
    public (int Index, SessionManager Session)? TryResolve(IPEndPoint remote)
    {
        lock (_lock)
        {
            var index = Array.FindIndex(_slots, slot => remote.Equals(slot.Endpoint));
            return index < 0 ? null : (index, _slots[index].Session!);
        }
    }

    /// <summary>Every held slot with its phone's endpoint, silent ones included.</summary>
    public IReadOnlyList<(int Slot, IPEndPoint Endpoint)> Occupied()
    {
        lock (_lock)
        {
            return _slots
                .Select((slot, index) => (index, slot.Endpoint))
                .Where(pair => pair.Endpoint is not null)
                .Select(pair => (pair.index, pair.Endpoint!))
                .ToList();
        }
    }

    public IPEndPoint? EndpointOf(int slot)
    {
        lock (_lock) return _slots[slot].Endpoint;
    }

    /// <summary>Frees one slot; its outputs are neutraled and the phone must pair again.</summary>
    public void Kick(int slot)
    {
        lock (_lock) Free(_slots[slot]);
    }

    /// <summary>Frees every slot.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            foreach (var slot in _slots)
            {
                Free(slot);
            }
        }
    }

    /// <summary>The slot's phone went silent; it keeps the slot, so it can resume.</summary>
    public void MarkSilent(int slot, DateTime now)
    {
        lock (_lock) _slots[slot].Silent = _slots[slot].Endpoint is not null;
    }

    public void MarkResumed(int slot)
    {
        lock (_lock) _slots[slot].Silent = false;
    }

    private static void Free(Slot slot)
    {
        slot.Endpoint = null;
        slot.DeviceId = null;
        slot.Silent = false;
        slot.Session?.Stop();
    }

    private sealed class Slot
    {
        public IPEndPoint? Endpoint;
        public string? DeviceId;
        public bool Silent;
        public SessionManager? Session;
    }
}
