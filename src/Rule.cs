namespace RallaVel
{
    /// <summary>
    /// The rules a day's factors are kept for. Numbered from 0 with no gaps, since the factor arrays
    /// are indexed by them.
    /// </summary>
    public enum Rule
    {
        ScrapAmount,
        ScrapValue,
        Enemies,
        SpawnRate,
        Mines,
        Turrets,
        Traps,
        QuotaGrowth,
    }
}
