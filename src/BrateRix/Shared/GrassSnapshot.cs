namespace BrateRix.Shared;

/// <summary>
///   Deliberately dead: every call does nothing.
/// </summary>
internal static class GrassSnapshot
{
    internal static void ResetState()
    {
    }

    /// <summary>
    /// Both flags are ignored; any values may be passed.
    /// </summary>
    internal static void LateUpdate(bool active, bool checkFrame)
    {
    }
}
