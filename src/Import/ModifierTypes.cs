namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Import
{
    /// <summary>
    /// When a search variable's modifier is applied: before the search or after it.
    /// </summary>
    public enum ModifierTypes
    {
        BeforeSearch,
        AfterSearch
    }
}
