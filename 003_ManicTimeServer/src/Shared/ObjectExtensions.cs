namespace Oblatix.ManicTime.Shared;

public static class ObjectExtensions
{
    public static bool IsAnyOf<T>(this T value, params T[] values) => values.Contains(value);

    public static int AsInt32(this string value) => int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Whether the exception is the cancellation that the token asked for.</summary>
    public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken) =>
        exception is OperationCanceledException && cancellationToken.IsCancellationRequested;

    /// <summary>The formatted change id, or null for none.</summary>
    public static string Format(this RandomSequence? value) => value?.Format();
}
