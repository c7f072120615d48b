namespace JcControl
{
    /// <summary>
    /// The vendor ids known to UpdateDetector.dll.
    /// </summary>
    public enum CompanyId
    {
        Tornedex = 1
    }

    /// <summary>
    /// The version types known to UpdateDetector.dll.
    /// </summary>
    public enum JalbevoVersionType
    {
        TrialFromWelvarel = 1
    }
}
