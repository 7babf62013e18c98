namespace PigRiding.Core
{
    /// <summary>
    /// A piece of tack. None is 0, the ZDO's default, so a boar without a stored kind wears nothing.
    /// </summary>
    public enum TackKind
    {
        None = 0,
        Saddle,
        LightBarding,
        HeavyBarding,
        Saddlebags,
        LightWarHarness,
        HeavyWarHarness
    }

    /// <summary>The barding a piece of tack brings, if any.</summary>
    public enum Barding
    {
        None,
        Light,
        Heavy
    }

    /// <summary>
    /// A Boarborn's bristles; the numbers match the pr_coat_0..2 texts. None lies outside the
    /// stored range, which BoarGrowth clamps to 0..2.
    /// </summary>
    public enum Coat
    {
        Gold = 0,
        Ash = 1,
        Night = 2,
        None = 3
    }
}
