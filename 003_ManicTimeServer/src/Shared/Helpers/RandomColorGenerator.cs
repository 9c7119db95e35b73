using System.Drawing;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Shared.Helpers;

public static class RandomColorGenerator
{
    /// <summary>A bright colour picked by the text: the same text always gets the same colour.</summary>
    public static Color GetRandomColor(string text)
    {
        var hash = MD5.HashData(Encoding.UTF8.GetBytes(text.ToLowerInvariant()));
        // a hue from the hash, at full saturation and medium lightness
        var hue = BitConverter.ToUInt16(hash, 0) % 360 / 60.0;
        var x = (int)Math.Round(255 * (1 - Math.Abs(hue % 2 - 1)));
        return (int)hue switch
        {
            0 => Color.FromArgb(255, x, 0),
            1 => Color.FromArgb(x, 255, 0),
            2 => Color.FromArgb(0, 255, x),
            3 => Color.FromArgb(0, x, 255),
            4 => Color.FromArgb(x, 0, 255),
            _ => Color.FromArgb(255, 0, x)
        };
    }
}
