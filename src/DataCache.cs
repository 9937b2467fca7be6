/*
 * Keeps a cache of objects keyed by their CLR type name. The cache is held in memory as JSON
 * strings and mirrored to the temp_value table, and a separate list of update files is stored with
 * their bytes in update_file. OnLoad fills the memory map from the database, GetTempValue and
 * SetTempValue read and write single entries, and SaveUpdateFile replaces the whole file list.
 * Every method here works under one lock. SQLiteManager.Init has to run first because all calls
 * use its connection.
 */
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DataCenterPlug
{
    /// <summary>
    /// 本地缓存：按类型名保存JSON数据，更新文件连同内容单独保存
    /// </summary>
    public class DataCache
    {
        #region 缓存数据类型
        /// <summary>
        /// The Temp_ classes are the shapes stored through SetTempValue, and their simple class
        /// names become the keys in temp_value.
        /// </summary>
        public class Temp_LoginInfo
        {
            public int id;
            public string session;
            public int sessionValidHours;
            public DateTime session_time;
            public string name;
            public int role;
            public int level;
        }

        public class Temp_Materiels
        {
            public class MaterielModelTag
            {
                public int id;
                public string name;
                public string remarks;
                public int sort;
                public DateTime createTime;
                public List<MaterielItemTag> items;
            }

            public class MaterielItemTag
            {
                public int id;
                public string name;
                public string number;
                public double cost;
                public int quantity;
                public string remarks;
                public DateTime createTime;
            }

            public List<MaterielModelTag> models;
        }

        public class Temp_ChildAccounts
        {
            public class AccountInfoTag
            {
                public int id;
                public string name;
                public string account;
                public string password;
                public int level;
                public int role;
                public int status;
                public string extInfo;
                public string remarks;
                public DateTime createTime;
                public List<AccountInfoTag> childs;
            }

            public List<AccountInfoTag> childAcounts;
        }

        public class Temp_DeviceRecord
        {
            public enum DeviceType
            {
                radar = 1,
                image = 2,
            }

            public class Record
            {
                public class DeviceItems
                {
                    public int id;
                    public int modelID;
                    public int itemID;
                    public string remarks;
                    public DateTime createTime;
                }

                public int id;
                public DeviceType type;
                public string deviceName;
                public string carSeries;
                public string carSeriesName;
                public string carModel;
                public string carModelName;
                public string softNum;
                public string display;
                public string voice;
                public string product;
                public string drawing;
                public string remarks;
                public string reserve1;
                public string reserve2;
                public string reserve3;
                public DateTime updateTime;
                public DateTime createTime;
                public List<DeviceItems> items;
            }

            public List<Record> records;
        }

        /// <summary>
        /// One update file row. The datas bytes are kept locally together with the metadata, and
        /// updateTime is stored as ticks.
        /// </summary>
        public class UpdateFile
        {
            public string name;
            public string group;
            public string hash;
            /// <summary>
            /// 服务器上的文件ID
            /// </summary>
            public string file;
            public byte[] datas;
            public DateTime updateTime;
        }

        public class Temp_LocalOrders
        {
            public class OrderInfo
            {
                public int id;
                public string orderNum;
                public string searchKey;
                public string carModel;
                public string user;
                public int radarID;
                public string radarInfo;
                public int imageID;
                public string imageInfo;
                public string commInfo;
                public int status;
                public string remarks;
                public DateTime update;
                public DateTime create;
            }

            public int idMax;
            public List<OrderInfo> orders;
        }

        public class Temp_SaveDeviceRecord
        {
            public List<HashSet<int>> records;
        }

        public class Temp_SaveCustomInfo
        {
            public class Info
            {
                public int id;
                public int type;
                public string info;
            }

            public int idMax;
            public List<Info> infos;
        }
        #endregion

        /// <summary>
        /// Guards m_values and the SQLite calls, which all share one connection.
        /// </summary>
        readonly object m_lock = new object();
        /// <summary>
        /// Maps a type name to its JSON text. The JSON is deserialized on every read, so each
        /// GetTempValue call returns a new object.
        /// </summary>
        Dictionary<string, string> m_values = new Dictionary<string, string>();

        /// <summary>
        /// 加载数据库中保存的数据
        /// </summary>
        public void OnLoad()
        {
            // Replaces the whole map with the table contents. Duplicate names cannot arrive,
            // because name is the table's primary key.
            lock (m_lock)
            {
                m_values.Clear();
                foreach (object[] row in SQLiteManager.Query("SELECT name, value FROM temp_value"))
                {
                    m_values[(string)row[0]] = (string)row[1];
                }
            }
        }

        public T GetTempValue<T>() where T : class
        {
            lock (m_lock)
            {
                string json;
                // Only the simple type name is used as the key, so two types with the same name in
                // different namespaces share one entry. A missing key returns null, and a stored
                // JSON null also comes back as null.
                return m_values.TryGetValue(typeof(T).Name, out json) ? JsonConvert.DeserializeObject<T>(json) : null;
            }
        }

        public void SetTempValue<T>(T value)
        {
            // Serialized outside the lock. Changes made to an object after GetTempValue are not
            // kept until it is passed here again.
            string json = JsonConvert.SerializeObject(value);
            lock (m_lock)
            {
                m_values[typeof(T).Name] = json;
                // INSERT OR REPLACE overwrites the row with the same primary key, so the table
                // holds at most one value per type name.
                SQLiteManager.Execute("INSERT OR REPLACE INTO temp_value (name, value) VALUES (@p0, @p1)", typeof(T).Name, json);
            }
        }

        public List<UpdateFile> GetUpdateFiles()
        {
            List<UpdateFile> files = new List<UpdateFile>();
            lock (m_lock)
            {
                foreach (object[] row in SQLiteManager.Query("SELECT name, grp, hash, file, datas, updateTime FROM update_file"))
                {
                    // Ticks are read back with DateTime(long), so the restored value has Kind
                    // Unspecified. hash, file and datas become null when their column is NULL.
                    files.Add(new UpdateFile { name = (string)row[0], group = (string)row[1], hash = row[2] as string, file = row[3] as string, datas = row[4] as byte[], updateTime = new DateTime((long)row[5]) });
                }
            }
            return files;
        }

        /// <summary>
        /// 用新的列表替换保存的更新文件
        /// </summary>
        public void SaveUpdateFile(List<UpdateFile> files)
        {
            lock (m_lock)
            {
                // The delete and all inserts run in one transaction, so the replacement is
                // committed together. An empty list leaves the table empty.
                SQLiteManager.Execute("BEGIN");
                SQLiteManager.Execute("DELETE FROM update_file");
                foreach (UpdateFile f in files)
                {
                    SQLiteManager.Execute("INSERT INTO update_file (name, grp, hash, file, datas, updateTime) VALUES (@p0, @p1, @p2, @p3, @p4, @p5)", f.name, f.group, f.hash, f.file, f.datas, f.updateTime.Ticks);
                }
                SQLiteManager.Execute("COMMIT");
            }
        }

        /// <summary>
        /// 清空数据库
        /// </summary>
        public bool ClearDB()
        {
            lock (m_lock)
            {
                try
                {
                    // Both tables are cleared before the memory map. On a SqliteException the
                    // method returns false, and the map keeps its entries.
                    SQLiteManager.Execute("DELETE FROM temp_value");
                    SQLiteManager.Execute("DELETE FROM update_file");
                    m_values.Clear();
                    return true;
                }
                catch (SqliteException)
                {
                    return false;
                }
            }
        }
    }
}
