/*
 * Two orders that capture files can be marked with.
 */
namespace Oblatix.ManicTime.Shared.Screenshots.Storage.Entities;

public enum CaptureFileOrder
{
    Unknown,
    Ascending
}
