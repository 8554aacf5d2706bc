/*
 * Two enums listing cut types and RegStrategy options; underlying values run from zero in
 * declaration order.
 */
using SkiaSharp;

namespace harmonizer_mobile
{
    public enum CutTypeEnum
    {
        Slotting,
        UpMilling,
        DownMilling,
        Facing,
        Channel
    }

    public enum RegStrategy
    {
        Manual,
        Simple,
        Advanced,
        PGML,
        AdvancedAndResonance,
        Resonance,
        None
    }
}
