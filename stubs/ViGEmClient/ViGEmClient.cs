// Stand-in for the ViGEm client library (Nefarius.ViGEm.Client), which no package registry
// serves. It offers the members ViGEmPadFactory calls and keeps each pad's submitted report in
// memory; there is no ViGEmBus driver behind it, so no game sees these pads.
using Nefarius.ViGEm.Client.Targets;

namespace Nefarius.ViGEm.Client;

/// <summary>A connection to the ViGEmBus driver, which makes the virtual pads.</summary>
public sealed class ViGEmClient : IDisposable
{
    public IXbox360Controller CreateXbox360Controller() => new Xbox360Controller();

    public void Dispose()
    {
    }
}
