namespace IPod
{
    /// <summary>
    /// The device's preferences (the file at Device.PrefsPath).
    /// </summary>
    public class Prefs
    {
        Device _device;

        public Prefs(Device device)
        {
            _device = device;
        }
    }
}
