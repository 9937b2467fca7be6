/*
 * Defines the request parameter classes sent to the server and the shapes of its JSON replies.
 * Requests derive from EntityBase because HttpFunction turns every public field of the runtime
 * object, inherited ones included, into a form pair named after the field, so field names are the
 * wire names. Reply classes are filled by Newtonsoft.Json, wrapped in EntityReturn, and matched to
 * JSON keys by field name.
 */
using System;
using System.Collections.Generic;

namespace DataCenterPlug
{
    #region 请求参数
    /// <summary>
    /// Marker base that has no fields, so it adds nothing to the form.
    /// </summary>
    public class EntityBase
    {
    }

    /// <summary>
    /// Produces an empty form body. Only the session header, if one is set, goes with the request.
    /// </summary>
    public class EntityEmpty : EntityBase
    {
    }

    public class LoginEnity : EntityBase
    {
        public string account;
        public string password;
    }

    public class DeleteEntity : EntityBase
    {
        public int id;
    }

    public class AddModelEntity : EntityBase
    {
        /// <summary>
        /// A null id is left out of the form entirely. With id null, name "A", remarks null and
        /// sort 0, only name=A and sort=0 are sent. Value-type fields such as sort are always sent.
        /// </summary>
        public int? id;
        public string name;
        public string remarks;
        public int sort;
    }

    public class AddItemEntity : EntityBase
    {
        public int? id;
        public int? model;
        public string name;
        public string number;
        /// <summary>
        /// Formatted with the invariant culture, so 1.5 is sent as 1.5 even under a culture that
        /// uses a decimal comma.
        /// </summary>
        public double cost;
        public int quantity;
        public string remarks;
    }

    public class CreateAccountEntity : EntityBase
    {
        public int role;
        public string name;
        public string account;
        public string password;
        public string ext;
        public string remarks;
    }

    public class ModifyAccountEntity : EntityBase
    {
        public int id;
        public string name;
        public string password;
        /// <summary>
        /// Nullable, so a request can omit status. A non-null value is sent as its number.
        /// </summary>
        public int? status;
        public string ext;
        public string remarks;
    }

    public class ImportDeviceRecordEntity : EntityBase
    {
        public int type;
        public string device;
        public string series;
        public string s_name;
        public string model;
        public string m_name;
        public string soft;
        public string display;
        public string voice;
        public string product;
        public string drawing;
        public string remarks;
        /// <summary>
        /// JSON: 物料分组名称 -> [名称, 编号, 名称, 编号 ...]
        /// </summary>
        public string materiels;
    }

    public class AddDeviceRecordEntity : ImportDeviceRecordEntity
    {
        public string r1;
        public string r2;
        public string r3;
    }

    /// <summary>
    /// Derived classes send all inherited fields too, so this class posts id, r1 to r3, and every
    /// ImportDeviceRecordEntity field.
    /// </summary>
    public class ModifyRadarEntity : AddDeviceRecordEntity
    {
        public int id;
    }

    public class AddUpdateFileEntity : EntityBase
    {
        public string name;
        public string group;
    }

    public class DownloadUpdateFileEntity : EntityBase
    {
        public string id;
    }

    public class AddOtherFileEntity : EntityBase
    {
        public string file;
    }

    public class DeleteOtherFileEntity : EntityBase
    {
        public string file;
        /// <summary>
        /// Bools are sent in lower case, as true or false.
        /// </summary>
        public bool dir;
    }

    public class CreateOrderEntity : EntityBase
    {
        public string search;
        public string car;
        public int r_id;
        public string r_info;
        public int i_id;
        public string i_info;
        public string c_info;
        public string remarks;
    }

    public class ModifyOrderEntity : EntityBase
    {
        public int id;
        public string search;
        public string radar_info;
        public string image_info;
        public string comm_info;
        /// <summary>
        /// Left out of the form when null. This differs from the non-nullable status of
        /// SearchOrderEntity, which is sent even when it is 0.
        /// </summary>
        public int? status;
        public string remarks;
    }

    public class SearchOrderEntity : EntityBase
    {
        public string key;
        public int status;
        public bool onlyself;
        public int index;
        public int page;
    }

    public class AddQACardEntity : EntityBase
    {
        public string pid;
        public string hv;
        public string sv;
        public string rb;
        public string ra;
        public string lb;
        public string lr;
        public string ll;
        public string cb;
        public string cm;
        public string cy;
        public string cc;
        public string cn;
        public string un;
        public string us;
        public string up;
        public string ua;
        public string ext;
        public string remarks;
    }

    /// <summary>
    /// Inherits only id from DeleteEntity, so its form is the single id pair.
    /// </summary>
    public class DeleteQACardEntity : DeleteEntity
    {
    }

    public class GetQACardInfoEntity : EntityBase
    {
        public int index;
        public int page;
    }
    #endregion

    #region 返回数据
    public class EntityReturn<T>
    {
        /// <summary>
        /// 0:成功 1:失败 3:未登录
        /// </summary>
        public int status;
        public string errorMsg;
        /// <summary>
        /// When the JSON omits result, the field stays at default(T).
        /// </summary>
        public T result;
    }

    /// <summary>
    /// Has the same fields as DataCache.Temp_LoginInfo except session_time, which the reply does
    /// not carry.
    /// </summary>
    public class LoginBack
    {
        public int id;
        public string session;
        public int sessionValidHours;
        public string name;
        public int role;
        public int level;
    }

    /// <summary>
    /// A flat reply. Materials, accounts and device data arrive as separate lists holding int ids
    /// such as modelID, itemID, parent and deviceID instead of object references.
    /// </summary>
    public class UpdateDataBack
    {
        public List<MaterielModelInfo> materielModels;
        public List<MaterielItemsInfo> materielItems;
        public List<MaterielUserExtInfo> userExts;
        public List<ChildAccountBack> childs;
        public int parentID;
        public List<DeviceRecordBack> deviceRecords;
        public List<DeviceItemsBack> deviceItems;
        public List<UpdateFilesInfo> updateFiles;
    }

    public class MaterielModelInfo
    {
        public int id;
        public string name;
        public string remarks;
        public int sort;
        public DateTime createTime;
    }

    public class MaterielItemsInfo
    {
        public int id;
        public int modelID;
        public string name;
        public string number;
        public double cost;
        public string remarks;
        public DateTime createTime;
    }

    public class MaterielUserExtInfo
    {
        public int modelID;
        public int itemID;
        public int quantity;
    }

    public class ChildAccountBack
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
        /// <summary>
        /// The parent account is carried as an int id, where ChildAccountInfo.AccountInfo holds an
        /// object reference.
        /// </summary>
        public int parent;
    }

    public class DeviceRecordBack
    {
        public int id;
        public int type;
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
    }

    public class DeviceItemsBack
    {
        public int id;
        public int deviceID;
        public int modelID;
        public int itemID;
        public string remarks;
        public DateTime createTime;
    }

    /// <summary>
    /// Carries size but no bytes, whereas DataCache.UpdateFile stores the datas and has no size.
    /// </summary>
    public class UpdateFilesInfo
    {
        public string name;
        public string group;
        public string hash;
        public string file;
        public long size;
        public DateTime updateTime;
    }

    public class AddRadarBack
    {
        public int id;
        public List<DeviceItemsModifyBack> items;
    }

    public class DeviceItemsModifyBack
    {
        public int id;
        public int itemID;
        public int modelID;
        public string remarks;
    }

    public class OtherFileInfoBack
    {
        public string name;
        public string path;
        public DateTime modify;
    }

    /// <summary>
    /// Like OrderInfo, but with radarID and imageID in place of DeviceRecord objects.
    /// </summary>
    public class SearchOrderBack
    {
        public int id;
        public string searchKey;
        public string carModel;
        public string orderNum;
        public int radarID;
        public string radarInfo;
        public int imageID;
        public string imageInfo;
        public string commInfo;
        public int status;
        public string remarks;
        public string user;
        public DateTime update;
        public DateTime create;
    }
    #endregion
}
