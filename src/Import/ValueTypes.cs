namespace PriraTor.Connectors.ObjectiveWebTalkPlus.Import
{
    /// <summary>
    /// The kind of a search variable's value. Only Date and DateTime values can be shifted.
    /// </summary>
    public enum ValueTypes
    {
        Text,
        Date,
        DateTime
    }
}
