namespace SmithAndSaga
{
    /// <summary>
    /// This build's fixed setting rows: section, key, serialized value. Awake applies them over the
    /// bound values. This build fixes none, so the bound defaults stand.
    /// </summary>
    internal static class Baked
    {
        internal static readonly string[][] Settings = new string[0][];
    }
}
