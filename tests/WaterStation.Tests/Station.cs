using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using DBUtility;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WaterStation.Tests
{
    /// <summary>
    /// 测试环境：每个测试一个新数据库、新单例，并按需启动 stubs/ 中的设备替身
    /// </summary>
    public class Station : IDisposable
    {
        public readonly string Dir;
        private readonly List<Process> standIns = new List<Process>();
        private readonly List<string> lines = new List<string>();

        public Station()
        {
            // Eight hex characters of a new GUID keep the folders of successive tests apart.
            this.Dir = Path.Combine(Path.GetTempPath(), "ws-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(this.Dir);
            // The connection string is static, so every later DbHelperSQL call in this test goes
            // to this new file.
            DbHelperSQL.connectionString = "Data Source=" + Path.Combine(this.Dir, "station.db");
            // Setting the private static field to null makes the next GetInstance build a new
            // object against the new database; EnvirInforThread keeps its instance in a field
            // named instance rather than _instance.
            Reset(typeof(Business.WaterStationSystem), "_instance");
            Reset(typeof(Business.DeviceInfors.WaterSamplerDevice), "_instance");
            Reset(typeof(Business.DeviceInfors.EnvirInforThread), "instance");
            Reset(typeof(Business.DeviceInfors.PLC.FlowStepControl), "_instance");
            Reset(typeof(Business.DeviceInfors.PLC.MeasureFlowSet), "_instance");
            ((System.Collections.IDictionary)typeof(Business.NetClient.SocketThread)
                .GetField("_instanceMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        }

        private static void Reset(Type type, string field)
        {
            type.GetField(field, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>执行一条SQL（建测试数据）</summary>
        public void Sql(string sql)
        {
            DbHelperSQL.ExecuteSql(sql);
        }

        /// <summary>测试目录下的文件（伪终端链接、寄存器表等）</summary>
        public string File(string name)
        {
            return Path.Combine(this.Dir, name);
        }

        /// <summary>
        /// 启动设备替身 stubs/script，等它打印 ready
        /// </summary>
        public Process StandIn(string script, params string[] args)
        {
            string stubs = Path.Combine(Root(), "stubs");
            // The -u switch keeps Python output unbuffered, so the ready line arrives while the
            // stub keeps running.
            var info = new ProcessStartInfo("python3", "-u " + Path.Combine(stubs, script) + " " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
            };
            var ready = new ManualResetEvent(false);
            var process = Process.Start(info);
            // The handler is attached before BeginOutputReadLine starts the asynchronous reads, so
            // no line is lost.
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null) return;
                lock (this.lines) this.lines.Add(e.Data);
                if (e.Data.StartsWith("ready")) ready.Set();
            };
            process.BeginOutputReadLine();
            // The process is recorded before the wait, so Dispose still kills a stub that never
            // reports ready.
            this.standIns.Add(process);
            if (!ready.WaitOne(10000))
                throw new Exception("stand-in did not start: " + script);
            return process;
        }

        /// <summary>替身打印的行</summary>
        public List<string> Lines
        {
            // Returns a copy taken under the lock, so callers can enumerate it while stubs keep
            // writing.
            get { lock (this.lines) return new List<string>(this.lines); }
        }

        /// <summary>等待条件成立</summary>
        public static bool WaitFor(Func<bool> condition, int milliseconds = 10000)
        {
            var watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < milliseconds)
            {
                if (condition()) return true;
                Thread.Sleep(50);
            }
            // A final check after the deadline lets a condition that became true during the last
            // sleep still pass; with 0 milliseconds the condition is checked exactly once.
            return condition();
        }

        private static string Root()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends with a separator, and trimming it makes GetDirectoryName go up
            // one level instead of returning the same folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return dir;
        }

        public void Dispose()
        {
            foreach (var process in this.standIns)
            {
                // Errors are ignored, for example when a stub has already exited.
                try { process.Kill(); process.WaitForExit(2000); } catch { }
            }
        }
    }
}
