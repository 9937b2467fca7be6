/*
 * Runs DataManager against a live server through one shared HostFixture and checks what comes
 * back: the records returned by each call, the error strings written to the shared `error` field,
 * and the sign-in titles, statuses and log lines the fixture collected from the manager's
 * callbacks. Data stays on the server and in the cache between tests. The helpers therefore give
 * each device, group, account and file root a unique name, and the tests count changes relative to
 * a "before" value instead of expecting an empty store.
 */
using NPOI.XSSF.UserModel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace DataCenterPlug.Tests
{
    public class DataManagerTests : IClassFixture<HostFixture>
    {
        /// <summary>
        /// xUnit creates one HostFixture for the whole class, so every test here uses the same
        /// signed-in manager and the same server data.
        /// </summary>
        readonly HostFixture F;
        /// <summary>
        /// Out target for every manager call's error message. Tests read it straight after the call
        /// whose failure they are checking.
        /// </summary>
        string error;

        public DataManagerTests(HostFixture fixture)
        {
            F = fixture;
        }

        #region 辅助方法
        /// <summary>
        /// Appends the first 8 hex digits of a new GUID, so Unique("组") gives a name such as "组"
        /// plus eight characters, different on each call.
        /// </summary>
        static string Unique(string prefix)
        {
            return prefix + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        /// <summary>
        /// Creates a fresh group, then one item in it named "主机" with a unique number, cost 1.5 and
        /// quantity 2, and returns the item's id. Errors are ignored here, so a failed call shows
        /// up later in the caller's assertions.
        /// </summary>
        int NewItem()
        {
            int modelID, itemID;
            F.Manager.ChangeModel(null, Unique("组"), null, 0, out modelID, out error);
            F.Manager.ChangeItem(null, modelID, "主机", Unique("H"), 1.5, 2, null, out itemID, out error);
            return itemID;
        }

        static DeviceRecord Record(string device, string series, string model, DeviceRecord.DeviceType type, params int[] items)
        {
            // Each car number is its display name with "n" in front, so series "S1" gets number
            // "nS1". The filter test relies on this when it expects the series filter { number =
            // "nS1", name = "S1" }. Materiels carry only item ids.
            return new DeviceRecord { type = type, deviceName = device, carSeries = "n" + series, carSeriesName = series, carModel = "n" + model, carModelName = model, materiels = items.Select(i => new DeviceItems { itemID = i }).ToList() };
        }

        /// <summary>
        /// 含 x.txt 和 d/y.txt 的临时目录
        /// </summary>
        static string NewDir()
        {
            // The "d" subfolder is created before y.txt is written into it. Import tests expect
            // x.txt at the root and y.txt one group deeper.
            string dir = Path.Combine(Path.GetTempPath(), Unique("dir"));
            Directory.CreateDirectory(Path.Combine(dir, "d"));
            File.WriteAllText(Path.Combine(dir, "x.txt"), "x");
            File.WriteAllText(Path.Combine(dir, "d", "y.txt"), "y");
            return dir;
        }

        /// <summary>
        /// Row 0 holds only the header cell. Input row r is written to sheet row r + 1, one cell
        /// per string.
        /// </summary>
        static string WriteExcel(params string[][] rows)
        {
            XSSFWorkbook workbook = new XSSFWorkbook();
            NPOI.SS.UserModel.ISheet sheet = workbook.CreateSheet();
            sheet.CreateRow(0).CreateCell(0).SetCellValue("设备名称");
            for (int r = 0; r < rows.Length; r++)
            {
                NPOI.SS.UserModel.IRow row = sheet.CreateRow(r + 1);
                for (int c = 0; c < rows[r].Length; c++)
                {
                    row.CreateCell(c).SetCellValue(rows[r][c]);
                }
            }
            string file = Path.Combine(Path.GetTempPath(), Unique("excel") + ".xlsx");
            using (FileStream stream = File.Create(file))
            {
                workbook.Write(stream);
            }
            return file;
        }

        static string[] ExcelRow(string device, string host, string hostNum, string probe, string probeNum)
        {
            // 17 cells: the device name first, the host name and number in cells 11–12, the probe
            // name and number in cells 13–14, and two empty cells at the end. The import test
            // expects cell 2 ("系") to come back as the record's car series name.
            return new[] { device, "1", "系", "2", "型", "V1", "屏", "声", "品", "图", "备注", host, hostNum, probe, probeNum, "", "" };
        }
        #endregion

        [Fact]
        public void Init_SignsInThroughTheCallback_ThenSyncs()
        {
            // Entry 0 of each fixture list is the first thing recorded: the first status must
            // already be signed in and online as admin, and the first title passed to the callback
            // is the plain prompt.
            LoginStatus first = F.Statuses[0];
            Assert.True(first.isLogin && first.isOnLine);
            Assert.Equal("admin", first.name);
            Assert.Equal("请输入账号密码", F.Titles[0]);
            Assert.Contains(F.Logs.ToArray(), l => l.Contains("更新数据结束"));
            LoginStatus status = F.Manager.GetLoginStatus();
            Assert.True(status.isLogin && status.isOnLine);
            Assert.Equal("admin", status.name);
        }

        [Fact]
        public void LoginOut_AsksTheCallbackAgain_AndARefusedPasswordIsAskedAgainWithTheServersMessage()
        {
            // Counts the titles first so that only the ones this sign-in adds are compared. A
            // refused password must produce a second prompt carrying the server's error message.
            int titles = F.Titles.Count;
            F.SignInAs("admin", "wrong");
            Assert.Equal(new[] { "请输入账号密码", "账号或密码错误" }, F.Titles.Skip(titles));
            Assert.Contains(F.Statuses.ToArray(), s => !s.isLogin);
            Assert.Contains(F.Logs.ToArray(), l => l.Contains("登录失败：账号或密码错误"));
            // A failed sign-in still leaves the manager online.
            Assert.True(F.Manager.GetLoginStatus().isOnLine);
        }

        [Fact]
        public void ClearDB_EmptiesTheCache_AndTheNextCallSignsInAgainAndResyncs()
        {
            byte[] datas = Encoding.UTF8.GetBytes("更新文件");
            string name = Unique("f");
            Assert.NotNull(F.Manager.AddUpdateFiles(name, "clear", datas, out error));
            F.Manager.SaveCustomInfo(1, "info");

            // ClearDB empties the cached update files, the saved custom infos and the materiel
            // data, which is why the group lookup by name returns null.
            Assert.True(F.Manager.ClearDB());
            Assert.Empty(F.Manager.GetUpdateFiles().files);
            Assert.Empty(F.Manager.GetSavedCustomInfos());
            Assert.Null(F.Manager.GetMaterielInfos("组"));

            // The first call after clearing goes through the fixture's Resync. Afterwards the
            // update file is listed again, but its data stays null until OpenUpdateFile downloads
            // it. After that download the list entry holds the bytes.
            F.Resync(() => Assert.Null(F.Manager.GetOtherFileInfos(out error)));
            Assert.Null(F.Manager.GetUpdateFiles().files.Single(f => f.name == name).datas);
            Assert.Equal(datas, F.Manager.OpenUpdateFile(name, "clear", out error));
            Assert.Equal(datas, F.Manager.GetUpdateFiles().files.Single(f => f.name == name).datas);
        }

        [Fact]
        public void ChangeModel_AddsAndModifiesGroupsInSortOrder_DeleteModelRemovesThem()
        {
            string name = Unique("组");
            int id;
            // A null id adds a new group and returns its id through the out parameter. Passing
            // that id back in modifies the group.
            MaterielRecord record = F.Manager.ChangeModel(null, name, "备注", 5, out id, out error);
            Assert.Contains(record.models, m => m.id == id && m.name == name);
            record = F.Manager.ChangeModel(id, name + "改", null, -1, out id, out error);
            // The group was re-sorted to -1, and the test expects it first among the models.
            Assert.Equal(id, record.models[0].id);
            MaterielRecord.MaterielModelRecord model = F.Manager.GetMaterielInfos(name + "改").models.Single();
            // A null remark on modify leaves the earlier remark in place, and the old name no
            // longer finds the group.
            Assert.Equal("备注", model.remarks);
            Assert.Null(F.Manager.GetMaterielInfos(name));

            Assert.DoesNotContain(F.Manager.DeleteModel(id, out error).models, m => m.id == id);
            // Deleting an id that is already gone returns null and sets the not-found message.
            Assert.Null(F.Manager.DeleteModel(id, out error));
            Assert.Equal("数据不存在", error);
        }

        [Fact]
        public void ChangeItem_AddsAndModifiesItems_GetChildUserExtShowsTheChildsQuantities()
        {
            int modelID, itemID, childID;
            F.Manager.ChangeModel(null, Unique("组"), null, 0, out modelID, out error);
            MaterielRecord record = F.Manager.ChangeItem(null, modelID, "探头", "P-1", 2.5, 5, null, out itemID, out error);
            Assert.Equal(modelID, record.items[itemID].model.id);
            record = F.Manager.ChangeItem(itemID, modelID, "探头B", "P-2", 3, 6, "改", out itemID, out error);
            MaterielRecord.MaterielItemRecord item = record.items[itemID];
            // The modify call changes the name, number, cost and quantity together. Cost 3 comes
            // back as the double 3.0.
            Assert.Equal(new object[] { "探头B", "P-2", 3.0, 6 }, new object[] { item.name, item.number, item.cost, item.quantity });

            string account = Unique("c");
            F.Manager.AddAccount(0, "子", account, "pw", null, null, out childID, out error);
            // Signed in as the child, the same item is given quantity 9. Back as admin, admin's
            // own quantity stays 6 while the child's view shows 9, so quantities are kept per
            // account.
            F.SignInAs(account, "pw");
            F.Manager.ChangeItem(itemID, modelID, "探头B", "P-2", 3, 9, "改", out itemID, out error);
            F.SignInAs("admin", "123456");
            Assert.Equal(6, F.Manager.GetMaterielInfos().items[itemID].quantity);
            Assert.Equal(9, F.Manager.GetChildUserExt(childID, modelID, out error).items[itemID].quantity);
            // An unknown account id gives null.
            Assert.Null(F.Manager.GetChildUserExt(-1, modelID, out error));

            Assert.DoesNotContain(itemID, F.Manager.DeleteItem(itemID, out error).items.Keys);
        }

        [Fact]
        public void Accounts_AddModifyDelete_AndAChildsChildIsListedUnderIt()
        {
            int childID, grandID;
            string account = Unique("a");
            ChildAccountInfo info = F.Manager.AddAccount(1, "子", account, "pw", "ext", "r", out childID, out error);
            Assert.Equal(ChildAccountInfo.AccountStatus.normal, info.all[childID].status);
            // A second account with the same login name is refused with the "already exists"
            // message and returns null.
            Assert.Null(F.Manager.AddAccount(1, "重复", account, "pw", null, null, out grandID, out error));
            Assert.Equal("账号已存在", error);

            // The grandchild is added while signed in as the child, so it becomes the child's
            // descendant. The test then signs back in as admin to rename the child.
            F.SignInAs(account, "pw");
            F.Manager.AddAccount(2, "孙", account + "g", "pw", null, null, out grandID, out error);
            F.SignInAs("admin", "123456");
            info = F.Manager.ModifyAccount(childID, "子改", null, null, null, null, out error);
            // After the rename, the grandchild's parent entry shows the new name, and the child's
            // only listed child is the grandchild.
            Assert.Equal("子改", info.all[grandID].parent.name);
            Assert.Equal(grandID, info.directs.Single(a => a.id == childID).childs.Single().id);

            info = F.Manager.DeleteAccount(childID, out error);
            // Deleting the child removes its whole subtree, and a repeated delete returns null.
            Assert.False(info.all.ContainsKey(childID) || info.all.ContainsKey(grandID));
            Assert.Null(F.Manager.DeleteAccount(childID, out error));
        }

        [Fact]
        public void DeviceRecords_AddModifyDelete_WithTheirMateriels()
        {
            int item1 = NewItem(), item2 = NewItem();
            string device = Unique("R");
            DeviceRecord added = F.Manager.AddDeviceRecord(Record(device, "S1", "M1", DeviceRecord.DeviceType.radar, item1), out error);
            // Materiels in the returned record have their item names filled in from the group
            // data.
            Assert.Equal("主机", added.materiels.Single(m => m.itemID == item1).itemName);

            // Modifying replaces the full materiel list, here with both items, and also switches
            // the type and the car series.
            DeviceRecord modified = F.Manager.ModifyDeviceRecord(added.id, Record(device, "S2", "M2", DeviceRecord.DeviceType.image, item1, item2), out error);
            Assert.Equal(new[] { item1, item2 }, modified.materiels.Select(m => m.itemID).OrderBy(i => i));
            Assert.Equal("S2", F.Manager.SearchDeviceRecord(1, 10, DeviceRecord.DeviceType.image, device, null, null).result.Single().carSeriesName);

            Assert.True(F.Manager.DeleteDeviceRecord(added.id, out error));
            // After the delete, the device name no longer finds anything, and a second delete
            // returns false.
            Assert.Empty(F.Manager.SearchDeviceRecord(1, 10, 0, device, null, null).result);
            Assert.False(F.Manager.DeleteDeviceRecord(added.id, out error));
        }

        [Fact]
        public void RecordFilters_ListDistinctValues_AndSearchPagesAndFiltersByItem()
        {
            int item = NewItem();
            string radar = Unique("D"), image = Unique("I");
            F.Manager.AddDeviceRecord(Record(radar, "S1", "M1", DeviceRecord.DeviceType.radar, item), out error);
            F.Manager.AddDeviceRecord(Record(radar, "S1", "M2", DeviceRecord.DeviceType.radar), out error);
            F.Manager.AddDeviceRecord(Record(image, "S2", "M3", DeviceRecord.DeviceType.image), out error);

            // Only the radar records' device name is listed for the first argument 1. The image
            // name shows up when series "S2" and model "M3" are passed with 2.
            Assert.Contains(radar, F.Manager.GetRecordDeviceNames(1));
            Assert.DoesNotContain(image, F.Manager.GetRecordDeviceNames(1));
            Assert.Contains(image, F.Manager.GetRecordDeviceNames(2, "S2", "M3"));
            RecordFilter series = new RecordFilter { number = "nS1", name = "S1" };
            Assert.Equal(new[] { series }, F.Manager.GetDeviceRecordSeries(radar));
            // Both radar records share series S1, so filtering by it yields two models.
            Assert.Equal(2, F.Manager.GetDeviceRecordModels(radar, series).Count);
            Assert.Contains("S2", F.Manager.GetDeviceRecordSeries());
            Assert.Contains("M3", F.Manager.GetDeviceRecordModels("S2"));

            // Page 2 with page size 1: the two S1 radar records give totalPage 2, and the test
            // expects M2 on that page.
            SearchResult<DeviceRecord> page = F.Manager.SearchDeviceRecord(2, 1, 1, radar, series, null);
            Assert.Equal(2, page.totalPage);
            Assert.Equal("M2", page.result.Single().carModelName);
            // The trailing item id narrows the search to records holding that item, which leaves
            // only the M1 record.
            Assert.Equal("M1", F.Manager.SearchDeviceRecord(1, 10, DeviceRecord.DeviceType.radar, radar, "S1", null, item).result.Single().carModelName);
        }

        [Fact]
        public void ImportDeviceRecordExcel_UploadsEachRecord_FromSingleAndDoubleLines()
        {
            string single = Unique("E"), twoLines = Unique("E");
            // One workbook has a device on a single row. The other continues its device on a
            // second row whose device cell is empty and which adds the probe. A missing file is
            // expected to add a "load excel failed" log line instead of throwing.
            F.Manager.ImportDeviceRecordExcel(WriteExcel(ExcelRow(single, "主机A", "H-1", "探头A", "P-1")), true, false);
            F.Manager.ImportDeviceRecordExcel(WriteExcel(ExcelRow(twoLines, "主机B", "H-2", "", ""), ExcelRow("", "", "", "探头C", "P-3")), false, true);
            F.Manager.ImportDeviceRecordExcel(Path.Combine(Path.GetTempPath(), Unique("none") + ".xlsx"), true, false);
            Assert.Contains(F.Logs.ToArray(), l => l.Contains("加载excel失败"));

            // The uploads are checked only after signing out and resyncing through the fixture, so
            // the records are read back from the server.
            F.Resync(F.Manager.LoginOut);
            DeviceRecord record = F.Manager.SearchDeviceRecord(1, 10, DeviceRecord.DeviceType.radar, single, null, null).result.Single();
            // Each materiel is rendered as group:item:number. The host and probe columns became
            // items under the groups "主机" and "探头".
            Assert.Equal(new[] { "主机:主机A:H-1", "探头:探头A:P-1" }, record.materiels.Select(m => m.modelName + ":" + m.itemName + ":" + m.itemNumber).OrderBy(s => s));
            record = F.Manager.SearchDeviceRecord(1, 10, DeviceRecord.DeviceType.image, twoLines, null, null).result.Single();
            Assert.Equal(new[] { "H-2", "P-3" }, record.materiels.Select(m => m.itemNumber).OrderBy(s => s));
            Assert.Equal("系", record.carSeriesName);
        }

        [Fact]
        public void SavedRecordSets_AreKeptOnce_AndSavedCustomInfosCanBeDeleted()
        {
            int a = F.Manager.AddDeviceRecord(Record(Unique("S"), "S", "M", DeviceRecord.DeviceType.radar), out error).id;
            int b = F.Manager.AddDeviceRecord(Record(Unique("S"), "S", "M", DeviceRecord.DeviceType.radar), out error).id;
            int before = F.Manager.GetSavedDeviceRecords().Count;
            // Saving the same two ids in either order keeps a single set, so the count rises by
            // exactly one.
            F.Manager.SaveDeviceRecord(a, b);
            F.Manager.SaveDeviceRecord(b, a);
            List<List<DeviceRecord>> saved = F.Manager.GetSavedDeviceRecords();
            Assert.Equal(before + 1, saved.Count);
            Assert.Equal(new[] { a, b }, saved.Last().Select(r => r.id).OrderBy(i => i));
            // A saved set is deleted by its index in the list, here the last one.
            F.Manager.DeleteSaveDeviceRecord(saved.Count - 1);
            Assert.Equal(before, F.Manager.GetSavedDeviceRecords().Count);

            F.Manager.SaveCustomInfo(3, "常用");
            CustomSaveInfo info = F.Manager.GetSavedCustomInfos().Last();
            // The custom info comes back with the same type and text it was saved with.
            Assert.Equal(new object[] { 3, "常用" }, new object[] { info.type, info.info });
            F.Manager.DeleteSavedCustomInfo(info.id);
            Assert.DoesNotContain(F.Manager.GetSavedCustomInfos(), i => i.id == info.id);
        }

        [Fact]
        public void UpdateFiles_AddReplaceImportIntoGroups_AndDeleteAGroup()
        {
            string root = Unique("u");
            // A group path with "/" becomes nested groups: the root group has one subgroup holding
            // the file, and that subgroup's parent is the same Group instance.
            FileInfos infos = F.Manager.AddUpdateFiles("a.bin", root + "/sub", new byte[] { 1, 2 }, out error);
            FileInfos.Group group = infos.groups.Single(g => g.group == root);
            Assert.Equal("a.bin", group.subGroups.Single().files.Single().name);
            Assert.Same(group, group.subGroups[0].parent);
            // The name and group match without regard to case, so uploading "A.BIN" under "SUB"
            // replaces the bytes of a.bin.
            F.Manager.AddUpdateFiles("A.BIN", root + "/SUB", new byte[] { 3 }, out error);
            Assert.Equal(new byte[] { 3 }, F.Manager.OpenUpdateFile("a.bin", root + "/sub", out error));

            F.Manager.ImportUpdateFiles(root + "/imp", NewDir());
            // Importing a directory keeps its subfolders as subgroups, so d/y.txt lands in group
            // root/imp/d.
            Assert.Equal(new byte[] { (byte)'y' }, F.Manager.OpenUpdateFile("y.txt", root + "/imp/d", out error));
            // A null name deletes the whole group together with its subgroups, leaving only
            // root/sub under this root.
            infos = F.Manager.DeleteUpdateFile(null, root + "/imp", out error);
            Assert.Equal(new[] { root + "/sub" }, infos.files.Where(f => f.group.StartsWith(root)).Select(f => f.group));

            Assert.Null(F.Manager.OpenUpdateFile("none", root, out error));
            Assert.Equal("名称 或者 分组 错误， 未找到下载文件", error);
            // An empty byte array is refused with the data-error message.
            Assert.Null(F.Manager.AddUpdateFiles("e", root, new byte[0], out error));
            Assert.Equal("数据错误", error);
        }

        [Fact]
        public void OtherFiles_AddImportListFetchAndDelete()
        {
            string root = Unique("o");
            byte[] datas = Encoding.UTF8.GetBytes("其它文件");
            Assert.True(F.Manager.AddOtherFile("a.txt", root, datas, out error));
            F.Manager.ImportOtherFiles(root + "/imp", NewDir());
            FileInfos.Group group = F.Manager.GetOtherFileInfos(out error).groups.Single(g => g.group == root);
            // The root holds a.txt directly. Its one subgroup, imp, holds x.txt, and imp's
            // subgroup d holds y.txt.
            Assert.Equal("y.txt", group.subGroups.Single().subGroups.Single().files.Single().name);
            // The file is fetched straight from its public URL, without going through the
            // manager's cache.
            Assert.Equal(datas, new WebClient().DownloadData(DataManager.GetOtherFileUrl(group.files.Single())));

            Assert.True(F.Manager.DeleteOtherFile(group.files.Single(), out error));
            // Deleting a Group removes everything under it, after which no file of this root is
            // listed.
            Assert.True(F.Manager.DeleteOtherFile(group.subGroups.Single(), out error));
            Assert.DoesNotContain(F.Manager.GetOtherFileInfos(out error).files, f => f.group.StartsWith(root));
            Assert.False(F.Manager.DeleteOtherFile(group.files.Single(), out error));
            // Null data is refused with the data-error message.
            Assert.False(F.Manager.AddOtherFile("e", root, null, out error));
            Assert.Equal("数据错误", error);
        }

        [Fact]
        public void LocalOrders_CreateModifyAndSearchByKeyStatusAndPage()
        {
            string car = Unique("车");
            for (int i = 0; i < 3; i++)
            {
                // The first argument true selects the local order store. Three orders are created
                // with search keys k0, k1 and k2 under one unique car.
                Assert.True(F.Manager.CreateOrder(true, "k" + i, car, 0, "r", 0, "i", "c", null, out error));
            }
            // Page 2 of size 2 over three orders holds one order, k0. The newest orders therefore
            // come first, and the oldest lands on the last page.
            SearchResult<OrderInfo> page = F.Manager.SearchOrder(true, false, car, null, 2, 2, out error);
            Assert.Equal(2, page.totalPage);
            OrderInfo order = page.result.Single();
            Assert.Equal("k0", order.searchKey);
            Assert.True(F.Manager.ModifyOrder(true, order.id, null, null, null, null, 2, "改", out error));
            // After modifying its status to 2, filtering by status 2 finds just this order.
            Assert.Equal(order.id, F.Manager.SearchOrder(true, false, car, 2, 1, 10, out error).result.Single().id);
        }

        [Fact]
        public void OnlineOrders_CreateModifyAndSearch_WithTheirDeviceRecords()
        {
            DeviceRecord radar = F.Manager.AddDeviceRecord(Record(Unique("O"), "S", "M", DeviceRecord.DeviceType.radar), out error);
            string car = Unique("车");
            for (int i = 0; i < 3; i++)
            {
                Assert.True(F.Manager.CreateOrder(false, "k" + i, car, radar.id, "r", 0, "i", "c", null, out error));
            }
            // Only part of the car name is used as the key, and all three online orders are still
            // found. Each comes back with the admin user and its radar record resolved.
            SearchResult<OrderInfo> page = F.Manager.SearchOrder(false, true, car.Substring(1), null, 2, 2, out error);
            Assert.Equal(2, page.totalPage);
            OrderInfo order = page.result.Single();
            Assert.Equal(new object[] { "k0", "admin", radar.deviceName }, new object[] { order.searchKey, order.user, order.radar.deviceName });

            Assert.True(F.Manager.ModifyOrder(false, order.id, null, null, null, null, 2, "改", out error));
            // The order number alone also works as the search key.
            Assert.Equal(order.id, F.Manager.SearchOrder(false, false, order.orderNum, 2, 1, 10, out error).result.Single().id);
            // An unknown order id fails with the not-found message.
            Assert.False(F.Manager.ModifyOrder(false, -1, null, null, null, null, 2, null, out error));
            Assert.Equal("数据不存在", error);
        }

        [Fact]
        public void QACards_AddListAndDelete()
        {
            string product = Unique("P");
            Assert.True(F.Manager.AddQACard(product, "hv", "sv", "rb", "ra", "lb", "lr", "ll", "cb", "cm", "cy", "cc", "cn", "un", "us", "up", "ua", "ext", "备注", out error));
            // Page 1 of size 1 holds only the newest card, which is the one just added.
            QACardInfo card = F.Manager.GetQACardInfo(1, 1, out error).result.Single();
            Assert.Equal(new[] { product, "hv", "ua", "备注" }, new[] { card.productID, card.hardVersion, card.userAddress, card.remarks });
            Assert.True(F.Manager.DeleteQACard(card.id, out error));
            // A second delete of the same card returns false.
            Assert.False(F.Manager.DeleteQACard(card.id, out error));
        }
    }
}
