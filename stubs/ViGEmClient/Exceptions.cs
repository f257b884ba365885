// Stand-in for the ViGEm client library: the error the real client raises when the ViGEmBus
// driver is not installed. This stand-in has no driver to miss, so it never raises it.
namespace Nefarius.ViGEm.Client.Exceptions;

public sealed class VigemBusNotFoundException : Exception
{
}
