using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>A document's version stamp: each write takes a new random value, so a stale copy can be told apart.</summary>
public readonly record struct RandomSequence(ulong Value)
{
    public static readonly RandomSequence Zero = new(0);

    public static RandomSequence Parse(string text)
    {
        return string.IsNullOrEmpty(text) ? Zero : new RandomSequence(ulong.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture));
    }

    public RandomSequence Next()
    {
        ulong next;
        do
        {
            next = (ulong)Random.Shared.NextInt64(long.MinValue, long.MaxValue);
        } while (next == Value || next == 0);
        return new RandomSequence(next);
    }

    public string Format() => Value.ToString("x16", CultureInfo.InvariantCulture);

    public override string ToString() => Format();
}
