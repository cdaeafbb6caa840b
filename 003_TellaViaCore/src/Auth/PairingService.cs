using System.Globalization;
using QRCoder;
using TellaVia.Core.Data;

namespace TellaVia.Core.Auth;

/// <summary>What ties this machine to the platform: its id, and QR codes for a phone to scan.</summary>
public static class PairingService
{
    /// <summary>A QR code of the text as PNG bytes, each module <paramref name="scale"/> pixels wide.</summary>
    public static byte[] QrPng(string text, int scale)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        return new PngByteQRCode(data).GetGraphic(scale);
    }

    /// <summary>
    /// This machine's id: made once and kept in the data folder, which belongs to the machine, so
    /// it stays the same across users, restarts and updates.
    /// </summary>
    public static string Fingerprint()
    {
        var file = Path.Combine(PosDatabase.Directory, "device.id");
        if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id) return id;
        id = Guid.NewGuid().ToString("N")[..16].ToUpper(CultureInfo.InvariantCulture);
        Directory.CreateDirectory(PosDatabase.Directory);
        File.WriteAllText(file, id);
        return id;
    }
}
