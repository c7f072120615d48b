namespace IPod {
	using System.Collections.Generic;
	
	public class PlaylistBase {
		private string _name;

		/// <summary>
		/// Name of playlist.
		/// </summary>
		public virtual string Name {
			get { return _name; }
			set { _name = value; }
		}

		/// <summary>
		/// All the tracks.
		/// </summary>
		public virtual List<TrackBase> Tracks {
			get { return _tracks; }
			set { _tracks = value; }
		}

		/// <summary>
		/// Starts as an empty list, so Tracks is non-null until a caller assigns null.
		/// </summary>
		private List<TrackBase> _tracks = new List<TrackBase>();
	}
}
