/*
 * Loads the message groups of a phone from its sms.db. The constructor calls Reload, which gets
 * the database from SmsDbPath. That property takes the first of the phone's two known paths that
 * exists, checking on the device for a jailbroken phone and on the local disk otherwise, and
 * caches it. Reload copies the file to a temp path and reads every msg_group ROWID into Groups.
 */
using System;
using System.IO;
using System.Data;
using System.Data.SQLite;
using System.Collections.Generic;

namespace IPod
{
    /// <summary>
    /// The phone's text messages, read from sms.db: one entry per message group (conversation),
    /// holding the group's ROWID.
    /// </summary>
    public class MessageDatabase
    {
        #region variables

        protected Device _device;
        protected string _smsDbPath;
        /// <summary>
        /// ROWIDs from msg_group in the order the query returns them, filled once by the
        /// constructor.
        /// </summary>
        protected List<int> _groups = new List<int>();

        #endregion

        #region properties

        /// <summary>
        /// Same resolution and caching rules as AddressBookDatabase.AddressBookDbPath, applied to
        /// sms.db.
        /// </summary>
        public string SmsDbPath
        {
            get
            {
                // Only a path that was found is cached. When neither file exists the getter
                // returns an empty string and searches again on the next call.
                if (_smsDbPath == null)
                {
                    // Requires _device to be an IPhoneDevice, because d is used without a check.
                    IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

                    if (d.JailBreak)
                    {
                        if (_device.FileExists(d.SmsDbPath))
                        {
                            _smsDbPath = d.SmsDbPath;
                        }
                        else if (_device.FileExists(d.SmsDbPath2))
                        {
                            _smsDbPath = d.SmsDbPath2;
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                    else
                    {
                        // Without a jailbreak both paths are local files, so they are checked with
                        // File.Exists instead of on the device.
                        if (File.Exists(d.SmsDbPath))
                        {
                            _smsDbPath = d.SmsDbPath;
                        }
                        else if (File.Exists(d.SmsDbPath2))
                        {
                            _smsDbPath = d.SmsDbPath2;
                        }
                        else
                        {
                            return string.Empty;
                        }
                    }
                }
                return _smsDbPath;
            }
        }

        public List<int> Groups
        {
            get
            {
                return _groups;
            }
        }

        #endregion

        #region constructors

        internal MessageDatabase(Device device)
        {
            _device = device;

            Reload();
        }

        #endregion

        #region methods

        /// <summary>
        /// Reads the message groups from a temp copy of sms.db. Without an sms.db there are none.
        /// </summary>
        private void Reload()
        {
            IPhoneSupport.IPhoneDevice d = _device as IPhoneSupport.IPhoneDevice;

            JcControl.JcUtility.Log("Load SmsDb ...");

            // An empty path means no sms.db was found, so Groups stays empty.
            if (!string.IsNullOrEmpty(SmsDbPath))
            {
                // The query runs on a temp copy. It is taken from the device with CopyOutSqlite,
                // or with File.Copy for a local path, matching how SmsDbPath checked the file.
                string temp = Path.GetTempFileName();

                if (d.JailBreak)
                {
                    _device.CopyOutSqlite(SmsDbPath, temp, true);
                }
                else
                {
                    File.Copy(SmsDbPath, temp, true);
                }

                // The temp path is quoted inside the connection string.
                using (SQLiteConnection conn = new SQLiteConnection(string.Format("data source=\"{0}\"", temp)))
                {
                    conn.Open();

                    SQLiteCommand command = new SQLiteCommand("select ROWID from msg_group", conn);
                    using (IDataReader reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // SQLite returns ROWID as a 64-bit integer. Convert.ToInt32 throws an
                            // OverflowException for ids beyond the int range.
                            _groups.Add(Convert.ToInt32(reader["ROWID"]));
                        }
                    }
                }
            }
        }

        #endregion
    }
}
