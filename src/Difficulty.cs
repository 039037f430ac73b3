namespace RallaVel
{
    /// <summary>A save file's preset. The panel shows a button for each, in this order.</summary>
    internal enum Difficulty
    {
        Easy,
        Normal,
        Hard,
        Brutal,
        Custom,
    }
}
