namespace IPod
{
    /// <summary>
    /// The Kind column of ABPerson: a person or a company.
    /// </summary>
    public enum PersonKind
    {
        Person = 0,
        Company = 1
    }
}
