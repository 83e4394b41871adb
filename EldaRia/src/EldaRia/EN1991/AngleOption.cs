namespace EldaRia.EN1991
{
    /// <summary>
    /// The eight compass directions, or a custom azimuth.
    /// </summary>
    internal enum AngleOption
    {
        North,
        Northeast,
        East,
        Southeast,
        South,
        Southwest,
        West,
        Northwest,
        Custom
    }
}
