namespace RoR2LatencyMod
{
    /// <summary>
    /// The language of the mod's own labels and descriptions; LabelTable.Select picks one.
    /// </summary>
    public enum LabelLanguage
    {
        Chinese,
        English,
    }
}
