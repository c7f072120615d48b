namespace IPod
{
    public enum ArtworkUsage
    {
        Unknown,
        Photo,
        Cover
    }

    /// <summary>
    /// A thumbnail format of the device, known by its correlation id.
    /// </summary>
    public class ArtworkFormat
    {
        int _correlationId;
        ArtworkUsage _usage;

        public int CorrelationId
        {
            get { return _correlationId; }
            set { _correlationId = value; }
        }

        public ArtworkUsage Usage
        {
            get { return _usage; }
            set { _usage = value; }
        }
    }
}
