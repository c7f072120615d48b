namespace IPod
{
    /// <summary>
    /// The member_type column of ABGroupMembers: a member is a person or a subgroup.
    /// </summary>
    public enum MemberType
    {
        Person = 0,
        Group = 1
    }
}
