namespace EldaRia
{
    /// <summary>
    /// What a left click does to the shape being edited.
    /// </summary>
    internal enum EditMode
    {
        Add,
        Delete
    }

    internal enum DrawnShapeStyle
    {
        Line,
        Polygon,
        BezierPolygon
    }

    /// <summary>
    /// How much explanatory text the formula builders write around the equations.
    /// </summary>
    internal enum ExplanationKind
    {
        Full,
        MissingOnly
    }
}
