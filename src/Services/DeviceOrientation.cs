/*
 * Lists device orientation states; Undefined comes first, so it is the default value.
 */
namespace harmonizer_mobile.Services;

public enum DeviceOrientation
{
    Undefined,
    Portrait,
    ReversePortrait
}
