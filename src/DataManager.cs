/*
 * Sits between the UI, a local cache and an HTTP server: Instance hands out one shared object,
 * Init starts it, and most public methods either read cached tables from m_dataCache or post to a
 * server interface and, on reply status 0, patch the matching cached table and return a converted
 * view. Login runs on a background task and waits on the UI login callback until it succeeds, and
 * reply status 3 on most calls drops the session and restarts login. UpdateDataFunction rebuilds
 * the cached tables from one server snapshot, and the private ChangeData overloads turn cached
 * tables into the public record types.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DataCenterPlug
{
    /// <summary>
    /// HttpFunction.SetSession is static, so the session it stores is shared by every DataManager
    /// object, while the login flags, callback and cache belong to each object; Instance supplies
    /// the one object the rest of the program shares.
    /// </summary>
    public class DataManager
    {
        #region 私有属性

        /// <summary>
        /// Base address put in front of every interface path and of the links from GetOtherFileUrl;
        /// it is read once, when the class is first used, from the ServerPath entry of the
        /// application settings, and the literal is used only when that entry is absent.
        /// </summary>
        private static readonly string ServerPath = ConfigurationManager.AppSettings["ServerPath"] ?? "http://203.0.113.10:8000";

        /// <summary>
        /// Store behind every cached table used below. GetTempValue can return null when a table
        /// was never saved, which is why callers substitute an empty table, and each method that
        /// edits a fetched table passes it back to SetTempValue or SaveUpdateFile afterwards.
        /// </summary>
        DataCache m_dataCache = new DataCache();
        /// <summary>
        /// Created by the first read of Instance and returned by every later read.
        /// </summary>
        static DataManager m_instance = null;
        /// <summary>
        /// UI callback that receives a prompt title and returns the entered account and password; a
        /// null return makes LoginFunction end the process. It is invoked only through
        /// GetLoginInfo, so it runs on the thread that owns m_mainForm.
        /// </summary>
        Func<string, LoginAccountInfo> m_loginCallback = null;
        /// <summary>
        /// Form used only to marshal the login prompt onto its UI thread; Init waits for its window
        /// handle before starting login, because Invoke needs a created handle.
        /// </summary>
        Form m_mainForm = null;
        /// <summary>
        /// Set when LoginFunction completes and cleared by OnOffLine; GetLoginStatus fills in name,
        /// role and level only while it is true.
        /// </summary>
        bool m_isLogin = false;
        /// <summary>
        /// True only after the server accepted a cached session or a fresh login; it stays false
        /// when LoginFunction falls back to cached data after CheckLogin got no reply.
        /// </summary>
        bool m_isOnline = false;
        
        // 第二种办法。找到假如存在一个实例的情况下关闭掉其它的实例，保证永远只有一个实例窗体。
        const int SW_SHOWNORMAL = 1;

        /// <summary>
        /// Win32 calls that HandleRunningInstance uses to restore and raise the window of an
        /// instance that is already running.
        /// </summary>
        [DllImport("User32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int cmdShow);

        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        #endregion

        /// <summary>
        /// Creates the shared object on first access and reuses it afterwards.
        /// </summary>
        public static DataManager Instance { get { return m_instance ?? (m_instance = new DataManager()); } }
        /// <summary>
        /// Receives each log line already prefixed with the local time by AppendLog; it can fire on
        /// the background login and update tasks as well as on the caller's thread.
        /// </summary>
        public event Action<string> EventAppendLog = null;
        /// <summary>
        /// Raised by OnOffLine and at the end of LoginFunction. LoginFunction always runs on a
        /// background task and OnOffLine can be reached from any server call that sees status 3, so
        /// handlers that touch controls must marshal to the UI thread themselves.
        /// </summary>
        public event Action<LoginStatus> EventLoginStatusChanged = null;
        /// <summary>
        /// Raised after UpdateDataFunction has stored a new snapshot and after ClearDB succeeds,
        /// telling views to read the cache again.
        /// </summary>
        public event Action EventDataChanged = null;

        #region 私有方法
        void AppendLog(string log)
        {
            // Each entry becomes the current local time, a tab, the message and a CRLF, so
            // subscribers can append entries to a text box in the order received.
            EventAppendLog?.Invoke(string.Format("{0}\t{1}\r\n", DateTime.Now, log));
        }

        /// <summary>
        /// Restores the other instance's main window and brings it to the front; Init exits right
        /// after calling it.
        /// </summary>
        static void HandleRunningInstance(Process instance)
        {
            ShowWindowAsync(instance.MainWindowHandle, SW_SHOWNORMAL); //显示
            SetForegroundWindow(instance.MainWindowHandle); //当到最前端
        }

        static Process RunningInstance()
        {
            // An instance is another process with the same process name, a different Id and the
            // same executable path as this assembly; the first such process found is returned, or
            // null when none exists.
            Process current = Process.GetCurrentProcess();
            Process[] processes = Process.GetProcessesByName(current.ProcessName);//获取指定的进程名
                                                                                   //遍历与当前进程名称相同的进程列表
            foreach (Process process in processes)
            {
                //如果实例已经存在则忽略当前进程
                if (process.Id == current.Id) continue;
                // Forward slashes in this assembly's path are turned into backslashes so the
                // string can be compared with the other process's MainModule.FileName; the
                // comparison is case-sensitive, so paths differing only in letter case do not
                // count as the same instance.
                string location = Assembly.GetExecutingAssembly().Location.Replace("/", "\\");
                if (location == process.MainModule.FileName)
                {
                    //返回已经存在的进程
                    return process;
                }
            }

            return null;
        }

        void OnOffLine()
        {
            // Flags and the shared HTTP session are reset first, so calls made while the new login
            // is pending go out without a session.
            m_isLogin = false;
            m_isOnline = false;
            HttpFunction.SetSession(null);
            // Only the session is wiped from the cached login info; id, name, role and level stay.
            // LoginFunction then sees a null session, skips the cached-session check and goes
            // straight to the account prompt.
            var info = m_dataCache.GetTempValue<DataCache.Temp_LoginInfo>();
            if(info!=null)
            {
                info.session = null;
                m_dataCache.SetTempValue(info);
            }
            // Listeners learn that the user is logged out before the background re-login starts.
            EventLoginStatusChanged?.Invoke(new LoginStatus() { isLogin = false, isOnLine = false });
            // Re-login runs on a background task so the caller, possibly a server call still in
            // progress, returns at once. Because the session was cleared above, LoginFunction can
            // only return false after a successful prompt, so the data is refreshed after every
            // re-login; the task stays blocked for as long as the prompt is open.
            Task.Factory.StartNew(() => {
                if (!LoginFunction())
                {
                    UpdateDataFunction();
                }
            });
        }

        /// <summary>
        /// Posts param to ServerPath plus interfaceName and reads the reply as
        /// EntityReturn&lt;T&gt;. A null reply from HttpFunction.Post is passed back as null and
        /// the error text it filled is dropped, so callers treat null as a network error. With
        /// needCheckSession set, status 3 first runs OnOffLine and the reply is still returned.
        /// </summary>
        EntityReturn<T> PostInterface<T>(string interfaceName, EntityBase param, bool needCheckSession = true)
        {
            string error = null;
            EntityReturn<T> ret = HttpFunction.Post<EntityReturn<T>>(ServerPath + interfaceName, param, ref error);
            if (ret != null)
            {
                // LoginFunction passes false for CheckLogin and Login, so a status 3 there is
                // handled by its own loop instead of starting another background login.
                if (ret.status == 3 && needCheckSession)
                {
                    OnOffLine();
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Upload variant that sends urlParam together with the raw bytes dats; unlike the other
        /// overload it has no switch for the status 3 check, which always runs.
        /// </summary>
        EntityReturn<T> PostInterface<T>(string interfaceName, EntityBase urlParam, byte[] dats)
        {
            string error = null;
            EntityReturn<T> ret = HttpFunction.Post<EntityReturn<T>>(ServerPath + interfaceName, urlParam, dats, ref error);
            if (ret != null)
            {
                if (ret.status == 3)
                {
                    OnOffLine();
                }
                return ret;
            }
            return null;
        }

        /// <summary>
        /// Fetches a raw byte reply with no EntityReturn wrapper, so there is no status to inspect
        /// and no session check; null means the download failed, and OpenUpdateFile verifies the
        /// bytes by hash instead.
        /// </summary>
        byte[] Download(string interfaceName, EntityBase param)
        {
            string error = null;
            return HttpFunction.Post(ServerPath + interfaceName, param, ref error);
        }

        LoginAccountInfo GetLoginInfo(string title)
        {
            // Called from the background login task, so the method re-enters itself through Invoke
            // on the form's thread; Invoke blocks until the callback returns and hands back its
            // result.
            if (m_mainForm.InvokeRequired)
            {
                return m_mainForm.Invoke(new Func<string, LoginAccountInfo>(GetLoginInfo), title) as LoginAccountInfo;
            }
            else
            {
                return m_loginCallback.Invoke(title);
            }
        }

        /// <summary>
        /// 登录
        /// </summary>
        /// <returns>是否有网络错误</returns>
        bool LoginFunction()
        {
            // Returns true only when a cached session could not be checked because CheckLogin got
            // no reply; the cached login then stays in use offline and callers skip the data
            // refresh. Otherwise it does not return until a login succeeds, and a null from the
            // prompt ends the process.
            bool hasSession = false;
            DateTime nowTime = DateTime.Now;
            DataCache.Temp_LoginInfo info = m_dataCache.GetTempValue<DataCache.Temp_LoginInfo>();
            // A cached session is reused for twice its stated validity counted from when it was
            // stored: with sessionValidHours 12 and session_time at 08:00, it is tried until 08:00
            // the next day. Past that, or with no stored session, the user is prompted.
            if (info != null && info.session != null && nowTime < info.session_time.AddHours(info.sessionValidHours * 2))
            {
                HttpFunction.SetSession(info.session);
                hasSession = true;
            }

            bool isNetworkError = false;
            bool needCheckLogin = true;
            if (hasSession)
            {
                // Checks the restored session with the server; status 0 means it still works and
                // no prompt is needed, any other status falls through to the prompt.
                EntityReturn<string> ret = PostInterface<string>("/Manager/CheckLogin", new EntityEmpty(), false);
                if (ret != null)
                {
                    if (ret.status == 0)
                    {
                        needCheckLogin = false;
                        m_isOnline = true;
                    }
                }
                else
                {
                    // No reply: the cached identity is kept without a prompt and the login is
                    // reported with isOnLine false, so the user can work from the cache.
                    needCheckLogin = false;
                    isNetworkError = true;
                }
            }
            if (needCheckLogin)
            {
                string title = "请输入账号密码";
                // Repeats until the server accepts credentials; only a null from the callback
                // leaves the loop, by exiting the process.
                while (true)
                {
                    LoginAccountInfo accountInfo = GetLoginInfo(title);
                    if (accountInfo == null)
                    {
                        Environment.Exit(0);
                    }
                    // Credentials are posted with session checking off; on status 0 the reply's
                    // id, session, validity, name, role and level replace the cached login info,
                    // and the session is handed to HttpFunction for later calls.
                    EntityReturn<LoginBack> ret = PostInterface<LoginBack>("/Manager/Login", new LoginEnity() { account = accountInfo.account, password = accountInfo.password }, false);
                    if (ret != null)
                    {
                        if (ret.status == 0)
                        {
                            LoginBack back = ret.result;
                            info = new DataCache.Temp_LoginInfo();
                            info.id = back.id;
                            info.session = back.session;
                            info.sessionValidHours = back.sessionValidHours;
                            // session_time is the local time now, the start of the reuse window
                            // tested at the top of this method on the next login.
                            info.session_time = DateTime.Now;
                            info.name = back.name;
                            info.role = back.role;
                            info.level = back.level;
                            m_dataCache.SetTempValue(info);
                            HttpFunction.SetSession(info.session);
                            m_isOnline = true;
                            break;
                        }
                        else
                        {
                            // The server's error message becomes the title of the next prompt, so
                            // the user sees why the last attempt failed.
                            title = ret.errorMsg;
                            AppendLog(string.Format("登录失败：{0}", title));
                        }
                    }
                    else
                    {
                        // A request with no reply keeps the previous title and simply asks again.
                        AppendLog("登录失败：网络错误！");
                    }
                }
            }
            m_isLogin = true;
            // info is non-null on every path that reaches here: it is either the cached info that
            // had a session or the one built from a successful login.
            EventLoginStatusChanged?.Invoke(new LoginStatus() { isLogin = true, isOnLine = !isNetworkError, name = info.name, role = info.role, level = info.level });
            return isNetworkError;
        }

        void UpdateDataFunction()
        {
            // Fetches a full snapshot from /Manager/UpdateData and replaces the cached materiel
            // catalog, account tree, device records and update-file list in that order, then logs
            // the elapsed milliseconds from the two tick counts and raises EventDataChanged. On a
            // non-zero status or no reply only a log line is written and the cache is left as it
            // was.
            int now = Environment.TickCount;
            EntityReturn<UpdateDataBack> ret = PostInterface<UpdateDataBack>("/Manager/UpdateData", new EntityEmpty());
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    UpdateDataBack back = ret.result;
                    #region 更新物料信息
                    //更新物料信息
                    DataCache.Temp_Materiels materiels = new DataCache.Temp_Materiels();
                    materiels.models = new List<DataCache.Temp_Materiels.MaterielModelTag>();
                    // Models are stored in ascending sort order, which ChangeModel keeps when it
                    // edits the list later.
                    foreach (MaterielModelInfo info in back.materielModels.OrderBy(m => m.sort))
                    {
                        DataCache.Temp_Materiels.MaterielModelTag modelInfo = new DataCache.Temp_Materiels.MaterielModelTag();
                        modelInfo.id = info.id;
                        modelInfo.name = info.name;
                        modelInfo.remarks = info.remarks;
                        modelInfo.sort = info.sort;
                        modelInfo.createTime = info.createTime;
                        modelInfo.items = new List<DataCache.Temp_Materiels.MaterielItemTag>();
                        materiels.models.Add(modelInfo);
                    }
                    // Each item joins the first model whose id equals its modelID; an item whose
                    // model is absent from the snapshot is dropped.
                    foreach (MaterielItemsInfo info in back.materielItems)
                    {
                        foreach (DataCache.Temp_Materiels.MaterielModelTag model in materiels.models)
                        {
                            if (info.modelID == model.id)
                            {
                                DataCache.Temp_Materiels.MaterielItemTag itemInfo = new DataCache.Temp_Materiels.MaterielItemTag();
                                itemInfo.id = info.id;
                                itemInfo.name = info.name;
                                itemInfo.number = info.number;
                                itemInfo.cost = info.cost;
                                // Quantity starts at 0 and is filled from userExts below, so items
                                // with no entry there keep 0.
                                itemInfo.quantity = 0;
                                itemInfo.remarks = info.remarks;
                                itemInfo.createTime = info.createTime;

                                model.items.Add(itemInfo);
                                break;
                            }
                        }
                    }
                    // Each per-user extension sets the quantity of the matching item in the
                    // matching model; entries naming an unknown model or item change nothing.
                    foreach (MaterielUserExtInfo info in back.userExts)
                    {
                        foreach (DataCache.Temp_Materiels.MaterielModelTag model in materiels.models)
                        {
                            if(info.modelID==model.id)
                            {
                                foreach(DataCache.Temp_Materiels.MaterielItemTag item in model.items)
                                {
                                    if(info.itemID==item.id)
                                    {
                                        item.quantity = info.quantity;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    m_dataCache.SetTempValue(materiels);
                    #endregion

                    #region 更新账号
                    DataCache.Temp_ChildAccounts temp_ChildAccounts = new DataCache.Temp_ChildAccounts();
                    temp_ChildAccounts.childAcounts = new List<DataCache.Temp_ChildAccounts.AccountInfoTag>();
                    Dictionary<int, DataCache.Temp_ChildAccounts.AccountInfoTag> dicAccounts = new Dictionary<int, DataCache.Temp_ChildAccounts.AccountInfoTag>();
                    foreach (ChildAccountBack info in back.childs)
                    {
                        DataCache.Temp_ChildAccounts.AccountInfoTag itemInfo = new DataCache.Temp_ChildAccounts.AccountInfoTag();
                        itemInfo.id = info.id;
                        itemInfo.name = info.name;
                        itemInfo.account = info.account;
                        itemInfo.password = info.password;
                        itemInfo.level = info.level;
                        itemInfo.role = info.role;
                        itemInfo.status = info.status;
                        itemInfo.extInfo = info.extInfo;
                        itemInfo.remarks = info.remarks;
                        itemInfo.createTime = info.createTime;
                        itemInfo.childs = new List<DataCache.Temp_ChildAccounts.AccountInfoTag>();

                        // The reply's flat account list is rebuilt as a tree: accounts whose
                        // parent is back.parentID become top-level entries, the rest go under
                        // their parent found in dicAccounts. The indexer throws
                        // KeyNotFoundException for a parent not yet seen, so the reply must list
                        // each parent before its children, and a repeated id makes Add throw.
                        if (info.parent == back.parentID)
                        {
                            temp_ChildAccounts.childAcounts.Add(itemInfo);
                        }
                        else
                        {
                            dicAccounts[info.parent].childs.Add(itemInfo);
                        }
                        dicAccounts.Add(itemInfo.id, itemInfo);
                    }
                    m_dataCache.SetTempValue(temp_ChildAccounts);
                    #endregion

                    #region 更新雷达版本
                    DataCache.Temp_DeviceRecord temp_DeviceRecord = new DataCache.Temp_DeviceRecord();
                    temp_DeviceRecord.records = new List<DataCache.Temp_DeviceRecord.Record>();
                    foreach (DeviceRecordBack info in back.deviceRecords)
                    {
                        DataCache.Temp_DeviceRecord.Record record = new DataCache.Temp_DeviceRecord.Record();
                        record.id = info.id;
                        record.type = (DataCache.Temp_DeviceRecord.DeviceType)info.type;
                        record.deviceName = info.deviceName;
                        record.carSeries = info.carSeries;
                        record.carSeriesName = info.carSeriesName;
                        record.carModel = info.carModel;
                        record.carModelName = info.carModelName;
                        record.softNum = info.softNum;
                        record.display = info.display;
                        record.voice = info.voice;
                        record.product = info.product;
                        record.drawing = info.drawing;
                        record.remarks = info.remarks;
                        record.reserve1 = info.reserve1;
                        record.reserve2 = info.reserve2;
                        record.reserve3 = info.reserve3;
                        record.updateTime = info.updateTime;
                        record.createTime = info.createTime;
                        record.items = new List<DataCache.Temp_DeviceRecord.Record.DeviceItems>();
                        temp_DeviceRecord.records.Add(record);
                    }
                    // Item links attach to the first record with the matching deviceID; links for
                    // unknown records are dropped.
                    foreach (DeviceItemsBack info in back.deviceItems)
                    {
                        foreach (DataCache.Temp_DeviceRecord.Record record in temp_DeviceRecord.records)
                        {
                            if (info.deviceID == record.id)
                            {
                                DataCache.Temp_DeviceRecord.Record.DeviceItems item = new DataCache.Temp_DeviceRecord.Record.DeviceItems();
                                item.id = info.id;
                                item.modelID = info.modelID;
                                item.itemID = info.itemID;
                                item.remarks = info.remarks;
                                item.createTime = info.createTime;
                                record.items.Add(item);
                                break;
                            }
                        }
                    }
                    m_dataCache.SetTempValue(temp_DeviceRecord);
                    #endregion

                    #region 获取更新文件
                    // The new file list is built from the server entries only, so local files
                    // missing from the reply are gone after SaveUpdateFile.
                    List<DataCache.UpdateFile> local_updateFiles = m_dataCache.GetUpdateFiles();
                    List<DataCache.UpdateFile> new_updateFiles = new List<DataCache.UpdateFile>();
                    foreach (UpdateFilesInfo info in back.updateFiles)
                    {
                        DataCache.UpdateFile item = new DataCache.UpdateFile();
                        item.name = info.name;
                        item.group = info.group;
                        item.hash = info.hash;
                        item.file = info.file;
                        item.datas = null;
                        item.updateTime = info.updateTime;
                        foreach(DataCache.UpdateFile f in local_updateFiles)
                        {
                            // Local bytes are carried over only when a cached file has data,
                            // matches by name and group ignoring case, has a byte length equal to
                            // info.size and an identical hash. Any other entry keeps datas null,
                            // and OpenUpdateFile downloads it on first use.
                            if (f.datas != null && f.name.ToUpper() == info.name.ToUpper() && f.group.ToUpper() == info.group.ToUpper() && f.datas.Length == info.size && f.hash == info.hash)
                            {
                                item.datas = f.datas;
                                break;
                            }
                        }
                        new_updateFiles.Add(item);
                    }
                    m_dataCache.SaveUpdateFile(new_updateFiles);
                    #endregion

                    now = Environment.TickCount - now;
                    AppendLog(string.Format("更新数据结束,用时 {0} 毫秒 ...", now));
                    EventDataChanged?.Invoke();
                }
                else
                {
                    AppendLog(string.Format("{0}，数据更新失败！！！", ret.errorMsg));
                }
            }
            else
            {
                AppendLog("网络错误，数据更新失败！！！");
            }
        }
        #region 数据转换方法
        /// <summary>
        /// Converts the cached catalog into a MaterielRecord with a per-model item list, a lookup
        /// from item id to item across all models, and a back link from each item to its model. A
        /// null catalog gives an empty record instead of null.
        /// </summary>
        private MaterielRecord ChangeData(DataCache.Temp_Materiels dat)
        {
            MaterielRecord materielRecord = new MaterielRecord();
            materielRecord.items = new Dictionary<int, MaterielRecord.MaterielItemRecord>();
            materielRecord.models = new List<MaterielRecord.MaterielModelRecord>();
            if (dat != null)
            {
                foreach (DataCache.Temp_Materiels.MaterielModelTag model in dat.models)
                {
                    MaterielRecord.MaterielModelRecord recordModel = new MaterielRecord.MaterielModelRecord();
                    recordModel.id = model.id;
                    recordModel.name = model.name;
                    recordModel.remarks = model.remarks;
                    recordModel.sort = model.sort;
                    recordModel.createTime = model.createTime;
                    recordModel.items = new List<MaterielRecord.MaterielItemRecord>();
                    foreach (DataCache.Temp_Materiels.MaterielItemTag item in model.items)
                    {
                        MaterielRecord.MaterielItemRecord recordItem = new MaterielRecord.MaterielItemRecord();
                        recordItem.id = item.id;
                        recordItem.name = item.name;
                        recordItem.number = item.number;
                        recordItem.cost = item.cost;
                        recordItem.quantity = item.quantity;
                        recordItem.remarks = item.remarks;
                        recordItem.createTime = item.createTime;
                        recordItem.model = recordModel;

                        recordModel.items.Add(recordItem);
                        // Dictionary.Add throws on a repeated key, so item ids must be unique
                        // across all models.
                        materielRecord.items.Add(recordItem.id, recordItem);
                    }
                    materielRecord.models.Add(recordModel);
                }
            }
            return materielRecord;
        }

        /// <summary>
        /// Depth-first copy of the cached account tree: each source node becomes an AccountInfo
        /// appended to dst, registered in dic by id and linked to parent (null at top level), then
        /// its children are copied into its own childs list. dic ends up holding every account at
        /// any depth, and a repeated id makes Add throw.
        /// </summary>
        void ChangeAccountInfo(ChildAccountInfo.AccountInfo parent, ref Dictionary<int, ChildAccountInfo.AccountInfo> dic, ref List<ChildAccountInfo.AccountInfo> dst, ref List<DataCache.Temp_ChildAccounts.AccountInfoTag> sou)
        {
            foreach (DataCache.Temp_ChildAccounts.AccountInfoTag info in sou)
            {
                ChildAccountInfo.AccountInfo item = new ChildAccountInfo.AccountInfo();
                item.id = info.id;
                item.account = info.account;
                item.name = info.name;
                item.password = info.password;
                item.level = info.level;
                item.role = info.role;
                item.status = (ChildAccountInfo.AccountStatus)info.status;
                item.extInfo = info.extInfo;
                item.remarks = info.remarks;
                item.createTime = info.createTime;
                item.parent = parent;
                item.childs = new List<ChildAccountInfo.AccountInfo>();

                dst.Add(item);
                dic.Add(item.id, item);
                ChangeAccountInfo(item, ref dic, ref item.childs, ref info.childs);
            }
        }

        /// <summary>
        /// Turns the cached tree into the top-level accounts plus a flat lookup by id; with no
        /// cache both stay empty.
        /// </summary>
        private ChildAccountInfo ChangeData(DataCache.Temp_ChildAccounts dat)
        {
            ChildAccountInfo childInfo = new ChildAccountInfo();
            childInfo.directs = new List<ChildAccountInfo.AccountInfo>();
            childInfo.all = new Dictionary<int, ChildAccountInfo.AccountInfo>();
            if (dat != null)
            {
                ChangeAccountInfo(null, ref  childInfo.all, ref childInfo.directs, ref dat.childAcounts);
            }
            return childInfo;
        }

        /// <summary>
        /// Copies a cached device record and resolves its item links against the catalog: each link
        /// whose model id and item id are found yields a DeviceItems entry with the model name,
        /// item name, number, cost and the item's current quantity. Links not found are left out,
        /// and entries come in catalog model order, then in link order within a model.
        /// </summary>
        private DeviceRecord ChangeData(DataCache.Temp_Materiels materiels, DataCache.Temp_DeviceRecord.Record dat)
        {
            DeviceRecord record = new DeviceRecord();
            record.id = dat.id;
            record.type = (DeviceRecord.DeviceType)dat.type;
            record.deviceName = dat.deviceName;
            record.carSeries = dat.carSeries;
            record.carSeriesName = dat.carSeriesName;
            record.carModel = dat.carModel;
            record.carModelName = dat.carModelName;
            record.softNum = dat.softNum;
            record.display = dat.display;
            record.voice = dat.voice;
            record.drawing = dat.drawing;
            record.product = dat.product;
            record.remarks = dat.remarks;
            record.reserve1 = dat.reserve1;
            record.reserve2 = dat.reserve2;
            record.reserve3 = dat.reserve3;
            record.updateTime = dat.updateTime;
            record.createTime = dat.createTime;
            record.materiels = new List<DeviceItems>();
            if (dat.items.Count > 0)
            {
                foreach (DataCache.Temp_Materiels.MaterielModelTag model in materiels.models)
                {
                    foreach (DataCache.Temp_DeviceRecord.Record.DeviceItems item in dat.items)
                    {
                        if (item.modelID == model.id)
                        {
                            foreach (DataCache.Temp_Materiels.MaterielItemTag m in model.items)
                            {
                                if (item.itemID == m.id)
                                {
                                    DeviceItems i = new DeviceItems();
                                    i.id = item.id;
                                    i.modelID = item.modelID;
                                    i.itemID = item.itemID;
                                    i.modelName = model.name;
                                    i.itemName = m.name;
                                    i.itemNumber = m.number;
                                    i.quantity = m.quantity;
                                    i.cost = m.cost;
                                    i.remarks = item.remarks;
                                    i.createTime = item.createTime;
                                    record.materiels.Add(i);
                                    break;
                                }
                            }
                        }
                    }
                }
            }
            return record;
        }
        /// <summary>
        /// Joins segments with '/' and no leading or trailing separator: {a, b, c} gives "a/b/c",
        /// and an empty array gives "".
        /// </summary>
        private string StringsToPath(string[] strs)
        {
            string path = "";
            for (int i = 0; i < strs.Length; i++)
            {
                path += strs[i];
                if (i != strs.Length - 1) path += "/";
            }
            return path;
        }

        /// <summary>
        /// Splits on both '/' and '\' and drops empty pieces, so "\a//b/" gives {a, b}; with
        /// StringsToPath this normalizes a group path.
        /// </summary>
        private string[] PathToStrings(string path)
        {
            return path.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
        }
        /// <summary>
        /// Drops the last segment: "a/b/c" gives "a/b", while a single segment or an empty path
        /// gives null, which ends the upward walk in CreateGroup.
        /// </summary>
        private string GetParentPath(string path)
        {
            string[] strs = PathToStrings(path);
            if (strs.Length > 1)
            {
                string[] parent = new string[strs.Length - 1];
                for (int i = 0; i < parent.Length; i++)
                {
                    parent[i] = strs[i];
                }

                return StringsToPath(parent);
            }
            return null;
        }

        /// <summary>
        /// Depth-first search of the group tree comparing full group paths ignoring case; returns
        /// the first match or null.
        /// </summary>
        FileInfos.Group FindGroup(List<FileInfos.Group> list, string group)
        {
            foreach (FileInfos.Group child in list)
            {
                if (child.group.ToUpper() == group.ToUpper())
                {
                    return child;
                }
                FileInfos.Group r = FindGroup(child.subGroups, group);
                if (r != null) return r;
            }
            return null;
        }
        /// <summary>
        /// Finds the group for a path or creates it with any missing ancestors, and returns the
        /// group for the full path. With an empty list and "a/b/c": c is made, then b holding c,
        /// then a holding b, and a, having no parent, is added to list; a later "a/d" finds a, puts
        /// d under it and adds nothing to list. An empty group returns null.
        /// </summary>
        FileInfos.Group CreateGroup(List<FileInfos.Group> list, string group)
        {
            if (group != "")
            {
                FileInfos.Group p = FindGroup(list, group);
                if (p == null)
                {
                    p = new FileInfos.Group();
                    p.group = group;
                    // current holds only the last segment, while group keeps the full path that
                    // FindGroup compares.
                    p.current = PathToStrings(group).Last();
                    p.files = new List<FileInfos.File>();
                    p.parent = null;
                    p.subGroups = new List<FileInfos.Group>();

                    string path = group;
                    FileInfos.Group child = p;
                    bool attached = false;

                    while (true)
                    {
                        // Each pass moves one level up; the first existing ancestor adopts the
                        // chain built so far and ends the walk.
                        path = GetParentPath(path);
                        if (path == null)
                        {
                            break;
                        }
                        FileInfos.Group f = FindGroup(list, path);
                        if (f != null)
                        {
                            f.subGroups.Add(child);
                            child.parent = f;
                            attached = true;
                            break;
                        }
                        f = new FileInfos.Group();
                        f.group = path;
                        f.current = PathToStrings(path).Last();
                        f.files = new List<FileInfos.File>();
                        f.parent = null;
                        f.subGroups = new List<FileInfos.Group>();

                        f.subGroups.Add(child);
                        child.parent = f;
                        child = f;
                    }
                    // With no existing ancestor the topmost new group becomes a root entry.
                    if (!attached)
                    {
                        list.Add(child);
                    }
                }
                return p;
            }
            return null;
        }
        /// <summary>
        /// Builds a FileInfos from cached update files: every file goes into the flat files list
        /// and also into its group's files, or into noGroupFiles when its group is empty.
        /// </summary>
        FileInfos ChangeData(List<DataCache.UpdateFile> updateFiles)
        {
            FileInfos fileInfos = new FileInfos();
            fileInfos.files = new List<FileInfos.File>();
            fileInfos.groups = new List<FileInfos.Group>();
            fileInfos.noGroupFiles = new List<FileInfos.File>();

            foreach (DataCache.UpdateFile u in updateFiles)
            {
                FileInfos.File f = new FileInfos.File();
                f.name = u.name;
                f.group = u.group;
                f.datas = u.datas;
                f.updateTime = u.updateTime;

                fileInfos.files.Add(f);

                FileInfos.Group g = CreateGroup(fileInfos.groups, u.group);
                if (g != null)
                {
                    g.files.Add(f);
                }
                else
                {
                    fileInfos.noGroupFiles.Add(f);
                }
            }
            return fileInfos;
        }

        /// <summary>
        /// Same shape as the update-file view but built from the server's other-file list: path
        /// becomes the group, modify becomes the update time, and no bytes are held.
        /// </summary>
        FileInfos ChangeData(List<OtherFileInfoBack> files)
        {
            FileInfos fileInfos = new FileInfos();
            fileInfos.files = new List<FileInfos.File>();
            fileInfos.groups = new List<FileInfos.Group>();
            fileInfos.noGroupFiles = new List<FileInfos.File>();

            foreach (OtherFileInfoBack u in files)
            {
                FileInfos.File f = new FileInfos.File();
                f.name = u.name;
                f.group = u.path;
                f.datas = null;
                f.updateTime = u.modify;

                fileInfos.files.Add(f);

                FileInfos.Group g = CreateGroup(fileInfos.groups, f.group);
                if (g != null)
                {
                    g.files.Add(f);
                }
                else
                {
                    fileInfos.noGroupFiles.Add(f);
                }
            }
            return fileInfos;
        }


        /// <summary>
        /// Depth-first search of the cached account tree at any depth; returns the first node with
        /// the id or null.
        /// </summary>
        private DataCache.Temp_ChildAccounts.AccountInfoTag FindAccountByID(List<DataCache.Temp_ChildAccounts.AccountInfoTag> list, int id)
        {
            foreach (DataCache.Temp_ChildAccounts.AccountInfoTag c in list)
            {
                if (c.id == id) return c;
                DataCache.Temp_ChildAccounts.AccountInfoTag f = FindAccountByID(c.childs, id);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>
        /// Removes the first node with the id at any depth, together with its subtree, since the
        /// children hang off the removed node. Returning right after Remove means the changed list
        /// is not enumerated again.
        /// </summary>
        private bool DeleteAccountByID(List<DataCache.Temp_ChildAccounts.AccountInfoTag> list, int id)
        {
            foreach (DataCache.Temp_ChildAccounts.AccountInfoTag c in list)
            {
                if (c.id == id)
                {
                    list.Remove(c);
                    return true;
                }
                if (DeleteAccountByID(c.childs, id)) return true;
            }
            return false;
        }
        #endregion
        #region 导入数据
        /// <summary>
        /// Loads the workbook through ProductManager.LoadExcel, then hands each entry, a list of
        /// ProductParams, to action in order; action returns null for success or an error message.
        /// Progress lines show position out of total, such as "3/10", followed by a count of
        /// successes; a null load result logs one failure line and uploads nothing.
        /// </summary>
        void ImportExcel(string fileName, bool isDoubleLine, Func<List<ProductManager.ProductParams>,string> action)
        {
            AppendLog(string.Format("开始解析Excel:'{0}'", fileName));
            List<List<ProductManager.ProductParams>> data = ProductManager.LoadExcel(fileName, isDoubleLine);
            if(data != null)
            {
                AppendLog(string.Format("解析Excel {0} 条数据，准备上传 ...", data.Count));
                int success = 0;
                int index = 0;
                foreach(List<ProductManager.ProductParams> info in data)
                {
                    index++;
                    string error = action.Invoke(info);
                    if (error == null)
                    {
                        success++;
                        AppendLog(string.Format("上传 {0}/{1} 成功", index, data.Count));
                    }
                    else
                    {
                        AppendLog(string.Format("上传 {0}/{1} 失败: {2} ！", index, data.Count, error));
                    }
                }
                AppendLog(string.Format("成功上传 {0} 条记录",success));
            }
            else
            {
                AppendLog("加载excel失败 ！！！");
            }
        }

        #endregion

        /// <summary>
        /// Stores the name and number under dicName only when at least one is non-blank, replacing
        /// any earlier pair.
        /// </summary>
        void AddDic(ref Dictionary<string, string[]> dic, string dicName, string name, string num)
        {
            if (!string.IsNullOrWhiteSpace(name) || !string.IsNullOrWhiteSpace(num))
            {
                dic[dicName] = new string[] { name, num };
            }
        }

        /// <summary>
        /// Merges the name/number pairs of every ProductParams in param into dic, keyed by the
        /// MainName of each property's PropertyPosition attribute. Within one entry, values of
        /// properties whose names contain "_name" or "_num" after the first character go to two
        /// maps, and a key is kept only if it has both and at least one is non-blank. dic values
        /// are flat arrays alternating name and number.
        /// </summary>
        void AddDic(ref Dictionary<string, string[]> dic, List<ProductManager.ProductParams> param)
        {
            foreach(ProductManager.ProductParams info in param)
            {
                Dictionary<string, string> paramName = new Dictionary<string, string>();
                Dictionary<string, string> paramNum = new Dictionary<string, string>();
                foreach(PropertyInfo member in typeof(ProductManager.ProductParams).GetProperties())
                {
                    // Reflection over the public properties; null values and properties without
                    // PropertyPosition are skipped.
                    if (member.Name.IndexOf("_name")>0 || member.Name.IndexOf("_num") > 0)
                    {
                        foreach (object attr in member.GetCustomAttributes(typeof(ProductManager.PropertyPosition), false))
                        {
                            ProductManager.PropertyPosition pos = attr as ProductManager.PropertyPosition;
                            if(null!= pos)
                            {
                                object val = member.GetValue(info);
                                if(null!= val)
                                {
                                    if (member.Name.IndexOf("_name") > 0)
                                    {
                                        paramName[pos.MainName] = val.ToString();
                                    }
                                    else
                                    {
                                        paramNum[pos.MainName] = val.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
                foreach (KeyValuePair<string, string> kv in paramName)
                {
                    if (paramNum.TryGetValue(kv.Key, out string n) && (!string.IsNullOrWhiteSpace(kv.Value) || !string.IsNullOrWhiteSpace(n)))
                    {
                        // The pair is appended to the existing array unless the name already sits
                        // in some even slot and the number in some odd slot; the two checks are
                        // independent. Example: existing {"A","1"} and new ("A","2") give
                        // {"A","1","A","2"}, while ("A","1") again leaves the array as it was.
                        if (dic.TryGetValue(kv.Key, out string[] vs))
                        {
                            bool hasName = false;
                            bool hasNum = false;
                            string[] t = new string[vs.Length + 2];
                            for (int i = 0; i < vs.Length; i++)
                            {
                                if (i % 2 == 0)
                                {
                                    if (vs[i] == kv.Value) hasName = true;
                                }
                                else
                                {
                                    if (vs[i] == n) hasNum = true;
                                }
                                t[i] = vs[i];
                            }
                            if (!hasName || !hasNum)
                            {
                                t[vs.Length] = kv.Value;
                                t[vs.Length + 1] = n;
                                dic[kv.Key] = t;
                            }
                        }
                        else
                        {
                            dic[kv.Key] = new string[] { kv.Value, n };
                        }
                    }
                }
            }
        }

        #endregion

        #region 公开方法
        /// <summary>
        /// 初始化
        /// </summary>
        public void Init(Func<string, LoginAccountInfo> loginCallback, Form formMain)
        {
            // Stores the callback and form before anything else, since the login task started
            // below needs both. It then exits after raising an already running instance of this
            // executable, exits when SQLiteManager.Init fails, loads the cache, and starts a
            // background task that logs in and, unless LoginFunction reports a network error,
            // refreshes data on a further task.
            m_loginCallback = loginCallback;
            m_mainForm = formMain;
            var instance = RunningInstance();
            if (instance != null)
            {
                HandleRunningInstance(instance);
                Environment.Exit(0);
            }
            if (!SQLiteManager.Init())
            {
                MessageBox.Show("加载Sqlite失败！！");
                Environment.Exit(0);
            }
            // The cache is loaded before login so LoginFunction can read the stored session.
            m_dataCache.OnLoad();
            Task.Factory.StartNew(() =>
            {
                // Polls once a second until the form has a window handle, since GetLoginInfo
                // marshals through Invoke on it.
                while (!m_mainForm.IsHandleCreated)
                {
                    Thread.Sleep(1000);
                }
                // After a network error on CheckLogin the refresh is skipped and the app works
                // from the cache loaded above.
                if (!LoginFunction())
                {
                    Task.Factory.StartNew(() => { 
                        UpdateDataFunction();
                    });
                }
            });
        }

        public LoginStatus GetLoginStatus()
        {
            // Built from the flags; name, role and level come from the cached login info only
            // while logged in, otherwise they keep their defaults.
            LoginStatus status = new LoginStatus();
            status.isLogin = m_isLogin;
            status.isOnLine = m_isOnline;

            if (m_isLogin)
            {
                DataCache.Temp_LoginInfo info = m_dataCache.GetTempValue<DataCache.Temp_LoginInfo>();
                if(null!= info)
                {
                    status.name = info.name;
                    status.role = info.role;
                    status.level = info.level;
                }
            }

            return status;
        }

        public void LoginOut()
        {
            AppendLog("退出登录 ...");
            // Logging out goes through OnOffLine, so the login prompt appears again right away on
            // a background task.
            OnOffLine();
        }
        public bool ClearDB()
        {
            AppendLog("清空数据库 ...");
            // On success the HTTP session is dropped and views are told to reload; m_isLogin and
            // m_isOnline keep their values and no login status event is raised.
            if (m_dataCache.ClearDB())
            {
                HttpFunction.SetSession(null);
                EventDataChanged?.Invoke();
                return true;
            }
            return false;
        }
        /// <summary>
        /// 获取物料信息
        /// </summary>
        public MaterielRecord GetMaterielInfos(string name=null)
        {
            // With no name the whole catalog is returned, as an empty record when nothing is
            // cached. With a name, the first model whose name matches exactly is wrapped in a
            // one-model catalog and converted; no match, or no cache, gives null.
            DataCache.Temp_Materiels dat = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();

            if(string.IsNullOrEmpty(name))
            {
                return ChangeData(dat);
            }
            else if (dat != null)
            {
                foreach (DataCache.Temp_Materiels.MaterielModelTag m in dat.models)
                {
                    if (m.name == name)
                    {
                        DataCache.Temp_Materiels temp_Materiels = new DataCache.Temp_Materiels();
                        temp_Materiels.models = new List<DataCache.Temp_Materiels.MaterielModelTag>();
                        temp_Materiels.models.Add(m);
                        return ChangeData(temp_Materiels);
                    }
                }
            }

            return null;
            
        }
        /// <summary>
        /// 获取产品账号特殊属性
        /// </summary>
        public MaterielRecord GetChildUserExt(int accountID,int modelID, out string error)
        {
            // Fetches the given account's per-item quantities from the server and lays them over a
            // fresh copy of the cached catalog; items the reply does not mention keep their cached
            // quantity. The cache itself is not changed. With no cached catalog nothing is posted
            // and null comes back with the default error text.
            error = "网络错误";
            DataCache.Temp_Materiels dat = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();

            if (dat != null)
            {
                DeleteEntity entity = new DeleteEntity
                {
                    id = accountID
                };
                EntityReturn<List<MaterielUserExtInfo>> ret = PostInterface<List<MaterielUserExtInfo>>("/Manager/GetChildUserExt", entity);
                if (ret != null)
                {
                    if (ret.status == 0)
                    {
                        MaterielRecord materielRecord = ChangeData(dat);
                        foreach (MaterielUserExtInfo info in ret.result)
                        {
                            foreach (MaterielRecord.MaterielModelRecord m in materielRecord.models)
                            {
                                if (info.modelID == m.id)
                                {
                                    foreach (MaterielRecord.MaterielItemRecord item in m.items)
                                    {
                                        if (info.itemID == item.id)
                                        {
                                            item.quantity = info.quantity;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        return materielRecord;
                    }
                    else
                    {
                        error = ret.errorMsg;
                    }
                }
            }
            return null;
        }
        public ChildAccountInfo GetChildAcountInfos()
        {
            DataCache.Temp_ChildAccounts dat = m_dataCache.GetTempValue<DataCache.Temp_ChildAccounts>();

            return ChangeData(dat);
        }
        #region 工装管理
        /// <summary>
        /// 添加或修改工装分组
        /// </summary>
        public MaterielRecord ChangeModel(int? id,string name,string remarks,int sort, out int outID, out string error)
        {
            // A null id creates a model and a value edits that model; the server returns the model
            // id in result, copied to outID. On success the cached catalog, created empty if
            // missing, is patched and the whole catalog returned; error stays null on success and
            // gets the server message or the network text on failure.
            AddModelEntity info = new AddModelEntity();
            info.id = id;
            info.name = name;
            info.sort = sort;
            info.remarks = remarks;
            outID = 0;
            error = null;

            EntityReturn<int?> ret = PostInterface<int?>("/Manager/AddModel", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    // A status 0 reply must carry an id, since .Value throws on a null result.
                    outID = ret.result.Value;
                    DataCache.Temp_Materiels temp_Materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
                    if (null == temp_Materiels) temp_Materiels = new DataCache.Temp_Materiels { models = new List<DataCache.Temp_Materiels.MaterielModelTag>() };

                    if (id.HasValue)
                    {
                        bool hasChange = false;
                        foreach (DataCache.Temp_Materiels.MaterielModelTag m in temp_Materiels.models)
                        {
                            if (m.id == id.Value)
                            {
                                // Null name or remarks keep the cached value; sort is always
                                // compared and, when it differs, triggers a re-sort so models stay
                                // in sort order.
                                if (null != name) m.name = name;
                                if (null != remarks) m.remarks = remarks;
                                if (sort != m.sort)
                                {
                                    m.sort = sort;
                                    hasChange = true;
                                }
                                break;
                            }
                        }
                        if (hasChange)
                        {
                            temp_Materiels.models = temp_Materiels.models.OrderBy(model => model.sort ).ToList();
                        }
                    }
                    else
                    {
                        DataCache.Temp_Materiels.MaterielModelTag item = new DataCache.Temp_Materiels.MaterielModelTag();
                        item.id = outID;
                        item.name = name;
                        item.remarks = remarks;
                        item.items = new List<DataCache.Temp_Materiels.MaterielItemTag>();
                        item.createTime = DateTime.Now;
                        item.sort = sort;
                        temp_Materiels.models.Add(item);
                        // The new model is appended and the list re-sorted; OrderBy is stable, so
                        // it lands after existing models with the same sort.
                        temp_Materiels.models = temp_Materiels.models.OrderBy(model => model.sort).ToList();
                    }
                    m_dataCache.SetTempValue(temp_Materiels);
                    return ChangeData(temp_Materiels);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            else
            {
                error = "网络错误";
            }
            return null;
        }

        /// <summary>
        /// 删除工装分组
        /// </summary>
        public MaterielRecord DeleteModel(int id, out string error)
        {
            // Removes the model on the server, then the first cached model with that id, its items
            // with it, and returns the catalog; with no cached catalog the result is an empty
            // record.
            error = "网络错误";
            DeleteEntity entity = new DeleteEntity();
            entity.id = id;
            EntityReturn<string> ret = PostInterface<string>("/Manager/DeleteModel", entity);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    DataCache.Temp_Materiels temp_Materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
                    if (temp_Materiels != null)
                    {
                        foreach (DataCache.Temp_Materiels.MaterielModelTag m in temp_Materiels.models)
                        {
                            if (m.id == id)
                            {
                                temp_Materiels.models.Remove(m);
                                break;
                            }
                        }
                        m_dataCache.SetTempValue(temp_Materiels);
                    }
                    return ChangeData(temp_Materiels);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }

        /// <summary>
        /// 添加或修改工装
        /// </summary>
        public MaterielRecord ChangeItem(int? id, int? modelID, string name, string number, double cost, int quantity,string remarks, out int outID, out string error)
        {
            // Same pattern as ChangeModel for items: a null id adds an item under modelID, a value
            // edits the item with that id in whichever model holds it. An edit overwrites every
            // field, nulls included; an add needs modelID to have a value. The server id goes to
            // outID and the patched catalog is returned.
            AddItemEntity info = new AddItemEntity();
            info.id = id;
            info.model = modelID;
            info.name = name;
            info.number = number;
            info.cost = cost;
            info.quantity = quantity;
            info.remarks = remarks;
            outID = 0;
            error = "网络错误";

            EntityReturn<int?> ret = PostInterface<int?>("/Manager/AddItem", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    outID = ret.result.Value;
                    DataCache.Temp_Materiels temp_Materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
                    if (null == temp_Materiels) temp_Materiels = new DataCache.Temp_Materiels { models = new List<DataCache.Temp_Materiels.MaterielModelTag>() };

                    if (id.HasValue)
                    {
                        foreach (DataCache.Temp_Materiels.MaterielModelTag m in temp_Materiels.models)
                        {
                            bool hasExit = false;
                            foreach (DataCache.Temp_Materiels.MaterielItemTag item in m.items)
                            {
                                if (item.id == id.Value)
                                {
                                    hasExit = true;
                                    item.name = name;
                                    item.number = number;
                                    item.cost = cost;
                                    item.quantity = quantity;
                                    item.remarks = remarks;
                                    break;
                                }
                            }
                            if (hasExit)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        // The new item is added to each cached model whose id equals modelID; when
                        // none matches, the cache gains nothing.
                        foreach (DataCache.Temp_Materiels.MaterielModelTag m in temp_Materiels.models)
                        {
                            if (m.id == modelID.Value)
                            {
                                DataCache.Temp_Materiels.MaterielItemTag item = new DataCache.Temp_Materiels.MaterielItemTag();
                                item.id = outID;
                                item.cost = cost;
                                item.quantity = quantity;
                                item.number = number;
                                item.name = name;
                                item.remarks = remarks;
                                item.createTime = DateTime.Now;
                                m.items.Add(item);
                            }
                        }
                    }
                    m_dataCache.SetTempValue(temp_Materiels);
                    return ChangeData(temp_Materiels);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }

        /// <summary>
        /// 删除工装
        /// </summary>
        public MaterielRecord DeleteItem(int id, out string error)
        {
            // Removes the item on the server, then the first cached item with that id in any
            // model, and returns the catalog, an empty record when nothing was cached. Breaking
            // right after Remove stops the changed items list from being enumerated further.
            error = "网络错误";
            DeleteEntity entity = new DeleteEntity();
            entity.id = id;
            EntityReturn<string> ret = PostInterface<string>("/Manager/DeleteItem", entity);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    DataCache.Temp_Materiels temp_Materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
                    if (temp_Materiels != null)
                    {
                        foreach (DataCache.Temp_Materiels.MaterielModelTag m in temp_Materiels.models)
                        {
                            bool hasExit = false;
                            foreach (DataCache.Temp_Materiels.MaterielItemTag item in m.items)
                            {
                                if (item.id == id)
                                {
                                    hasExit = true;
                                    m.items.Remove(item);
                                    break;
                                }
                            }
                            if (hasExit)
                            {
                                break;
                            }
                        }
                        m_dataCache.SetTempValue(temp_Materiels);
                    }
                    return ChangeData(temp_Materiels);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }
        #endregion

        #region 账户管理
        /// <summary>
        /// 添加下级账户
        /// </summary>
        public ChildAccountInfo AddAccount(int role, string name, string account, string password, string extInfo, string remarks, out int outID, out string error)
        {
            // Creates a sub-account on the server; on success a node with the server id from
            // result, status 0 and level 0 is added at the top level of the cached tree, and the
            // rebuilt ChildAccountInfo is returned. A status 0 reply with a null result makes
            // .Value throw.
            CreateAccountEntity info = new CreateAccountEntity();
            info.role = role;
            info.name = name;
            info.account = account;
            info.password = password;
            info.ext = extInfo;
            info.remarks = remarks;
            outID = 0;
            error = "网络错误";

            EntityReturn<int?> ret = PostInterface<int?>("/Manager/CreateAccount", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    outID = ret.result.Value;
                    DataCache.Temp_ChildAccounts temp_ChildAccounts = m_dataCache.GetTempValue<DataCache.Temp_ChildAccounts>();
                    if (null == temp_ChildAccounts) temp_ChildAccounts = new DataCache.Temp_ChildAccounts { childAcounts = new List<DataCache.Temp_ChildAccounts.AccountInfoTag>() };

                    DataCache.Temp_ChildAccounts.AccountInfoTag item = new DataCache.Temp_ChildAccounts.AccountInfoTag();
                    item.id = outID;
                    item.account = info.account;
                    item.name = info.name;
                    item.password = info.password;
                    item.role = info.role;
                    item.status = 0;
                    item.extInfo = info.ext;
                    item.remarks = info.remarks;
                    item.createTime = DateTime.Now;
                    item.level = 0;
                    item.childs = new List<DataCache.Temp_ChildAccounts.AccountInfoTag>();

                    temp_ChildAccounts.childAcounts.Add(item);
                    m_dataCache.SetTempValue(temp_ChildAccounts);
                    return ChangeData(temp_ChildAccounts);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }


        /// <summary>
        /// Edits the account on the server, then the cached node with that id at any depth; null
        /// arguments and a status without a value keep the cached fields. The cache is saved and
        /// the tree returned even when the id is not cached.
        /// </summary>
        public ChildAccountInfo ModifyAccount(int id, string name, string password, int? status, string extInfo, string remarks, out string error)
        {
            error = "网络错误";
            ModifyAccountEntity info = new ModifyAccountEntity();
            info.id = id;
            info.name = name;
            info.password = password;
            info.status = status;
            info.ext = extInfo;
            info.remarks = remarks;

            EntityReturn<string> ret = PostInterface<string>("/Manager/ModifyAccount", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    DataCache.Temp_ChildAccounts temp_ChildAccounts = m_dataCache.GetTempValue<DataCache.Temp_ChildAccounts>();
                    if (null == temp_ChildAccounts) temp_ChildAccounts = new DataCache.Temp_ChildAccounts { childAcounts = new List<DataCache.Temp_ChildAccounts.AccountInfoTag>() };

                    DataCache.Temp_ChildAccounts.AccountInfoTag item = FindAccountByID(temp_ChildAccounts.childAcounts, id);
                    if (null != item)
                    {
                        if (null != name) item.name = name;
                        if (null != password) item.password = password;
                        if (status.HasValue) item.status = status.Value;
                        if (null != extInfo) item.extInfo = extInfo;
                        if (null != remarks) item.remarks = remarks;
                    }

                    m_dataCache.SetTempValue(temp_ChildAccounts);
                    return ChangeData(temp_ChildAccounts);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }

        /// <summary>
        /// Deletes on the server, then removes the cached node with that id and everything under it
        /// before returning the rebuilt tree.
        /// </summary>
        public ChildAccountInfo DeleteAccount(int id, out string error)
        {
            error = "网络错误";
            DeleteEntity info = new DeleteEntity();
            info.id = id;
            EntityReturn<string> ret = PostInterface<string>("/Manager/DeleteAccount", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    DataCache.Temp_ChildAccounts temp_ChildAccounts = m_dataCache.GetTempValue<DataCache.Temp_ChildAccounts>();
                    if (null == temp_ChildAccounts) temp_ChildAccounts = new DataCache.Temp_ChildAccounts { childAcounts = new List<DataCache.Temp_ChildAccounts.AccountInfoTag>() };

                    DeleteAccountByID(temp_ChildAccounts.childAcounts, id);

                    m_dataCache.SetTempValue(temp_ChildAccounts);
                    return ChangeData(temp_ChildAccounts);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }
        #endregion

        #region 雷达版本管理
        /// <summary>
        /// Distinct device names filtered by product type: the radar value keeps radar records, the
        /// image value keeps image records, and any other value keeps all. An empty set comes back
        /// when nothing is cached.
        /// </summary>
        public HashSet<string> GetRecordDeviceNames(int productType)
        {
            HashSet<string> devs = new HashSet<string>();
            DataCache.Temp_DeviceRecord dat = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (dat != null)
            {
                foreach (DataCache.Temp_DeviceRecord.Record record in dat.records)
                {
                    if (productType == (int)DeviceRecord.DeviceType.radar)
                    {
                        if (record.type == DataCache.Temp_DeviceRecord.DeviceType.radar)
                        {
                            devs.Add(record.deviceName);
                        }
                    }
                    else if (productType == (int)DeviceRecord.DeviceType.image)
                    {
                        if (record.type == DataCache.Temp_DeviceRecord.DeviceType.image)
                        {
                            devs.Add(record.deviceName);
                        }
                    }
                    else
                    {
                        devs.Add(record.deviceName);
                    }
                }
            }
            return devs;
        }
        /// <summary>
        /// Car series of records with the given device name, or of all records when it is null or
        /// empty, as number/name filters; how far equal filters merge in the set depends on
        /// RecordFilter's own equality.
        /// </summary>
        public HashSet<RecordFilter> GetDeviceRecordSeries(string deviceNames)
        {
            HashSet<RecordFilter> devs = new HashSet<RecordFilter>();
            DataCache.Temp_DeviceRecord dat = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (dat != null)
            {
                foreach (DataCache.Temp_DeviceRecord.Record record in dat.records)
                {
                    if (!string.IsNullOrEmpty(deviceNames) && record.deviceName != deviceNames)
                    {
                        continue;
                    }
                    RecordFilter item = new RecordFilter();
                    item.number = record.carSeries;
                    item.name = record.carSeriesName;
                    devs.Add(item);
                }
            }
            return devs;
        }
        /// <summary>
        /// Distinct car series names across all cached records.
        /// </summary>
        public HashSet<string> GetDeviceRecordSeries()
        {
            HashSet<string> devs = new HashSet<string>();
            DataCache.Temp_DeviceRecord dat = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (dat != null)
            {
                foreach (DataCache.Temp_DeviceRecord.Record record in dat.records)
                {
                    devs.Add(record.carSeriesName);
                }
            }
            return devs;
        }
        /// <summary>
        /// Car models of records that match the device name, ignored when empty, and, when series
        /// is given, both its number and its name.
        /// </summary>
        public HashSet<RecordFilter> GetDeviceRecordModels(string deviceNames, RecordFilter series)
        {
            HashSet<RecordFilter> devs = new HashSet<RecordFilter>();
            DataCache.Temp_DeviceRecord dat = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (dat != null)
            {
                foreach (DataCache.Temp_DeviceRecord.Record record in dat.records)
                {
                    if (!string.IsNullOrEmpty(deviceNames) && record.deviceName != deviceNames)
                    {
                        continue;
                    }
                    if (null!= series && (record.carSeries != series.number || record.carSeriesName != series.name))
                    {
                        continue;
                    }
                    RecordFilter item = new RecordFilter();
                    item.number = record.carModel;
                    item.name = record.carModelName;
                    devs.Add(item);
                }
            }
            return devs;
        }
        /// <summary>
        /// Distinct car model names, limited to one series name when series is not null.
        /// </summary>
        public HashSet<string> GetDeviceRecordModels(string series)
        {
            HashSet<string> devs = new HashSet<string>();
            DataCache.Temp_DeviceRecord dat = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (dat != null)
            {
                foreach (DataCache.Temp_DeviceRecord.Record record in dat.records)
                {
                    if (null != series && record.carSeriesName != series)
                    {
                        continue;
                    }
                    devs.Add(record.carModelName);
                }
            }
            return devs;
        }
        /// <summary>
        /// Like the one-argument overload, with extra exact matches on series and model names when
        /// they are not null.
        /// </summary>
        public HashSet<string> GetRecordDeviceNames(int productType, string series,string model)
        {
            HashSet<string> devs = new HashSet<string>();
            DataCache.Temp_DeviceRecord dat = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (dat != null)
            {
                foreach (DataCache.Temp_DeviceRecord.Record record in dat.records)
                {
                    if (null != series && record.carSeriesName != series)
                    {
                        continue;
                    }
                    if (null != model && record.carModelName != model)
                    {
                        continue;
                    }
                    if (productType == (int)DeviceRecord.DeviceType.radar)
                    {
                        if (record.type == DataCache.Temp_DeviceRecord.DeviceType.radar)
                        {
                            devs.Add(record.deviceName);
                        }
                    }
                    else if (productType == (int)DeviceRecord.DeviceType.image)
                    {
                        if (record.type == DataCache.Temp_DeviceRecord.DeviceType.image)
                        {
                            devs.Add(record.deviceName);
                        }
                    }
                    else
                    {
                        devs.Add(record.deviceName);
                    }
                }
            }
            return devs;
        }
        /// <summary>
        /// Filters cached device records and returns one page of them converted with the catalog.
        /// Each filter is skipped when null or empty: product type (radar, image, or any other
        /// value for all), exact device name, series and model matched on both number and name, and
        /// item ids, every one of which must appear among the record's item links. index is
        /// 1-based.
        /// </summary>
        public SearchResult<DeviceRecord> SearchDeviceRecord(int index, int page, int productType, string deviceName, RecordFilter seriesFilter, RecordFilter modelFilter, params int[] items_ids)
        {
            DataCache.Temp_Materiels materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
            if (null == materiels)
            {
                materiels = new DataCache.Temp_Materiels() { models = new List<DataCache.Temp_Materiels.MaterielModelTag>() };
            }
            DataCache.Temp_DeviceRecord radar = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (null == radar)
            {
                radar = new DataCache.Temp_DeviceRecord { records = new List<DataCache.Temp_DeviceRecord.Record>() };
            }
            SearchResult<DeviceRecord> result = new SearchResult<DeviceRecord> { index = index, page = page, totalPage = 0, result = new List<DeviceRecord>() };
            index--;
            int total = 0;
            foreach (DataCache.Temp_DeviceRecord.Record record in radar.records)
            {
                if (productType == (int)DeviceRecord.DeviceType.radar)
                {
                    if (record.type != DataCache.Temp_DeviceRecord.DeviceType.radar)
                    {
                        continue;
                    }
                }
                else if (productType == (int)DeviceRecord.DeviceType.image)
                {
                    if (record.type != DataCache.Temp_DeviceRecord.DeviceType.image)
                    {
                        continue;
                    }
                }
                if (null != deviceName && deviceName != "" && record.deviceName != deviceName)
                {
                    continue;
                }
                if (null != seriesFilter && (record.carSeriesName != seriesFilter.name || record.carSeries != seriesFilter.number))
                {
                    continue;
                }
                if (null != modelFilter && (record.carModelName != modelFilter.name || record.carModel != modelFilter.number))
                {
                    continue;
                }
                // params gives an empty array when no ids are passed, which matches every record;
                // an explicit null skips the check as well.
                if (items_ids != null)
                {
                    bool ok = true;
                    foreach (int id in items_ids)
                    {
                        bool isok = false;
                        foreach (DataCache.Temp_DeviceRecord.Record.DeviceItems itemid in record.items)
                        {
                            if (itemid.itemID == id)
                            {
                                isok = true;
                                break;
                            }
                        }
                        if (!isok)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        continue;
                    }
                }
                total++;
                // Example: index 2 and page 10 become index 1 above, so matches 11 to 20 are
                // converted; the loop still runs to the end to count total.
                if(total > index * page && result.result.Count < page) result.result.Add(ChangeData(materiels, record));
            }

            // totalPage is the ceiling of total over page with a minimum of 1: total 25 and page
            // 10 give 24/10+1 = 3, total 0 gives 1. A page of 0 throws here once anything matched.
            result.totalPage = total == 0 ? 1:((total - 1) / page + 1);
            return result;
        }
        /// <summary>
        /// Same search and paging as the overload above, but the product type is the enum and
        /// series and model are matched by name only, each filter skipped when null or empty.
        /// </summary>
        public SearchResult<DeviceRecord> SearchDeviceRecord(int index, int page, DeviceRecord.DeviceType productType, string deviceName, string seriesFilter, string modelFilter, params int[] items_ids)
        {
            DataCache.Temp_Materiels materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
            if (null == materiels)
            {
                materiels = new DataCache.Temp_Materiels() { models = new List<DataCache.Temp_Materiels.MaterielModelTag>() };
            }
            DataCache.Temp_DeviceRecord radar = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (null == radar)
            {
                radar = new DataCache.Temp_DeviceRecord { records = new List<DataCache.Temp_DeviceRecord.Record>() };
            }
            SearchResult<DeviceRecord> result = new SearchResult<DeviceRecord> { index = index, page = page, totalPage = 0, result = new List<DeviceRecord>() };
            index--;
            int total = 0;
            foreach (DataCache.Temp_DeviceRecord.Record record in radar.records)
            {
                if (productType == DeviceRecord.DeviceType.radar)
                {
                    if (record.type != DataCache.Temp_DeviceRecord.DeviceType.radar)
                    {
                        continue;
                    }
                }
                else if (productType == DeviceRecord.DeviceType.image)
                {
                    if (record.type != DataCache.Temp_DeviceRecord.DeviceType.image)
                    {
                        continue;
                    }
                }
                if (null != deviceName && deviceName != "" && record.deviceName != deviceName)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(seriesFilter) && record.carSeriesName != seriesFilter)
                {
                    continue;
                }
                if (!string.IsNullOrEmpty(modelFilter) && record.carModelName != modelFilter)
                {
                    continue;
                }
                if (items_ids != null)
                {
                    bool ok = true;
                    foreach (int id in items_ids)
                    {
                        bool isok = false;
                        foreach (DataCache.Temp_DeviceRecord.Record.DeviceItems itemid in record.items)
                        {
                            if (itemid.itemID == id)
                            {
                                isok = true;
                                break;
                            }
                        }
                        if (!isok)
                        {
                            ok = false;
                            break;
                        }
                    }
                    if (!ok)
                    {
                        continue;
                    }
                }
                total++;
                if (total > index * page && result.result.Count < page) result.result.Add(ChangeData(materiels, record));
            }

            result.totalPage = total == 0 ? 1 : ((total - 1) / page + 1);
            return result;
        }
        /// <summary>
        /// Sends the record with its item ids serialized as a JSON array such as [3,7]; each entry
        /// of record.materiels contributes only its itemID. On success the server's record id and
        /// item links are stored in the cache with the local time as create and update time, and
        /// the record is returned resolved against the cached catalog.
        /// </summary>
        public DeviceRecord AddDeviceRecord(DeviceRecord record, out string error)
        {
            error = "网络错误";
            List<int> items = new List<int>();
            foreach (DeviceItems i in record.materiels)
            {
                items.Add(i.itemID);
            }
            AddDeviceRecordEntity entity = new AddDeviceRecordEntity();
            entity.type = (int)record.type;
            entity.device = record.deviceName;
            entity.series = record.carSeries;
            entity.s_name = record.carSeriesName;
            entity.model = record.carModel;
            entity.m_name = record.carModelName;
            entity.soft = record.softNum;
            entity.display = record.display;
            entity.voice = record.voice;
            entity.product = record.product;
            entity.drawing = record.drawing;
            entity.remarks = record.remarks;
            entity.r1 = record.reserve1;
            entity.r2 = record.reserve2;
            entity.r3 = record.reserve3;
            entity.materiels = JsonConvert.SerializeObject(items);

            EntityReturn<AddRadarBack> ret = PostInterface<AddRadarBack>("/Manager/AddDeviceRecord", entity);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    AddRadarBack back = ret.result;
                    DataCache.Temp_DeviceRecord temp_DeviceRecord = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
                    if (temp_DeviceRecord == null)
                    {
                        temp_DeviceRecord = new DataCache.Temp_DeviceRecord();
                        temp_DeviceRecord.records = new List<DataCache.Temp_DeviceRecord.Record>();
                    }
                    DateTime now = DateTime.Now;
                    DataCache.Temp_DeviceRecord.Record it = new DataCache.Temp_DeviceRecord.Record();
                    it.id = back.id;
                    it.type = (DataCache.Temp_DeviceRecord.DeviceType)record.type;
                    it.deviceName = record.deviceName;
                    it.carSeries = record.carSeries;
                    it.carSeriesName = record.carSeriesName;
                    it.carModel = record.carModel;
                    it.carModelName = record.carModelName;
                    it.display = record.display;
                    it.voice = record.voice;
                    it.drawing = record.drawing;
                    it.softNum = record.softNum;
                    it.product = record.product;
                    it.remarks = record.remarks;
                    it.reserve1 = record.reserve1;
                    it.reserve2 = record.reserve2;
                    it.reserve3 = record.reserve3;
                    it.updateTime = now;
                    it.createTime = now;
                    it.items = new List<DataCache.Temp_DeviceRecord.Record.DeviceItems>();
                    // Link ids and model ids come from the server reply, not from
                    // record.materiels.
                    foreach (DeviceItemsModifyBack p in back.items)
                    {
                        it.items.Add(new DataCache.Temp_DeviceRecord.Record.DeviceItems { id = p.id, itemID = p.itemID, modelID = p.modelID, remarks = p.remarks, createTime = now });
                    }
                    temp_DeviceRecord.records.Add(it);
                    m_dataCache.SetTempValue(temp_DeviceRecord);

                    DataCache.Temp_Materiels temp_Materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
                    if (null == temp_Materiels) temp_Materiels = new DataCache.Temp_Materiels { models = new List<DataCache.Temp_Materiels.MaterielModelTag>() };
                    return ChangeData(temp_Materiels, it);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }
        /// <summary>
        /// Updates the record on the server, then the cached record with the same id: every field
        /// is replaced, updateTime becomes now and the item links are replaced by the list the
        /// server returned. The returned DeviceRecord is built from that cached record.
        /// </summary>
        public DeviceRecord ModifyDeviceRecord(int id, DeviceRecord record, out string error)
        {
            error = "网络错误";
            List<int> items = new List<int>();
            foreach (DeviceItems i in record.materiels)
            {
                items.Add(i.itemID);
            }
            ModifyRadarEntity entity = new ModifyRadarEntity();
            entity.id = id;
            entity.type = (int)record.type;
            entity.device = record.deviceName;
            entity.series = record.carSeries;
            entity.s_name = record.carSeriesName;
            entity.model = record.carModel;
            entity.m_name = record.carModelName;
            entity.soft = record.softNum;
            entity.display = record.display;
            entity.voice = record.voice;
            entity.product = record.product;
            entity.drawing = record.drawing;
            entity.remarks = record.remarks;
            entity.r1 = record.reserve1;
            entity.r2 = record.reserve2;
            entity.r3 = record.reserve3;
            entity.materiels = JsonConvert.SerializeObject(items);
            
            EntityReturn<List<DeviceItemsModifyBack>> ret = PostInterface<List<DeviceItemsModifyBack>>("/Manager/ModifyDeviceRecord", entity);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    List<DeviceItemsModifyBack> back = ret.result;
                    DataCache.Temp_DeviceRecord temp_DeviceRecord = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
                    if (temp_DeviceRecord == null)
                    {
                        temp_DeviceRecord = new DataCache.Temp_DeviceRecord();
                        temp_DeviceRecord.records = new List<DataCache.Temp_DeviceRecord.Record>();
                    }
                    DateTime now = DateTime.Now;
                    DataCache.Temp_DeviceRecord.Record it = null;
                    foreach (DataCache.Temp_DeviceRecord.Record r in temp_DeviceRecord.records)
                    {
                        if (r.id == id)
                        {
                            it = r;
                            r.type = (DataCache.Temp_DeviceRecord.DeviceType)record.type;
                            r.deviceName = record.deviceName;
                            r.carSeries = record.carSeries;
                            r.carSeriesName = record.carSeriesName;
                            r.carModel = record.carModel;
                            r.carModelName = record.carModelName;
                            r.display = record.display;
                            r.voice = record.voice;
                            r.drawing = record.drawing;
                            r.softNum = record.softNum;
                            r.product = record.product;
                            r.remarks = record.remarks;
                            r.reserve1 = record.reserve1;
                            r.reserve2 = record.reserve2;
                            r.reserve3 = record.reserve3;
                            r.updateTime = now;
                            // Existing links are cleared rather than merged, so the cache holds
                            // exactly the server's list.
                            r.items.Clear();
                            foreach (DeviceItemsModifyBack p in back)
                            {
                                r.items.Add(new DataCache.Temp_DeviceRecord.Record.DeviceItems { id = p.id, itemID = p.itemID, modelID = p.modelID, remarks = p.remarks, createTime = now });
                            }
                            break;
                        }
                    }
                    m_dataCache.SetTempValue(temp_DeviceRecord);

                    DataCache.Temp_Materiels temp_Materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
                    if (null == temp_Materiels) temp_Materiels = new DataCache.Temp_Materiels { models = new List<DataCache.Temp_Materiels.MaterielModelTag>() };
                    return ChangeData(temp_Materiels, it);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }
        /// <summary>
        /// Deletes the record on the server and the first cached record with that id; returns true
        /// on status 0 even when the record was not cached.
        /// </summary>
        public bool DeleteDeviceRecord(int id, out string error)
        {
            error = "网络错误";
            DeleteEntity entity = new DeleteEntity();
            entity.id = id;

            EntityReturn<AddRadarBack> ret = PostInterface<AddRadarBack>("/Manager/DeleteDeviceRecord", entity);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    DataCache.Temp_DeviceRecord temp_DeviceRecord = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
                    if (temp_DeviceRecord == null)
                    {
                        temp_DeviceRecord = new DataCache.Temp_DeviceRecord();
                        temp_DeviceRecord.records = new List<DataCache.Temp_DeviceRecord.Record>();
                    }
                    foreach (DataCache.Temp_DeviceRecord.Record r in temp_DeviceRecord.records)
                    {
                        if (r.id == id)
                        {
                            temp_DeviceRecord.records.Remove(r);
                            break;
                        }
                    }
                    m_dataCache.SetTempValue(temp_DeviceRecord);
                    return true;
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return false;
        }
        /// <summary>
        /// Stores a group of record ids as a saved set, ignoring order and repeats: (3,3,5) becomes
        /// {3,5}. A group equal as a set to one already saved, such as {5,3}, is not added again
        /// and the cache is not rewritten; null or empty input does nothing.
        /// </summary>
        public void SaveDeviceRecord(params int[] ids)
        {
            if (ids == null || ids.Length == 0) return;
            HashSet<int> list = new HashSet<int>();
            foreach (int i in ids)
            {
                list.Add(i);
            }
            DataCache.Temp_SaveDeviceRecord temp_SaveDeviceRecord = m_dataCache.GetTempValue<DataCache.Temp_SaveDeviceRecord>();
            if(null == temp_SaveDeviceRecord)
            {
                temp_SaveDeviceRecord = new DataCache.Temp_SaveDeviceRecord() { records = new List<HashSet<int>>() };
            }
            bool hasExit = false;
            foreach(HashSet<int> old in temp_SaveDeviceRecord.records)
            {
                // Two sets count as equal here when their sizes match and every old id is in the
                // new set.
                if (list.Count == old.Count)
                {
                    hasExit = true;
                    foreach(int i in old)
                    {
                        if(!list.Contains(i))
                        {
                            hasExit = false;break;
                        }
                    }
                    if(hasExit)
                    {
                        break;
                    }
                }
            }
            if(!hasExit)
            {
                temp_SaveDeviceRecord.records.Add(list);
                m_dataCache.SetTempValue(temp_SaveDeviceRecord);
            }
        }

        /// <summary>
        /// indexs are positions in the saved list. The sets are collected first and removed by
        /// reference afterwards, so positions do not shift during removal: removing 0 and 2 from
        /// [A, B, C] leaves [B]. Positions at or past the end are ignored, and the cache is written
        /// only when something is removed.
        /// </summary>
        public void DeleteSaveDeviceRecord(params int[] indexs)
        {
            if (indexs.Length == 0) return;
            HashSet<int> ids = new HashSet<int>();
            foreach (int i in indexs)
            {
                ids.Add(i);
            }
            DataCache.Temp_SaveDeviceRecord temp_SaveDeviceRecord = m_dataCache.GetTempValue<DataCache.Temp_SaveDeviceRecord>();
            if (null == temp_SaveDeviceRecord)
            {
                temp_SaveDeviceRecord = new DataCache.Temp_SaveDeviceRecord() { records = new List<HashSet<int>>() };
            }
            List<HashSet<int>> removeSet = new List<HashSet<int>>();
            foreach (int r in ids)
            {
                if (temp_SaveDeviceRecord.records.Count > r)
                {
                    removeSet.Add(temp_SaveDeviceRecord.records[r]);
                }
            }
            if (removeSet.Count > 0)
            {
                foreach (HashSet<int> s in removeSet)
                {
                    temp_SaveDeviceRecord.records.Remove(s);
                }
                m_dataCache.SetTempValue(temp_SaveDeviceRecord);
            }
        }
        /// <summary>
        /// Resolves each saved id set into converted device records, skipping ids no longer cached
        /// and leaving out groups where none resolve; with no catalog or no records cached it
        /// returns an empty list. Because such groups are left out, positions here can differ from
        /// the stored positions that DeleteSaveDeviceRecord takes.
        /// </summary>
        public List<List<DeviceRecord>> GetSavedDeviceRecords()
        {
            DataCache.Temp_SaveDeviceRecord temp_SaveDeviceRecord = m_dataCache.GetTempValue<DataCache.Temp_SaveDeviceRecord>();
            if (null == temp_SaveDeviceRecord)
            {
                temp_SaveDeviceRecord = new DataCache.Temp_SaveDeviceRecord() { records = new List<HashSet<int>>() };
            }
            List<List<DeviceRecord>> result = new List<List<DeviceRecord>>();
            DataCache.Temp_Materiels materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
            DataCache.Temp_DeviceRecord radar = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
            if (null != materiels && null != radar)
            {
                foreach (HashSet<int> ids in temp_SaveDeviceRecord.records)
                {
                    List<DeviceRecord> l = new List<DeviceRecord>();
                    foreach (int i in ids)
                    {
                        foreach (DataCache.Temp_DeviceRecord.Record record in radar.records)
                        {
                            if (record.id == i)
                            {
                                l.Add(ChangeData(materiels, record));
                                break;
                            }
                        }
                    }
                    if (l.Count > 0)
                    {
                        result.Add(l);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Appends an entry with the next id from idMax, so the first entry on an empty store gets
        /// 1. idMax is saved with the list, so ids keep rising after deletions and are not reused.
        /// </summary>
        public void SaveCustomInfo(int type, string info)
        {
            DataCache.Temp_SaveCustomInfo temp_SaveCustomInfo = m_dataCache.GetTempValue<DataCache.Temp_SaveCustomInfo>();
            if (null == temp_SaveCustomInfo)
            {
                temp_SaveCustomInfo = new DataCache.Temp_SaveCustomInfo() {idMax = 0, infos = new List<DataCache.Temp_SaveCustomInfo.Info>() };
            }
            temp_SaveCustomInfo.infos.Add(new DataCache.Temp_SaveCustomInfo.Info { id = ++temp_SaveCustomInfo.idMax, type =type, info = info});
            
            m_dataCache.SetTempValue(temp_SaveCustomInfo);
        }
        /// <summary>
        /// Copies the saved entries in stored order; an empty list when nothing was saved.
        /// </summary>
        public List<CustomSaveInfo> GetSavedCustomInfos()
        {
            List<CustomSaveInfo> customInfos = new List<CustomSaveInfo>();
            DataCache.Temp_SaveCustomInfo temp_SaveCustomInfo = m_dataCache.GetTempValue<DataCache.Temp_SaveCustomInfo>();
            if (null != temp_SaveCustomInfo)
            {
                foreach(var info in temp_SaveCustomInfo.infos)
                {
                    CustomSaveInfo c = new CustomSaveInfo();
                    c.id = info.id;
                    c.type = info.type;
                    c.info = info.info;
                    customInfos.Add(c);
                }
            }
            return customInfos;
        }

        /// <summary>
        /// Removes the first entry with the id and saves; breaking right after Remove ends the
        /// enumeration of the changed list. An unknown id leaves the store untouched.
        /// </summary>
        public void DeleteSavedCustomInfo(int id)
        {
            DataCache.Temp_SaveCustomInfo temp_SaveCustomInfo = m_dataCache.GetTempValue<DataCache.Temp_SaveCustomInfo>();
            if (null != temp_SaveCustomInfo)
            {
                foreach (var info in temp_SaveCustomInfo.infos)
                {
                    if(info.id == id)
                    {
                        temp_SaveCustomInfo.infos.Remove(info);
                        m_dataCache.SetTempValue(temp_SaveCustomInfo);
                        break;
                    }
                }
            }
        }
        #endregion

        #region 临时效果图管理
        /// <summary>
        /// 获取更新文件
        /// </summary>
        public FileInfos GetUpdateFiles()
        {
            // Returns the cached update-file list as a tree; bytes are present only for files
            // already stored locally.
            List<DataCache.UpdateFile> updateFiles = m_dataCache.GetUpdateFiles();
            return ChangeData(updateFiles);
        }
        /// <summary>
        /// Rejects null or empty data with the default error and no request. The group is
        /// normalized first, so "\a//b/" is sent and cached as "a/b". On status 0 the cached entry
        /// with the same name and group, ignoring case, gets the new hash, bytes and time;
        /// otherwise a new entry is added. Returns the updated tree.
        /// </summary>
        public FileInfos AddUpdateFiles(string name, string group, byte[] fileDatas, out string error)
        {
            error = "数据错误";
            if (fileDatas == null || fileDatas.Length == 0) return null;
            group = StringsToPath(PathToStrings(group));
            AddUpdateFileEntity info = new AddUpdateFileEntity();
            info.name = name;
            info.group = group;

            EntityReturn<string> ret = PostInterface<string>("/Manager/AddUpdateFile", info,fileDatas);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    List<DataCache.UpdateFile> updateFiles = m_dataCache.GetUpdateFiles();
                    bool hasExit = false;
                    // The stored hash comes from Comm.MD5 of the uploaded bytes, the same function
                    // OpenUpdateFile checks downloads with.
                    string newHash = Comm.MD5(fileDatas);
                    foreach (DataCache.UpdateFile file in updateFiles)
                    {
                        if(file.name.ToUpper() == name.ToUpper()&& file.group.ToUpper()== group.ToUpper())
                        {
                            hasExit = true;
                            file.hash = newHash;
                            file.datas = fileDatas;
                            file.updateTime = DateTime.Now;
                            break;
                        }
                    }
                    if (!hasExit)
                    {
                        DataCache.UpdateFile n = new DataCache.UpdateFile();
                        n.name = name;
                        n.group = group;
                        n.hash = newHash;
                        n.datas = fileDatas;
                        // file is the server's id for the upload, which OpenUpdateFile later sends
                        // to download it.
                        n.file = ret.result;
                        n.updateTime = DateTime.Now;
                        updateFiles.Add(n);
                    }
                    m_dataCache.SaveUpdateFile( updateFiles);
                    return ChangeData(updateFiles);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            else
            {
                error = "网络错误";
            }
            return null;
        }
        /// <summary>
        /// Uploads each file under dir, at any depth, as an update file named after the file, with
        /// its folder relative to dir as the group, prefixed with groupName when given. Example:
        /// dir C:\x and file C:\x\a\b.png give name b.png and group a, or g/a with groupName g.
        /// Files are read whole and uploaded one at a time, each result logged with a running
        /// number.
        /// </summary>
        public void ImportUpdateFiles(string groupName,string dir)
        {
            string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            AppendLog(string.Format("开始导入更新文件，数量： {0}", files.Length));
            string root = Path.GetFullPath(dir).TrimEnd('\\', '/');
            int num = 0;
            int success = 0;
            foreach (string f in files)
            {
                // The relative path is cut from the full path by dropping the full root plus one
                // backslash, the separator Path.GetFullPath gives on Windows.
                string from = Path.GetFullPath(f).Substring((root + "\\").Length);
                string fileName = Path.GetFileName(from);
                string fileGroup = Path.GetDirectoryName(from);
                if (!string.IsNullOrEmpty(groupName))
                {
                    // For a file directly in dir the folder is empty, giving "g/", which
                    // AddUpdateFiles normalizes to "g".
                    fileGroup = groupName + "/" + fileGroup;
                }
                byte[] datas = File.ReadAllBytes(f);
                string error;
                if (AddUpdateFiles(fileName, fileGroup, datas, out error) != null)
                {
                    AppendLog(string.Format("{0}.{1} : 导入成功", ++num, from));
                    success++;
                }
                else
                {
                    AppendLog(string.Format("{0}.{1} : 导入失败：{2}", ++num, from, error));
                }
            }
            AppendLog(string.Format("导入更新文件结束, 完成 {0}/{1} ...", success, files.Length));
        }
        /// <summary>
        /// 删除更新文件
        /// </summary>
        public FileInfos DeleteUpdateFile(string name, string group, out string error)
        {
            // Deletes on the server, then mirrors it in the cache: with a name, the first file
            // matching name and group ignoring case; with no name and an empty group, every file;
            // with no name and a group, that group and all groups under it. The updated tree is
            // returned.
            error = "网络错误";
            group = StringsToPath(PathToStrings(group));
            AddUpdateFileEntity info = new AddUpdateFileEntity();
            info.name = name;
            info.group = group;

            EntityReturn<string> ret = PostInterface<string>("/Manager/DeleteUpdateFile", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    List<DataCache.UpdateFile> updateFiles = m_dataCache.GetUpdateFiles();
                    if (string.IsNullOrEmpty(name))
                    {
                        if(group=="")
                        {
                            updateFiles.Clear();
                            m_dataCache.SaveUpdateFile(updateFiles);
                        }
                        else
                        {
                            // Prefix test with a trailing '/', so deleting "a/b" removes "A/B" and
                            // "a/b/c" but keeps "a/bc". Advancing the index only when nothing was
                            // removed avoids skipping the entry that shifts into place.
                            string namePath = group.ToUpper();
                            string subPath = namePath + "/";
                            for(int index = 0; index < updateFiles.Count; )
                            {
                                string up = updateFiles[index].group.ToUpper();
                                if(up== namePath|| up.IndexOf(subPath)==0)
                                {
                                    updateFiles.RemoveAt(index);
                                }
                                else
                                {
                                    index++;
                                }
                            }
                            m_dataCache.SaveUpdateFile(updateFiles);
                        }
                    }
                    else
                    {
                        bool hasExit = false;
                        foreach (DataCache.UpdateFile file in updateFiles)
                        {
                            if (file.name.ToUpper() == name.ToUpper() && file.group.ToUpper() == group.ToUpper())
                            {
                                // Breaking right after Remove stops the enumeration of the changed
                                // list.
                                updateFiles.Remove(file);
                                break;
                            }
                        }
                        if (!hasExit)
                        {
                            m_dataCache.SaveUpdateFile(updateFiles);
                        }
                    }
                    return ChangeData(updateFiles);
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }
        /// <summary>
        /// 加载更新文件
        /// </summary>
        public byte[] OpenUpdateFile(string name, string group, out string error)
        {
            // Returns cached bytes when present. Otherwise downloads by the stored file id,
            // accepts the bytes only when their MD5 equals the stored hash, and caches them so
            // later calls skip the download. Lookup is by name and group ignoring case, with group
            // compared as given rather than normalized.
            error = null;
            List<DataCache.UpdateFile> updateFiles = m_dataCache.GetUpdateFiles();
            DataCache.UpdateFile fileInfo = null;
            foreach(DataCache.UpdateFile file in updateFiles)
            {
                if(file.name.ToUpper() == name.ToUpper() && file.group.ToUpper()== group.ToUpper())
                {
                    fileInfo = file;
                    break;
                }
            }
            if(null!= fileInfo)
            {
                if (null != fileInfo.datas)
                {
                    return fileInfo.datas;
                }
                DownloadUpdateFileEntity info = new DownloadUpdateFileEntity();
                info.id = fileInfo.file;

                var datas = Download("/Manager/DownloadUpdateFile", info);
                if(datas != null)
                {
                    string md5 = Comm.MD5(datas);
                    if (fileInfo.hash == md5)
                    {
                        fileInfo.datas = datas;
                        m_dataCache.SaveUpdateFile(updateFiles);
                        return datas;
                    }
                    else
                    {
                        error = "下载文件hash错误";
                    }
                }
                else
                {
                    error = "网络错误";
                }
            }
            else
            {
                error = "名称 或者 分组 错误， 未找到下载文件";
            }
            return null;
        }
        #endregion

        #region 其它文件管理
        /// <summary>
        /// 获取其它文件信息
        /// </summary>
        public FileInfos GetOtherFileInfos(out string error)
        {
            // Lists other files from the server on each call; nothing is cached, and the tree
            // holds names and paths without bytes.
            error = "网络错误";
            var ret = PostInterface<List<OtherFileInfoBack>>("/Manager/GetOtherFileList", new EntityEmpty());
            if (null != ret)
            {
                if (ret.status == 0)
                {
                    return ChangeData(ret.result);
                }
                error = ret.errorMsg;
            }
            return null;
        }
        /// <summary>
        /// The server path is group and name joined with '/', such as "docs/a.pdf"; group is not
        /// normalized, so backslashes from ImportOtherFiles stay in it. Nothing is stored locally.
        /// </summary>
        public bool AddOtherFile(string name, string group, byte[] fileDatas, out string error)
        {
            error = "数据错误";
            if (fileDatas == null || fileDatas.Length == 0) return false;

            AddOtherFileEntity info = new AddOtherFileEntity();
            info.file = string.Format("{0}/{1}", group, name);
            EntityReturn<string> ret = PostInterface<string>("/Manager/AddOtherFile", info, fileDatas);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    return true;
                }
                error = ret.errorMsg;
            }
            else
            {
                error = "网络错误";
            }
            return false;
        }
        /// <summary>
        /// Same walk and naming as ImportUpdateFiles, uploading through AddOtherFile instead.
        /// </summary>
        public void ImportOtherFiles(string groupName,string dir)
        {
            string[] files = Directory.GetFiles(dir, "*", SearchOption.AllDirectories);
            AppendLog(string.Format("开始导入其它文件，数量： {0}", files.Length));
            string root = Path.GetFullPath(dir).TrimEnd('\\', '/');
            int num = 0;
            int success = 0;
            foreach(string f in files)
            {
                string from = Path.GetFullPath(f).Substring((root+"\\").Length);
                string fileName = Path.GetFileName(from);
                string fileGroup = Path.GetDirectoryName(from);
                if(!string.IsNullOrEmpty(groupName))
                {
                    fileGroup = groupName + "/" + fileGroup;
                }
                byte[] datas = File.ReadAllBytes(f);
                string error;
                if (AddOtherFile(fileName, fileGroup, datas, out error))
                {
                    AppendLog(string.Format("{0}.{1} : 导入成功", ++num, from));
                    success++;
                }
                else
                {
                    AppendLog(string.Format("{0}.{1} : 导入失败：{2}", ++num, from, error));
                }
            }
            AppendLog(string.Format("导入其它文件结束, 完成 {0}/{1} ...", success ,files.Length));
        }
        /// <summary>
        /// Accepts either a File, sent as its group/name with dir false, or a Group, sent as its
        /// full group path with dir true; any other InfoBase returns false with the default error
        /// and no request.
        /// </summary>
        public bool DeleteOtherFile(FileInfos.InfoBase info, out string error)
        {
            error = "数据错误";
            FileInfos.File f = info as FileInfos.File;
            FileInfos.Group g = info as FileInfos.Group;

            if (null!=f || null!=g)
            {
                error = "网络错误";
                DeleteOtherFileEntity entity = new DeleteOtherFileEntity();
                if(null!= f)
                {
                    entity.file = string.Format("{0}/{1}",f.group,f.name) ;
                    entity.dir = false;
                }
                else
                {
                    entity.file = g.group;
                    entity.dir = true;
                }
                EntityReturn<string> ret = PostInterface<string>("/Manager/DeleteOtherFile", entity);
                if (ret != null)
                {
                    if (ret.status == 0)
                    {
                        return true;
                    }
                    error = ret.errorMsg;
                }
            }
            return false;
        }

        /// <summary>
        /// Builds a link under /OtherFiles on the server from the file's group and name as they
        /// are.
        /// </summary>
        public static string GetOtherFileUrl(FileInfos.File file)
        {
            return string.Format("{0}/OtherFiles/{1}/{2}", ServerPath, file.group, file.name);
        }
        #endregion

        #region 单据管理
        /// <summary>
        /// With isLocal the order is kept in the local cache only; otherwise it is posted to the
        /// server and nothing is cached. error ends as empty text on success.
        /// </summary>
        public bool CreateOrder(bool isLocal, string searchKey, string carModel, int radarID, string radarInfo, int imageID, string imageInfo, string commInfo, string remarks, out string error)
        {
            if (isLocal)
            {
                error = "";
                DataCache.Temp_LocalOrders temp_LocalOrders = m_dataCache.GetTempValue<DataCache.Temp_LocalOrders>();
                // Local ids start after 10000, so the first local order gets 10001; the counter is
                // saved with the orders.
                if (null == temp_LocalOrders) temp_LocalOrders = new DataCache.Temp_LocalOrders { idMax = 10000, orders = new List<DataCache.Temp_LocalOrders.OrderInfo>() };
                DateTime now = DateTime.Now;
                DataCache.Temp_LocalOrders.OrderInfo item = new DataCache.Temp_LocalOrders.OrderInfo()
                {
                    id = ++temp_LocalOrders.idMax,
                    orderNum = Guid.NewGuid().ToString(),
                    searchKey = searchKey,
                    carModel = carModel,
                    user = null==m_dataCache.GetTempValue<DataCache.Temp_LoginInfo>() ? "":m_dataCache.GetTempValue<DataCache.Temp_LoginInfo>().name , 
                    radarID = radarID,
                    radarInfo = radarInfo,
                    imageID = imageID,
                    imageInfo = imageInfo,
                    commInfo = commInfo,
                    status = 1,
                    remarks = remarks,
                    update = now,
                    create = now
                };
                // New local orders go to the front, so the stored list, and the local search
                // results, run newest first. orderNum is a fresh GUID string, user is the cached
                // login name or empty, and status starts at 1.
                temp_LocalOrders.orders.Insert(0,item);
                m_dataCache.SetTempValue(temp_LocalOrders);
                return true;
            }

            error = "网络错误";
            CreateOrderEntity info = new CreateOrderEntity()
            {
                search= searchKey,
                car = carModel,
                r_id = radarID,
                r_info = radarInfo,
                i_id = imageID,
                i_info = imageInfo,
                c_info = commInfo,
                remarks = remarks
            };

            EntityReturn<string> ret = PostInterface<string>("/Manager/CreateOrder", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    error = "";
                    return true;
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return false;
        }

        /// <summary>
        /// Local edits change only the non-null arguments of the first order with the id and return
        /// true even when no order matched; remote edits pass every argument to the server as
        /// given.
        /// </summary>
        public bool ModifyOrder(bool isLocal, int orderID, string searchKey, string radarInfo, string imageInfo, string commInfo, int? status, string remarks, out string error)
        {
            if (isLocal)
            {
                error = "";
                DataCache.Temp_LocalOrders temp_LocalOrders = m_dataCache.GetTempValue<DataCache.Temp_LocalOrders>();
                if (null != temp_LocalOrders)
                {
                    bool hasChange = false;
                    foreach (DataCache.Temp_LocalOrders.OrderInfo i in temp_LocalOrders.orders)
                    {
                        if (i.id == orderID)
                        {
                            if (null != searchKey) i.searchKey = searchKey;
                            if (null != radarInfo) i.radarInfo = radarInfo;
                            if (null != imageInfo) i.imageInfo = imageInfo;
                            if (null != commInfo) i.commInfo = commInfo;
                            if (null != remarks) i.remarks = remarks;
                            if (status.HasValue) i.status = status.Value;
                            hasChange = true;
                            break;
                        }
                    }
                    if (hasChange)
                    {
                        m_dataCache.SetTempValue(temp_LocalOrders);
                    }
                }
                return true;
            }

            error = "网络错误";
            ModifyOrderEntity info = new ModifyOrderEntity()
            {
                id = orderID,
                search = searchKey,
                radar_info = radarInfo,
                image_info = imageInfo,
                comm_info = commInfo,
                status = status,
                remarks = remarks
            };

            EntityReturn<string> ret = PostInterface<string>("/Manager/ModifyOrder", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    error = "";
                    return true;
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return false;
        }

        /// <summary>
        /// Looks up a cached device record by id and resolves it against the catalog; ids of zero
        /// or below give null without a lookup.
        /// </summary>
        private DeviceRecord FindDeviceRecord(int id)
        {
            if (id > 0)
            {
                DataCache.Temp_DeviceRecord temp_DeviceRecord = m_dataCache.GetTempValue<DataCache.Temp_DeviceRecord>();
                if (null != temp_DeviceRecord)
                {
                    foreach (DataCache.Temp_DeviceRecord.Record record in temp_DeviceRecord.records)
                    {
                        if (record.id == id)
                        {
                            DataCache.Temp_Materiels temp_Materiels = m_dataCache.GetTempValue<DataCache.Temp_Materiels>();
                            if (null == temp_Materiels) temp_Materiels = new DataCache.Temp_Materiels { models = new List<DataCache.Temp_Materiels.MaterielModelTag>() };
                            return ChangeData(temp_Materiels, record);
                        }
                    }
                }
            }
            return null;
        }
        /// <summary>
        /// Local search filters cached orders and pages them in memory; remote search sends key,
        /// status (0 when null), the only-self flag and paging to the server and converts its page.
        /// Both resolve radar and image ids against the local device cache, so records not cached
        /// come back null.
        /// </summary>
        public SearchResult<OrderInfo> SearchOrder(bool isLocal, bool isOnlySelf, string key, int? status, int index, int page, out string error)
        {
            if (isLocal)
            {
                error = "";
                DataCache.Temp_LocalOrders temp_LocalOrders = m_dataCache.GetTempValue<DataCache.Temp_LocalOrders>();
                if (null == temp_LocalOrders) temp_LocalOrders = new DataCache.Temp_LocalOrders { idMax = 0, orders = new List<DataCache.Temp_LocalOrders.OrderInfo>() };
                SearchResult<OrderInfo> result = new SearchResult<OrderInfo> { index = index, page = page, totalPage = 0, result = new List<OrderInfo>() };
                List<OrderInfo> all = new List<OrderInfo>();

                foreach (DataCache.Temp_LocalOrders.OrderInfo info in temp_LocalOrders.orders)
                {
                    // A status of 0 or below, like null, turns the status filter off.
                    if (status.HasValue && status.Value > 0 && info.status != status.Value)
                    {
                        continue;
                    }
                    // A key matches when it equals the order number or user, or occurs inside the
                    // car model or search key; a blank key matches all.
                    if (!string.IsNullOrWhiteSpace(key) && info.orderNum != key && info.user != key && info.carModel.IndexOf(key) < 0 && (info.searchKey == null || info.searchKey.IndexOf(key) < 0))
                    {
                        continue;
                    } 
                    OrderInfo item = new OrderInfo();
                    item.id = info.id;
                    item.searchKey = info.searchKey;
                    item.carModel = info.carModel;
                    item.orderNum = info.orderNum;
                    item.radar = FindDeviceRecord(info.radarID);
                    item.radarInfo = info.radarInfo;
                    item.image = FindDeviceRecord(info.imageID);
                    item.imageInfo = info.imageInfo;
                    item.commInfo = info.commInfo;
                    item.status = info.status;
                    item.remarks = info.remarks;
                    item.user = info.user;
                    item.update = info.update;
                    item.create = info.create;
                    all.Add(item);
                }
                // Example: 12 matches, page 5, index 3: totalPage is 11/5+1 = 3 and the loop
                // copies positions 10 and 11. index is 1-based as in the remote search.
                result.totalPage = all.Count == 0 ? 1 : ((all.Count - 1) / page + 1);
                int to = index * page;
                for (int i = (index-1) * page; i < to; i++)
                {
                    if (i >= all.Count) break;
                    result.result.Add(all[i]);
                }
                return result;
            }

            error = "网络错误";
            SearchOrderEntity entity = new SearchOrderEntity()
            {
                key=key,
                status= status.HasValue ? status.Value : 0,
                onlyself = isOnlySelf,
                index = index ,
                page = page 
            };

            // isOnlySelf is sent only here; the local search does not use it.
            EntityReturn<SearchResult<SearchOrderBack>> ret = PostInterface<SearchResult<SearchOrderBack>>("/Manager/SearchOrder", entity);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    error = "";
                    SearchResult<SearchOrderBack> back = ret.result;
                    SearchResult<OrderInfo> result = new SearchResult<OrderInfo> { index = back.index, page = back.page, totalPage = back.totalPage, result = new List<OrderInfo>() };
                    foreach(SearchOrderBack item in back.result)
                    {
                        OrderInfo order = new OrderInfo();
                        order.id = item.id;
                        order.searchKey = item.searchKey;
                        order.carModel = item.carModel;
                        order.orderNum = item.orderNum;
                        order.radar = FindDeviceRecord(item.radarID);
                        order.radarInfo = item.radarInfo;
                        order.image = FindDeviceRecord(item.imageID);
                        order.imageInfo = item.imageInfo;
                        order.commInfo = item.commInfo;
                        order.status = item.status;
                        order.remarks = item.remarks;
                        order.user = item.user;
                        order.update = item.update;
                        order.create = item.create;
                        result.result.Add(order);
                    }
                    return result;
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }
        #endregion

        #region 质检管理
        /// <summary>
        /// Posts a QA card built from the arguments under the server's short field names; nothing
        /// is cached, and error becomes empty text on success.
        /// </summary>
        public bool AddQACard(string productID, string hardVersion, string softVersion, string radarBefore, string radarAfter, string lookBefore, string lookRight, string lookLeft, string carBrand, string carModel, string carYear, string carColor, string carNum, string userName, string userSex, string userPhone, string userAddress, string extInfo, string remarks, out string error)
        {
            error = "网络错误";
            AddQACardEntity info = new AddQACardEntity()
            {
                pid = productID,
                hv = hardVersion,
                sv = softVersion,
                rb = radarBefore,
                ra = radarAfter,
                lb = lookBefore,
                lr = lookRight,
                ll = lookLeft,
                cb = carBrand,
                cm = carModel,
                cy = carYear,
                cc = carColor,
                cn = carNum,
                un = userName,
                us = userSex,
                up = userPhone,
                ua = userAddress,
                ext = extInfo,
                remarks = remarks
            };
            EntityReturn<string> ret = PostInterface<string>("/Manager/AddQACard", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    error = "";
                    return true;
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return false;
        }
        /// <summary>
        /// Deletes a QA card by id on the server; no local state changes.
        /// </summary>
        public bool DeleteQACard(int id, out string error)
        {
            error = "网络错误";
            DeleteQACardEntity info = new DeleteQACardEntity { id = id };

            EntityReturn<string> ret = PostInterface<string>("/Manager/DeleteQACard", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    error = "";
                    return true;
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return false;
        }
        /// <summary>
        /// Fetches one page of QA cards from the server and returns its index, page, total and
        /// items in a new SearchResult.
        /// </summary>
        public SearchResult<QACardInfo> GetQACardInfo(int index, int page, out string error)
        {
            error = "网络错误";
            GetQACardInfoEntity info = new GetQACardInfoEntity() {index = index ,page = page };

            EntityReturn<SearchResult<QACardInfo>> ret = PostInterface<SearchResult<QACardInfo>>("/Manager/GetQACardInfo", info);
            if (ret != null)
            {
                if (ret.status == 0)
                {
                    error = "";
                    SearchResult<QACardInfo> back = ret.result;
                    return new SearchResult<QACardInfo>() { index = back.index, page = back.page , totalPage = back.totalPage , result = back.result };
                }
                else
                {
                    error = ret.errorMsg;
                }
            }
            return null;
        }
        #endregion


        /// <summary>
        /// Imports device records from a workbook: each entry from ImportExcel becomes one
        /// ImportDeviceRecord request whose type is radar or image by isRadar. The first
        /// ProductParams supplies the record fields, while the name/number pairs of all of them are
        /// merged by AddDic and sent as JSON in materiels.
        /// </summary>
        public void ImportDeviceRecordExcel(string fileName, bool isRadar, bool isDoubleLine)
        {
            ImportExcel(fileName, isDoubleLine, (info) => {

                Dictionary<string, string[]> param = new Dictionary<string, string[]>();
                AddDic(ref param, info);

                ImportDeviceRecordEntity entity = new ImportDeviceRecordEntity();
                entity.type = (int)(isRadar ? DeviceRecord.DeviceType.radar : DeviceRecord.DeviceType.image);
                // info[0] must exist; an empty entry throws here.
                entity.device = info[0].DeviceName;
                entity.series = info[0].CarSeries;
                entity.s_name = info[0].CarSeriesName;
                entity.model = info[0].CarModel;
                entity.m_name = info[0].CarModelName;
                entity.soft = info[0].SoftNum;
                entity.display = info[0].Display;
                entity.voice = info[0].Voice;
                entity.product = info[0].Product;
                entity.drawing = info[0].Drawing;
                entity.remarks = info[0].Remarks;
                entity.materiels = Comm.ObjectToJson(param);

                EntityReturn<string> ret = PostInterface<string>("/Manager/ImportDeviceRecord", entity);
                if (ret != null)
                {
                    if (ret.status == 0)
                    {
                        // Null tells ImportExcel the upload succeeded; any text is logged as that
                        // entry's failure.
                        return null;
                    }
                    return ret.errorMsg;
                }
                else
                {
                    return "网络错误";
                }
            });
        }
        #endregion

    }
}
