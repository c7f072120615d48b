/*
 * Delegate types for the device, camera-roll, progress, track, file-path and photo events. Each
 * receives the sender and the EventArgs type that matches its event.
 */
namespace IPod
{
    public delegate void DeviceEventHandler(object sender, DeviceEventArgs e);
    public delegate void CameraRollProgressEventHandler(object sender, CameraRollProgressEventArgs e);
    public delegate void ProgressEventHandler(object sender, ProgressEventArgs e);
    public delegate void TrackProgressEventHandler(object sender, TrackProgressEventArgs e);
    public delegate void CheckFilePathEventHandler(object sender, CheckFilePathEventArgs e);
    public delegate void PhotoProgressEventHandler(object sender, PhotoProgressEventArgs e);
}
