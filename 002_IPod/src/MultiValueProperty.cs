namespace IPod
{
    /// <summary>
    /// The property column of ABMultiValue: which kind of value a contact's multi-value holds.
    /// </summary>
    public enum MultiValueProperty
    {
        Phone = 3,
        Email = 4,
        Address = 5,
        Anniversary = 12,
        IM = 13,
        Url = 22,
        RelatedNames = 23
    }
}
