using System.Globalization;
using System.Text;

namespace TellaVia.Core.Zatca;

/// <summary>The QR a simplified tax invoice carries for ZATCA: tag-length-value fields, base64.</summary>
public static class TaxQr
{
    /// <summary>
    /// Tags 1 to 5: the seller's name, its VAT number, the time of issue (UTC, ISO 8601), the
    /// total with VAT and the VAT, each as UTF-8 text.
    /// </summary>
    public static string Encode(string seller, string vatNumber, DateTime issuedAtUtc, decimal total, decimal vat)
    {
        string[] values =
        [
            seller,
            vatNumber,
            issuedAtUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
            total.ToString("0.00", CultureInfo.InvariantCulture),
            vat.ToString("0.00", CultureInfo.InvariantCulture),
        ];
        var tlv = new List<byte>();
        for (var i = 0; i < values.Length; i++)
        {
            var bytes = Encoding.UTF8.GetBytes(values[i]);
            if (bytes.Length > 255) throw new ArgumentException("A QR field is longer than 255 bytes.");
            tlv.Add((byte)(i + 1));
            tlv.Add((byte)bytes.Length);
            tlv.AddRange(bytes);
        }
        return Convert.ToBase64String(tlv.ToArray());
    }

    /// <summary>The fields of a payload by tag; an undecodable payload gives none.</summary>
    public static IReadOnlyDictionary<int, string> Decode(string payload)
    {
        var fields = new Dictionary<int, string>();
        try
        {
            var bytes = Convert.FromBase64String(payload);
            for (var i = 0; i + 1 < bytes.Length && i + 2 + bytes[i + 1] <= bytes.Length; i += 2 + bytes[i + 1])
                fields[bytes[i]] = Encoding.UTF8.GetString(bytes, i + 2, bytes[i + 1]);
        }
        catch (FormatException)
        {
            fields.Clear();
        }
        return fields;
    }
}
