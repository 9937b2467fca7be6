/*
 * Drives the DataManager singleton end to end: it deletes the local database, starts a stub server
 * given admin credentials, records the manager's events, then runs Manager.Init on its own STA
 * message-loop thread. Tests trigger re-login through Resync or SignInAs, which queue credentials
 * for Login and poll DataChanged until it rises.
 */
using DataCenterPlug.Stubs;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace DataCenterPlug.Tests
{
    /// <summary>
    /// 像宿主程序一样启动 DataManager：替身服务器、STA线程上的主窗体、登录回调（从不返回null）
    /// </summary>
    public class HostFixture : IDisposable
    {
        public readonly StubServer Server;
        public readonly Queue<LoginAccountInfo> NextLogins = new Queue<LoginAccountInfo>();
        public readonly List<string> Titles = new List<string>();
        public readonly List<LoginStatus> Statuses = new List<LoginStatus>();
        public readonly List<string> Logs = new List<string>();
        public int DataChanged;

        public DataManager Manager { get { return DataManager.Instance; } }

        public HostFixture()
        {
            // Deleting the database beside the assembly gives each fixture an empty local store;
            // File.Delete does nothing when the file is absent.
            File.Delete(Path.Combine(Path.GetDirectoryName(typeof(DataManager).Assembly.Location), "DataCenterPlug.db"));
            Server = new StubServer(ConfigurationManager.AppSettings["ServerPath"] + "/", "admin", "123456");
            Server.Start();
            Manager.EventAppendLog += (log) => { lock (Logs) Logs.Add(log); };
            Manager.EventLoginStatusChanged += (status) => { lock (Statuses) Statuses.Add(status); };
            // Incremented atomically because events may arrive on other threads; WaitFor and
            // Resync read it to detect finished syncs.
            Manager.EventDataChanged += () => Interlocked.Increment(ref DataChanged);
            Thread ui = new Thread(() =>
            {
                Form form = new Form();
                Manager.Init(Login, form);
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.IsBackground = true;
            ui.Start();
            // Construction blocks until the first sync raises EventDataChanged.
            WaitFor(() => DataChanged > 0);
        }

        LoginAccountInfo Login(string title)
        {
            lock (Titles) Titles.Add(title);
            // Each queued credential is used once; with the queue empty it falls back to admin.
            return NextLogins.Count > 0 ? NextLogins.Dequeue() : new LoginAccountInfo { account = "admin", password = "123456" };
        }

        /// <summary>
        /// 执行会导致重新登录的操作，等到重新同步结束
        /// </summary>
        public void Resync(Action action)
        {
            int before = DataChanged;
            action();
            // Only increments after the captured count satisfy the wait, so earlier syncs don't
            // count.
            WaitFor(() => DataChanged > before);
        }

        public void SignInAs(string account, string password)
        {
            NextLogins.Enqueue(new LoginAccountInfo { account = account, password = password });
            Resync(Manager.LoginOut);
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                // Polls every 50 ms and fails the test after 30 seconds.
                Assert.True(watch.ElapsedMilliseconds < 30000, "等待超时");
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }
}
