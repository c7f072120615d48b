using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace IPod
{
	/// <summary>
	/// Reads voice-memo recordings from Recordings.db on the device into the inherited memo list.
	/// All work happens in the constructor.
	/// </summary>
	public class SqliteVoiceMemoDatabase : VoiceMemoDatabaseBase
	{
		public const string RecordingsFile = "Recordings.db";

		string RecordingsPath
		{
			get
			{
				return string.Format(
					"{0}Recordings{1}{2}",
					_device.MountPoint,
					_device.DirectorySeparatorChar,
					RecordingsFile);
			}
		}

        internal SqliteVoiceMemoDatabase(Device device)
		{
			_device = device;

			// A failed log copy is ignored so that it cannot block loading.
			DumpDbFile();

			Reload();
		}

		void DumpDbFile()
		{
			try
			{
				if (_device.FileExists(RecordingsPath))
				{
					_device.CopyOut(
						RecordingsPath,
						Path.Combine(
							JcControl.JcUtility.GetLogDir(),
							RecordingsFile),
						true);
				}
			}
			catch { }
		}

		void Reload()
		{
			if (_device.FileExists(RecordingsPath) &&
				_device.GetFileSize(RecordingsPath) > 0)
			{
				// The recording database is read from a local temporary copy, deleted afterwards.
				string temp = Path.GetTempFileName();
				_device.CopyOut(RecordingsPath, temp, true);

				using (SQLiteConnection conn = new SQLiteConnection(string.Format("data source=\"{0}\"", temp)))
				{
					conn.Open();

					SQLiteCommand com = new SQLiteCommand("select * from ZRECORDING", conn);
					using (IDataReader reader = com.ExecuteReader())
					{
						while (reader.Read())
						{
							TrackBase memo = new TrackBase();

							// A null ZDATE counts as zero, the start of the device's time.
							DateTime date = Utility.SqliteTimestampToDateTime(reader.IsDBNull(reader.GetOrdinal("ZDATE")) ? 0 : reader.GetDouble(reader.GetOrdinal("ZDATE")));
							memo.Title = date.ToString("g");

							// ZDURATION is in seconds, and a null becomes zero. For example,
							// 12.345 becomes 12345 ms. The int cast limits a duration to about
							// 24.8 days.
							double duration = reader["ZDURATION"] is DBNull ? 0 : Convert.ToDouble(reader["ZDURATION"]);
							memo.Duration = new TimeSpan(0, 0, 0, 0, (int)(duration * 1000));

							string path = Convert.ToString(reader["ZPATH"]);
							string filename = Path.GetFileName(path);
							// Only the file name from ZPATH is kept, and the path is rebuilt under
							// MountPoint with the device's separator character.
							memo.FilePath = _device.MountPoint + "Recordings" + _device.DirectorySeparatorChar + filename;

							_memos.Add(memo);
						}
					}
					com.Dispose();
				}
				File.Delete(temp);
			}
		}
	}
}
