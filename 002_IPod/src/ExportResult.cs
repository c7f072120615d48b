/*
 * Holds twelve independent integer counters, one per kind of content, which callers set directly.
 * Total adds them up each time it is read rather than storing a sum, so it reflects the current
 * values.
 */
namespace IPod {
	public class ExportResult {
		#region Private Properties

		private int _music;
		private int _movies; 
		private int _tvShows;
		private int _podcasts;
		private int _audiobooks;
		private int _books;
		private int _ringtones;
		private int _voiceMemos;
		private int _photos;
		private int _contacts;
		private int _messages;
		private int _calls;

		#endregion
		
		#region Public Properties
		
		public int Music {
			get { return _music; }
			set { _music = value; }
		}

		public int Movies {
			get { return _movies; }
			set { _movies = value; }
		}

		public int TVShows {
			get { return _tvShows; }
			set { _tvShows = value; }
		}

		public int Podcasts {
			get { return _podcasts; }
			set { _podcasts = value; }
		}

		public int Audiobooks {
			get { return _audiobooks; }
			set { _audiobooks = value; }
		}

		public int Books {
			get { return _books; }
			set { _books = value; }
		}

		public int Ringtones {
			get { return _ringtones; }
			set { _ringtones = value; }
		}

		public int VoiceMemos {
			get { return _voiceMemos; }
			set { _voiceMemos = value; }
		}

		public int Photos {
			get { return _photos; }
			set { _photos = value; }
		}

		public int Contacts {
			get { return _contacts; }
			set { _contacts = value; }
		}

		public int Messages {
			get { return _messages; }
			set { _messages = value; }
		}

		public int Calls {
			get { return _calls; }
			set { _calls = value; }
		}
		
		/// <summary>
		/// Adds all twelve counters as they are. For example, Music 3 and Photos 2 with every other
		/// counter at 0 gives 5.
		/// </summary>
		public int Total { get { return _music + _movies + _tvShows + _podcasts + 
										_audiobooks + _books + _ringtones + _voiceMemos + 
										_photos + _contacts + _messages + _calls; } 
		}
		
		#endregion
		
	}
	
}
