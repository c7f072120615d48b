/*
 * Holds the common fields of a track: text tags, media type, podcast flag, file path, duration and
 * the playlists it belongs to. Each field sits behind a virtual property that a subclass can
 * override.
 */
using System;
using System.Collections.Generic;

namespace IPod
{
    public class TrackBase
    {
        private string _title;
        private bool _isPodcast;
        private MediaType _type;
        private string _album;
        private string _artist;
        private string _genre;
        private string _filePath;
        private TimeSpan _duration;

        public virtual string Title
        {
            get { return _title; }
            set { _title = value; }
        }

        public virtual bool IsPodcast
        {
            get { return _isPodcast; }
            set { _isPodcast = value; }
        }

        public virtual MediaType Type
        {
            get { return _type; }
            set { _type = value; }
        }

        public virtual string Album
        {
            get { return _album; }
            set { _album = value; }
        }

        public virtual string Artist
        {
            get { return _artist; }
            set { _artist = value; }
        }

        public virtual string Genre
        {
            get { return _genre; }
            set { _genre = value; }
        }

        public virtual string FilePath
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        public virtual TimeSpan Duration
        {
            get { return _duration; }
            set { _duration = value; }
        }

        /// <summary>
        /// Starts as an empty list so a new track can be added to playlists without a null check,
        /// though the setter can replace it, including with null.
        /// </summary>
        private List<PlaylistBase> _playlists = new List<PlaylistBase>();

        public virtual List<PlaylistBase> Playlists
        {
            get { return _playlists; }
            set { _playlists = value; }
        }
    }
}
