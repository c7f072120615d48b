using System.Collections.Generic;

namespace IPod
{
    public abstract class VoiceMemoDatabaseBase
    {
        protected Device _device;
        protected List<TrackBase> _memos = new List<TrackBase>();

        public List<TrackBase> Memos
        {
            get { return _memos; }
        }
    }
}
