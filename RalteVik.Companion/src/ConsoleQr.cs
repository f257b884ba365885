using QRCoder;

namespace RalteVik.Companion;

/// <summary>The pairing QR code for a terminal, two modules per character row.</summary>
public static class ConsoleQr
{
    /// <summary>
    /// Drawn with half blocks, light modules as the blocks and dark ones as the terminal's
    /// background, so it scans on the usual light-on-dark console; the quiet zone is kept, since
    /// scanners need it.
    /// </summary>
    public static string Render(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return new AsciiQRCode(data).GetGraphicSmall(drawQuietZones: true, invert: false);
    }
}
