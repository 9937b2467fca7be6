/*
 * Plain data types for login credentials and status, material catalogs, account trees, device
 * version records with their materials, filters, paged results, file groupings, orders, quality
 * cards and custom saved info. They carry no behavior apart from RecordFilter, which defines value
 * equality so filters can be compared or collected in hash-based sets.
 */
using System;
using System.Collections.Generic;

namespace DataCenterPlug
{
    /// <summary>
    /// 登录账号密码
    /// </summary>
    public class LoginAccountInfo
    {
        public string account;
        public string password;
    }

    /// <summary>
    /// 登录状态
    /// </summary>
    public class LoginStatus
    {
        public bool isLogin;
        public bool isOnLine;
        public string name;
        public int role;
        public int level;
    }

    /// <summary>
    /// 物料（工装）信息
    /// </summary>
    public class MaterielRecord
    {
        /// <summary>
        /// Models list their items, and each item has a model field pointing back to its model, so
        /// when both are filled the object graph has cycles.
        /// </summary>
        public class MaterielModelRecord
        {
            public int id;
            public string name;
            public string remarks;
            public int sort;
            public DateTime createTime;
            public List<MaterielItemRecord> items;
        }

        public class MaterielItemRecord
        {
            public int id;
            public string name;
            public string number;
            public double cost;
            public int quantity;
            public string remarks;
            public DateTime createTime;
            public MaterielModelRecord model;
        }

        public Dictionary<int, MaterielItemRecord> items;
        public List<MaterielModelRecord> models;
    }

    /// <summary>
    /// 下级账户信息
    /// </summary>
    public class ChildAccountInfo
    {
        /// <summary>
        /// Only normal (0) is named, but an AccountStatus field can still hold any other int value.
        /// </summary>
        public enum AccountStatus
        {
            normal = 0,
        }

        public class AccountInfo
        {
            public int id;
            public string account;
            public string name;
            public string password;
            public int level;
            public int role;
            public AccountStatus status;
            public string extInfo;
            public string remarks;
            public DateTime createTime;
            /// <summary>
            /// parent and childs let an account reach both up and down the tree, which makes the
            /// graph cyclic when both are set.
            /// </summary>
            public AccountInfo parent;
            public List<AccountInfo> childs;
        }

        public List<AccountInfo> directs;
        public Dictionary<int, AccountInfo> all;
    }

    /// <summary>
    /// 雷达/影像版本记录
    /// </summary>
    public class DeviceRecord
    {
        /// <summary>
        /// Has the same names and values as DataCache.Temp_DeviceRecord.DeviceType, so converting
        /// through the int value keeps the meaning.
        /// </summary>
        public enum DeviceType
        {
            radar = 1,
            image = 2,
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
        public List<DeviceItems> materiels;
    }

    /// <summary>
    /// 版本记录使用的物料
    /// </summary>
    public class DeviceItems
    {
        public int id;
        public int modelID;
        public int itemID;
        public string modelName;
        public string itemName;
        public string itemNumber;
        public int quantity;
        public double cost;
        public string remarks;
        public DateTime createTime;
    }

    /// <summary>
    /// 车系/车型筛选项，编号和名称相同即相等
    /// </summary>
    public class RecordFilter
    {
        public string number;
        public string name;

        /// <summary>
        /// Fields are compared with string ==, so two null numbers match. A null argument or one
        /// that is not a RecordFilter returns false.
        /// </summary>
        public override bool Equals(object obj)
        {
            RecordFilter other = obj as RecordFilter;
            return null != other && other.number == number && other.name == name;
        }

        public override int GetHashCode()
        {
            // Nulls hash as empty strings, so equal filters give equal hashes. The fields are
            // mutable, so a filter must not change while it sits in a dictionary or hash set.
            return (number ?? "").GetHashCode() ^ (name ?? "").GetHashCode();
        }
    }

    public class SearchResult<T>
    {
        public int index;
        public int page;
        public int totalPage;
        public List<T> result;
    }

    /// <summary>
    /// 文件信息（更新文件、其它文件），按分组组织
    /// </summary>
    public class FileInfos
    {
        /// <summary>
        /// Empty base, so files and groups can share one collection typed as InfoBase.
        /// </summary>
        public class InfoBase
        {
        }

        public class File : InfoBase
        {
            public string name;
            public string group;
            public byte[] datas;
            public DateTime updateTime;
        }

        /// <summary>
        /// Groups nest through parent and subGroups, and each carries its own file list.
        /// </summary>
        public class Group : InfoBase
        {
            public string group;
            public string current;
            public List<File> files;
            public Group parent;
            public List<Group> subGroups;
        }

        public List<File> files;
        public List<Group> groups;
        public List<File> noGroupFiles;
    }

    public class OrderInfo
    {
        public int id;
        public string searchKey;
        public string carModel;
        public string orderNum;
        /// <summary>
        /// Holds resolved DeviceRecord objects for radar and image, where SearchOrderBack carries
        /// only radarID and imageID.
        /// </summary>
        public DeviceRecord radar;
        public string radarInfo;
        public DeviceRecord image;
        public string imageInfo;
        public string commInfo;
        public int status;
        public string remarks;
        public string user;
        public DateTime update;
        public DateTime create;
    }

    /// <summary>
    /// 质检卡
    /// </summary>
    public class QACardInfo
    {
        public int id;
        public string productID;
        public string hardVersion;
        public string softVersion;
        public string radarBefore;
        public string radarAfter;
        public string lookBefore;
        public string lookRight;
        public string lookLeft;
        public string carBrand;
        public string carModel;
        public string carYear;
        public string carColor;
        public string carNum;
        public string userName;
        public string userSex;
        public string userPhone;
        public string userAddress;
        public string extInfo;
        public string remarks;
        public DateTime createTime;
    }

    /// <summary>
    /// Has the same fields as DataCache.Temp_SaveCustomInfo.Info.
    /// </summary>
    public class CustomSaveInfo
    {
        public int id;
        public int type;
        public string info;
    }
}
