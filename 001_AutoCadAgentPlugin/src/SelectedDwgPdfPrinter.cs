namespace AutoCadAgentPlugin
{
    /// <summary>
    /// Named by SharedDependencyResolver's <c>using static</c>; it holds no members of its own yet.
    /// </summary>
    internal static class SelectedDwgPdfPrinter
    {
    }
}
