namespace KSAero;

internal static class Info
{
    public const string Id = "KSAero";
}
