// Stand-in for the desktop player's detector COM interop (ITDETECTORLib): the stand-in player of
// iTunesLib.cs is always there, and its version is the stand-in's own packed number 0x09000000.
namespace ITDETECTORLib
{
    /// <summary>
    /// Detects the player.
    /// </summary>
    public class iTunesDetectorClass
    {
        /// <summary>
        /// Gets a value indicating whether the player is installed.
        /// </summary>
        public bool IsiTunesAvailable
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets the player's version, major number in the top byte.
        /// </summary>
        public int iTunesVersion
        {
            get
            {
                return 0x09000000;
            }
        }
    }
}
