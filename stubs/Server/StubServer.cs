// 后端服务器的替身（stand-in）：真正的服务器无法获得，此程序按 shared/PROTOCOL.md 在本机内存中实现 DataManager 调用的各接口，
// 仅供示例和测试在本机（回环地址）运行。用法：Server.exe <前缀> <首个账号> <密码>
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;

namespace DataCenterPlug.Stubs
{
    public class StubServer
    {
        #region 内存数据
        HttpListener m_listener = new HttpListener();
        int m_nextID = 1;
        Dictionary<string, int> m_sessions = new Dictionary<string, int>();
        List<ChildAccountBack> m_accounts = new List<ChildAccountBack>();
        Dictionary<int, List<MaterielUserExtInfo>> m_userExts = new Dictionary<int, List<MaterielUserExtInfo>>();
        List<MaterielModelInfo> m_models = new List<MaterielModelInfo>();
        List<MaterielItemsInfo> m_items = new List<MaterielItemsInfo>();
        List<DeviceRecordBack> m_records = new List<DeviceRecordBack>();
        List<DeviceItemsBack> m_deviceItems = new List<DeviceItemsBack>();
        List<UpdateFilesInfo> m_updateFiles = new List<UpdateFilesInfo>();
        Dictionary<string, byte[]> m_updateDatas = new Dictionary<string, byte[]>();
        Dictionary<string, OtherFileInfoBack> m_otherFiles = new Dictionary<string, OtherFileInfoBack>();
        Dictionary<string, byte[]> m_otherDatas = new Dictionary<string, byte[]>();
        List<SearchOrderBack> m_orders = new List<SearchOrderBack>();
        Dictionary<int, int> m_orderOwners = new Dictionary<int, int>();
        List<QACardInfo> m_cards = new List<QACardInfo>();
        #endregion

        public StubServer(string prefix, string account, string password)
        {
            m_listener.Prefixes.Add(prefix);
            m_accounts.Add(new ChildAccountBack { id = m_nextID++, name = account, account = account, password = password, createTime = DateTime.Now });
        }

        public static void Main(string[] args)
        {
            new StubServer(args[0], args[1], args[2]).Start();
            Console.WriteLine("服务器已启动: {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            m_listener.Start();
            new Thread(() =>
            {
                while (m_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = m_listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        break;
                    }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_listener.Stop();
        }

        #region 请求处理
        void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            string path = Uri.UnescapeDataString(context.Request.Url.AbsolutePath);
            byte[] body;
            using (MemoryStream ms = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(ms);
                body = ms.ToArray();
            }
            byte[] datas;
            if (path.StartsWith("/OtherFiles/") && m_otherDatas.TryGetValue(NormalPath(path.Substring(12)), out datas))
            {
                response.OutputStream.Write(datas, 0, datas.Length);
            }
            else if (path.StartsWith("/Manager/"))
            {
                NameValueCollection form = ParseForm(context.Request.Url.Query.TrimStart('?'));
                if ((context.Request.ContentType ?? "").StartsWith("application/x-www-form-urlencoded"))
                {
                    form.Add(ParseForm(Encoding.UTF8.GetString(body)));
                }
                string session = context.Request.Headers["session"];
                int id;
                ChildAccountBack me = session != null && m_sessions.TryGetValue(session, out id) ? m_accounts.Find(a => a.id == id) : null;
                EntityReturn<object> ret = new EntityReturn<object>();
                try
                {
                    if (path == "/Manager/DownloadUpdateFile" && me != null)
                    {
                        if (!m_updateDatas.TryGetValue(Param<DownloadUpdateFileEntity>(form).id, out datas))
                        {
                            response.StatusCode = 404;
                        }
                        else
                        {
                            response.OutputStream.Write(datas, 0, datas.Length);
                        }
                        response.Close();
                        return;
                    }
                    if (path == "/Manager/Login")
                    {
                        ret.result = Login(Param<LoginEnity>(form));
                    }
                    else if (me == null)
                    {
                        ret.status = 3;
                        ret.errorMsg = "未登录或登录已过期";
                    }
                    else
                    {
                        ret.result = Call(path.Substring(9), form, body, me);
                    }
                }
                catch (Exception e)
                {
                    ret.status = 1;
                    ret.errorMsg = e.Message;
                }
                datas = Encoding.UTF8.GetBytes(Comm.ObjectToJson(ret));
                response.ContentType = "application/json; charset=utf-8";
                response.OutputStream.Write(datas, 0, datas.Length);
            }
            else
            {
                response.StatusCode = 404;
            }
            response.Close();
        }

        static NameValueCollection ParseForm(string text)
        {
            NameValueCollection form = new NameValueCollection();
            foreach (string pair in text.Split(new char[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int split = pair.IndexOf('=');
                form[WebUtility.UrlDecode(split < 0 ? pair : pair.Substring(0, split))] = split < 0 ? "" : WebUtility.UrlDecode(pair.Substring(split + 1));
            }
            return form;
        }

        /// <summary>
        /// 表单转请求实体
        /// </summary>
        static T Param<T>(NameValueCollection form) where T : EntityBase, new()
        {
            T param = new T();
            foreach (FieldInfo field in typeof(T).GetFields())
            {
                string value = form[field.Name];
                if (value != null)
                {
                    field.SetValue(param, Convert.ChangeType(value, Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType, CultureInfo.InvariantCulture));
                }
            }
            return param;
        }

        static T Find<T>(List<T> list, Predicate<T> match)
        {
            T item = list.Find(match);
            if (item == null)
            {
                throw new InvalidOperationException("数据不存在");
            }
            return item;
        }

        static string NormalPath(string path)
        {
            return string.Join("/", path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
        }

        static SearchResult<T> Page<T>(IEnumerable<T> newestFirst, int index, int page)
        {
            List<T> all = newestFirst.ToList();
            return new SearchResult<T> { index = index, page = page, totalPage = all.Count == 0 ? 1 : (all.Count - 1) / page + 1, result = all.Skip((index - 1) * page).Take(page).ToList() };
        }

        LoginBack Login(LoginEnity p)
        {
            ChildAccountBack account = m_accounts.Find(a => a.account == p.account && a.password == p.password);
            if (account == null)
            {
                throw new InvalidOperationException("账号或密码错误");
            }
            string session = Guid.NewGuid().ToString("N");
            m_sessions[session] = account.id;
            return new LoginBack { id = account.id, session = session, sessionValidHours = 24, name = account.name, role = account.role, level = account.level };
        }

        /// <summary>
        /// 所有下级账户，上级在前
        /// </summary>
        List<ChildAccountBack> Descendants(int id)
        {
            List<ChildAccountBack> list = new List<ChildAccountBack>();
            foreach (ChildAccountBack child in m_accounts.Where(a => a.parent == id))
            {
                list.Add(child);
                list.AddRange(Descendants(child.id));
            }
            return list;
        }

        List<MaterielUserExtInfo> UserExts(int accountID)
        {
            List<MaterielUserExtInfo> exts;
            if (!m_userExts.TryGetValue(accountID, out exts))
            {
                m_userExts[accountID] = exts = new List<MaterielUserExtInfo>();
            }
            return exts;
        }

        List<MaterielItemsInfo> ItemsOf(string materiels)
        {
            return JsonConvert.DeserializeObject<List<int>>(materiels).Select(id => Find(m_items, i => i.id == id)).ToList();
        }

        /// <summary>
        /// 填写版本记录，r 为 null 时新建
        /// </summary>
        DeviceRecordBack FillRecord(DeviceRecordBack r, ImportDeviceRecordEntity p)
        {
            if (r == null)
            {
                m_records.Add(r = new DeviceRecordBack { id = m_nextID++, createTime = DateTime.Now });
            }
            r.type = p.type;
            r.deviceName = p.device;
            r.carSeries = p.series;
            r.carSeriesName = p.s_name;
            r.carModel = p.model;
            r.carModelName = p.m_name;
            r.softNum = p.soft;
            r.display = p.display;
            r.voice = p.voice;
            r.product = p.product;
            r.drawing = p.drawing;
            r.remarks = p.remarks;
            AddDeviceRecordEntity a = p as AddDeviceRecordEntity;
            if (a != null)
            {
                r.reserve1 = a.r1;
                r.reserve2 = a.r2;
                r.reserve3 = a.r3;
            }
            r.updateTime = DateTime.Now;
            return r;
        }

        /// <summary>
        /// 替换版本记录的物料
        /// </summary>
        List<DeviceItemsModifyBack> SetDeviceItems(int deviceID, List<MaterielItemsInfo> items)
        {
            m_deviceItems.RemoveAll(d => d.deviceID == deviceID);
            foreach (MaterielItemsInfo item in items)
            {
                m_deviceItems.Add(new DeviceItemsBack { id = m_nextID++, deviceID = deviceID, modelID = item.modelID, itemID = item.id, createTime = DateTime.Now });
            }
            return m_deviceItems.Where(d => d.deviceID == deviceID).Select(d => new DeviceItemsModifyBack { id = d.id, itemID = d.itemID, modelID = d.modelID, remarks = d.remarks }).ToList();
        }

        object Call(string name, NameValueCollection form, byte[] body, ChildAccountBack me)
        {
            DateTime now = DateTime.Now;
            switch (name)
            {
                case "CheckLogin":
                    return null;
                case "UpdateData":
                    return new UpdateDataBack
                    {
                        materielModels = m_models,
                        materielItems = m_items,
                        userExts = UserExts(me.id),
                        childs = Descendants(me.id),
                        parentID = me.id,
                        deviceRecords = m_records,
                        deviceItems = m_deviceItems,
                        updateFiles = m_updateFiles
                    };
                case "GetChildUserExt":
                    {
                        DeleteEntity p = Param<DeleteEntity>(form);
                        return UserExts(Find(m_accounts, a => a.id == p.id).id);
                    }
                #region 工装
                case "AddModel":
                    {
                        AddModelEntity p = Param<AddModelEntity>(form);
                        MaterielModelInfo model = p.id.HasValue ? Find(m_models, m => m.id == p.id.Value) : new MaterielModelInfo { id = m_nextID++, createTime = now };
                        if (!p.id.HasValue) m_models.Add(model);
                        if (p.name != null) model.name = p.name;
                        if (p.remarks != null) model.remarks = p.remarks;
                        model.sort = p.sort;
                        return model.id;
                    }
                case "DeleteModel":
                    {
                        DeleteEntity p = Param<DeleteEntity>(form);
                        m_models.Remove(Find(m_models, m => m.id == p.id));
                        m_items.RemoveAll(i => i.modelID == p.id);
                        return null;
                    }
                case "AddItem":
                    {
                        AddItemEntity p = Param<AddItemEntity>(form);
                        MaterielItemsInfo item = p.id.HasValue ? Find(m_items, i => i.id == p.id.Value) : new MaterielItemsInfo { id = m_nextID++, modelID = Find(m_models, m => m.id == p.model).id, createTime = now };
                        if (!p.id.HasValue) m_items.Add(item);
                        item.name = p.name;
                        item.number = p.number;
                        item.cost = p.cost;
                        item.remarks = p.remarks;
                        List<MaterielUserExtInfo> exts = UserExts(me.id);
                        exts.RemoveAll(e => e.itemID == item.id);
                        exts.Add(new MaterielUserExtInfo { modelID = item.modelID, itemID = item.id, quantity = p.quantity });
                        return item.id;
                    }
                case "DeleteItem":
                    {
                        DeleteEntity p = Param<DeleteEntity>(form);
                        m_items.Remove(Find(m_items, i => i.id == p.id));
                        return null;
                    }
                #endregion
                #region 账户
                case "CreateAccount":
                    {
                        CreateAccountEntity p = Param<CreateAccountEntity>(form);
                        if (m_accounts.Exists(a => a.account == p.account))
                        {
                            throw new InvalidOperationException("账号已存在");
                        }
                        ChildAccountBack account = new ChildAccountBack { id = m_nextID++, name = p.name, account = p.account, password = p.password, level = me.level + 1, role = p.role, status = 0, extInfo = p.ext, remarks = p.remarks, createTime = now, parent = me.id };
                        m_accounts.Add(account);
                        return account.id;
                    }
                case "ModifyAccount":
                    {
                        ModifyAccountEntity p = Param<ModifyAccountEntity>(form);
                        ChildAccountBack account = Find(Descendants(me.id), a => a.id == p.id);
                        if (p.name != null) account.name = p.name;
                        if (p.password != null) account.password = p.password;
                        if (p.status.HasValue) account.status = p.status.Value;
                        if (p.ext != null) account.extInfo = p.ext;
                        if (p.remarks != null) account.remarks = p.remarks;
                        return null;
                    }
                case "DeleteAccount":
                    {
                        DeleteEntity p = Param<DeleteEntity>(form);
                        ChildAccountBack account = Find(Descendants(me.id), a => a.id == p.id);
                        foreach (ChildAccountBack a in Descendants(account.id))
                        {
                            m_accounts.Remove(a);
                        }
                        m_accounts.Remove(account);
                        return null;
                    }
                #endregion
                #region 版本记录
                case "AddDeviceRecord":
                    {
                        AddDeviceRecordEntity p = Param<AddDeviceRecordEntity>(form);
                        List<MaterielItemsInfo> items = ItemsOf(p.materiels);
                        DeviceRecordBack record = FillRecord(null, p);
                        return new AddRadarBack { id = record.id, items = SetDeviceItems(record.id, items) };
                    }
                case "ModifyDeviceRecord":
                    {
                        ModifyRadarEntity p = Param<ModifyRadarEntity>(form);
                        List<MaterielItemsInfo> items = ItemsOf(p.materiels);
                        return SetDeviceItems(FillRecord(Find(m_records, r => r.id == p.id), p).id, items);
                    }
                case "DeleteDeviceRecord":
                    {
                        DeleteEntity p = Param<DeleteEntity>(form);
                        m_records.Remove(Find(m_records, r => r.id == p.id));
                        m_deviceItems.RemoveAll(d => d.deviceID == p.id);
                        return null;
                    }
                case "ImportDeviceRecord":
                    {
                        ImportDeviceRecordEntity p = Param<ImportDeviceRecordEntity>(form);
                        List<MaterielItemsInfo> items = new List<MaterielItemsInfo>();
                        foreach (KeyValuePair<string, string[]> kv in JsonConvert.DeserializeObject<Dictionary<string, string[]>>(p.materiels))
                        {
                            MaterielModelInfo model = m_models.Find(m => m.name == kv.Key);
                            if (model == null)
                            {
                                m_models.Add(model = new MaterielModelInfo { id = m_nextID++, name = kv.Key, createTime = now });
                            }
                            for (int i = 0; i + 1 < kv.Value.Length; i += 2)
                            {
                                MaterielItemsInfo item = m_items.Find(t => t.modelID == model.id && t.number == kv.Value[i + 1]);
                                if (item == null)
                                {
                                    m_items.Add(item = new MaterielItemsInfo { id = m_nextID++, modelID = model.id, name = kv.Value[i], number = kv.Value[i + 1], createTime = now });
                                }
                                items.Add(item);
                            }
                        }
                        DeviceRecordBack record = FillRecord(null, p);
                        SetDeviceItems(record.id, items);
                        return record.id.ToString();
                    }
                #endregion
                #region 更新文件
                case "AddUpdateFile":
                    {
                        AddUpdateFileEntity p = Param<AddUpdateFileEntity>(form);
                        UpdateFilesInfo file = m_updateFiles.Find(f => string.Equals(f.name, p.name, StringComparison.OrdinalIgnoreCase) && string.Equals(f.group, p.group ?? "", StringComparison.OrdinalIgnoreCase));
                        if (file == null)
                        {
                            m_updateFiles.Add(file = new UpdateFilesInfo { name = p.name, group = p.group ?? "", file = Guid.NewGuid().ToString("N") });
                        }
                        file.hash = Comm.MD5(body);
                        file.size = body.Length;
                        file.updateTime = now;
                        m_updateDatas[file.file] = body;
                        return file.file;
                    }
                case "DeleteUpdateFile":
                    {
                        AddUpdateFileEntity p = Param<AddUpdateFileEntity>(form);
                        string group = (p.group ?? "").ToUpper();
                        if (string.IsNullOrEmpty(p.name))
                        {
                            m_updateFiles.RemoveAll(f => group == "" || f.group.ToUpper() == group || f.group.ToUpper().StartsWith(group + "/"));
                        }
                        else
                        {
                            m_updateFiles.Remove(Find(m_updateFiles, f => f.name.ToUpper() == p.name.ToUpper() && f.group.ToUpper() == group));
                        }
                        return null;
                    }
                #endregion
                #region 其它文件
                case "GetOtherFileList":
                    return m_otherFiles.Values.ToList();
                case "AddOtherFile":
                    {
                        string path = NormalPath(Param<AddOtherFileEntity>(form).file);
                        int split = path.LastIndexOf('/');
                        m_otherFiles[path] = new OtherFileInfoBack { name = path.Substring(split + 1), path = split < 0 ? "" : path.Substring(0, split), modify = now };
                        m_otherDatas[path] = body;
                        return null;
                    }
                case "DeleteOtherFile":
                    {
                        DeleteOtherFileEntity p = Param<DeleteOtherFileEntity>(form);
                        string path = NormalPath(p.file);
                        List<string> remove = m_otherFiles.Keys.Where(k => p.dir ? (path == "" || k.StartsWith(path + "/")) : k == path).ToList();
                        if (remove.Count == 0)
                        {
                            throw new InvalidOperationException("文件不存在");
                        }
                        foreach (string k in remove)
                        {
                            m_otherFiles.Remove(k);
                            m_otherDatas.Remove(k);
                        }
                        return null;
                    }
                #endregion
                #region 单据
                case "CreateOrder":
                    {
                        CreateOrderEntity p = Param<CreateOrderEntity>(form);
                        SearchOrderBack order = new SearchOrderBack { id = m_nextID++, orderNum = Guid.NewGuid().ToString(), searchKey = p.search, carModel = p.car, radarID = p.r_id, radarInfo = p.r_info, imageID = p.i_id, imageInfo = p.i_info, commInfo = p.c_info, status = 1, remarks = p.remarks, user = me.name, update = now, create = now };
                        m_orders.Add(order);
                        m_orderOwners[order.id] = me.id;
                        return order.orderNum;
                    }
                case "ModifyOrder":
                    {
                        ModifyOrderEntity p = Param<ModifyOrderEntity>(form);
                        SearchOrderBack order = Find(m_orders, o => o.id == p.id);
                        if (p.search != null) order.searchKey = p.search;
                        if (p.radar_info != null) order.radarInfo = p.radar_info;
                        if (p.image_info != null) order.imageInfo = p.image_info;
                        if (p.comm_info != null) order.commInfo = p.comm_info;
                        if (p.status.HasValue) order.status = p.status.Value;
                        if (p.remarks != null) order.remarks = p.remarks;
                        order.update = now;
                        return null;
                    }
                case "SearchOrder":
                    {
                        SearchOrderEntity p = Param<SearchOrderEntity>(form);
                        return Page(m_orders.AsEnumerable().Reverse().Where(o =>
                            (p.status <= 0 || o.status == p.status)
                            && (!p.onlyself || m_orderOwners[o.id] == me.id)
                            && (string.IsNullOrEmpty(p.key) || o.orderNum == p.key || o.user == p.key || (o.carModel ?? "").Contains(p.key) || (o.searchKey ?? "").Contains(p.key))), p.index, p.page);
                    }
                #endregion
                #region 质检卡
                case "AddQACard":
                    {
                        AddQACardEntity p = Param<AddQACardEntity>(form);
                        m_cards.Add(new QACardInfo { id = m_nextID++, productID = p.pid, hardVersion = p.hv, softVersion = p.sv, radarBefore = p.rb, radarAfter = p.ra, lookBefore = p.lb, lookRight = p.lr, lookLeft = p.ll, carBrand = p.cb, carModel = p.cm, carYear = p.cy, carColor = p.cc, carNum = p.cn, userName = p.un, userSex = p.us, userPhone = p.up, userAddress = p.ua, extInfo = p.ext, remarks = p.remarks, createTime = now });
                        return null;
                    }
                case "DeleteQACard":
                    {
                        DeleteQACardEntity p = Param<DeleteQACardEntity>(form);
                        m_cards.Remove(Find(m_cards, c => c.id == p.id));
                        return null;
                    }
                case "GetQACardInfo":
                    {
                        GetQACardInfoEntity p = Param<GetQACardInfoEntity>(form);
                        return Page(m_cards.AsEnumerable().Reverse(), p.index, p.page);
                    }
                #endregion
                default:
                    throw new InvalidOperationException("接口不存在");
            }
        }
        #endregion
    }
}
