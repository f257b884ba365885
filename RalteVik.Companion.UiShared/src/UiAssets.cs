/*
 * Serves assets embedded in the shell assembly that are read directly rather than through the
 * extracted page. It renders the pairing payload as a PNG QR code in base64 form, and it reads the
 * fallback games manifest straight from the manifest resources.
 */
using System.Reflection;
using QRCoder;

namespace RalteVik.Companion.UiShared;

/// <summary>Lookups over the shell's embedded non-page assets, shared by every desktop shell.</summary>
public static class UiAssets
{
    /// <summary>
    /// QR code for <paramref name="payload"/> as a base64-encoded PNG, ready to drop into a
    /// <c>data:image/png;base64,…</c> URL. Null for a null payload.
    /// </summary>
    public static string? RenderQrBase64(string? payload)
    {
        if (payload is null)
            return null;

        using var generator = new QRCodeGenerator();
        // ECC level M is the QR standard's medium error-correction level. Each module is drawn 10
        // pixels square, so the image grows with the payload length.
        using var qrData = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        return Convert.ToBase64String(new PngByteQRCode(qrData).GetGraphic(pixelsPerModule: 10));
    }

    /// <summary>
    /// Reads the games fallback manifest shipped as an embedded web asset
    /// (<c>webui/assets/</c>). Throws if the resource is missing, which means the assembly was
    /// built without it.
    /// </summary>
    public static string FallbackGamesJson()
    {
        Assembly assembly = typeof(UiAssets).Assembly;
        // Single throws if there are no matches or more than one. Backslashes are turned into
        // slashes so the same name matches whichever separator the resource was embedded with.
        string resourceName = assembly.GetManifestResourceNames()
            .Single(resource => resource.Replace('\\', '/') == "webui/assets/games.fallback.json");

        using Stream stream = assembly.GetManifestResourceStream(resourceName)!;
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
