/*
 * Carries a track and its completion percentage to progress handlers; Continue starts true and is
 * the only value a handler can change.
 */
namespace IPod {
	using System;

	public class TrackProgressEventArgs : EventArgs {
		private TrackBase _track;
		private double    _percent;
		private bool      _continue;
		
		public TrackBase Track {
			get { return _track; }
		}
		
		public double Percent {
			get { return _percent; }
		}
		
		public bool Continue {
			get { return _continue; }
			set { _continue = value; }
		}
		
		public TrackProgressEventArgs(TrackBase track, double percent) {
			_track    = track;
			_percent  = percent;
			_continue = true;
		}
	}
}
