namespace ThreeChoiceChests
{
    /// <summary>
    /// Four public chest categories; General is first, so it is the default value.
    /// </summary>
    public enum ThreeChoiceChestCategory
    {
        General,
        Damage,
        Healing,
        Utility
    }
}
