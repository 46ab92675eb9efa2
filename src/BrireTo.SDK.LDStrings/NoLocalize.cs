namespace BrireTo.SDK.LDStrings
{
    /// <summary>
    /// Names that are never translated, such as worksheet keys.
    /// </summary>
    public static class NoLocalize
    {
        public const string TimeHistory = "TimeHistory";
    }
}
