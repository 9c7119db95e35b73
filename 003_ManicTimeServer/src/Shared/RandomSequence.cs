using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A random value that names a line of versions, and a number counting along it: a document's version stamp (each
/// write takes the next one) or a timeline's change id (the random part names the change log, so an id of a
/// republished timeline's old log can be told apart).
/// </summary>
public readonly record struct RandomSequence(ulong Random, long Sequence)
{
    public static readonly RandomSequence Zero = new(0, 0);

    /// <summary>A new line: a random value not used before, with nothing counted yet.</summary>
    public static RandomSequence New()
    {
        ulong random;
        do
        {
            random = (ulong)System.Random.Shared.NextInt64(long.MinValue, long.MaxValue);
        } while (random == 0);
        return new RandomSequence(random, 0);
    }

    /// <summary>Reads what <see cref="Format"/> wrote ("" is <see cref="Zero"/>).</summary>
    public static RandomSequence Parse(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Zero;
        var parts = text.Split('-');
        return new RandomSequence(ulong.Parse(parts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture),
            parts.Length > 1 ? long.Parse(parts[1], CultureInfo.InvariantCulture) : 0);
    }

    public RandomSequence Next() => Random == 0 ? New().Next() : this with { Sequence = Sequence + 1 };

    public string Format() => Random.ToString("x16", CultureInfo.InvariantCulture) + "-" + Sequence.ToString(CultureInfo.InvariantCulture);

    public override string ToString() => Format();
}
