namespace IPod
{
    /// <summary>
    /// The phone's call history. Device.LoadCallDatabase makes one for a phone whose files can be
    /// read, which is all IsSupportCall asks.
    /// </summary>
    public class CallDatabase
    {
        protected Device _device;

        internal CallDatabase(Device device)
        {
            _device = device;
        }
    }
}
