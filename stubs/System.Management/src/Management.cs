// スタンドイン: Windows の WMI (System.Management) の代わり。
// Mono の System.Management は NotImplementedException を投げるため、ApLinkageManager.GetProcessId が
// 呼ぶ Win32_Process の一覧だけを、このマシンで今動いているプロセス (System.Diagnostics.Process) と
// /proc/<pid>/status・/etc/passwd から作る。
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace System.Management
{
    /// <summary>
    /// WMI オブジェクト（プロパティ名と値の組）
    /// </summary>
    public class ManagementBaseObject
    {
        /// <summary>
        /// プロパティ
        /// </summary>
        private readonly Dictionary<string, object> _Properties = new Dictionary<string, object>();

        /// <summary>
        /// プロパティ値（無い名前は null）
        /// </summary>
        public object this[string propertyName]
        {
            // A property name that was never set gives null in this stub, whereas the library's
            // indexer throws a ManagementException.
            get { return _Properties.TryGetValue(propertyName, out var value) ? value : null; }
            internal set { _Properties[propertyName] = value; }
        }
    }

    /// <summary>
    /// Win32_Process の 1 インスタンス
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        /// <summary>
        /// メソッド呼び出し（GetOwner のみ）
        /// </summary>
        /// <returns>GetOwner: User にプロセスの実ユーザー名</returns>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            // Only GetOwner is handled, and inParameters and options are ignored. Its result
            // carries just User, not the ReturnValue and Domain that WMI also returns.
            if (methodName != "GetOwner")
            {
                throw new NotSupportedException(methodName);
            }

            var result = new ManagementBaseObject();
            try
            {
                // Uid 行の最初の値が実ユーザー ID
                string uid = null;
                foreach (var line in File.ReadAllLines(string.Format("/proc/{0}/status", this["ProcessId"])))
                {
                    if (line.StartsWith("Uid:"))
                    {
                        uid = line.Split(new[] { '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries)[1];
                        break;
                    }
                }
                foreach (var line in File.ReadAllLines("/etc/passwd"))
                {
                    var fields = line.Split(':');
                    if (fields.Length > 2 && fields[2] == uid)
                    {
                        result["User"] = fields[0];
                        break;
                    }
                }
            }
            catch (IOException)
            {
                // プロセスが既に終了している場合、所有者は返さない
            }
            return result;
        }
    }

    /// <summary>
    /// WMI クラス（Win32_Process のみ）
    /// </summary>
    public class ManagementClass : IDisposable
    {
        private readonly string _ClassName;

        public ManagementClass(string path)
        {
            _ClassName = path;
        }

        /// <summary>
        /// 今動いているプロセスを 1 つずつ返す
        /// </summary>
        public ManagementObjectCollection GetInstances()
        {
            // Classes other than Win32_Process throw here, whereas WMI enumerates instances of any
            // class.
            if (_ClassName != "Win32_Process")
            {
                throw new NotSupportedException(_ClassName);
            }

            var list = new List<ManagementObject>();
            foreach (var process in Process.GetProcesses())
            {
                try
                {
                    var obj = new ManagementObject();
                    // Windows と同じく実行ファイル名で返す
                    obj["Name"] = process.ProcessName + ".exe";
                    obj["ProcessId"] = (uint)process.Id;
                    list.Add(obj);
                }
                catch (InvalidOperationException)
                {
                    // 一覧を取った後に終了したプロセス
                }
            }
            return new ManagementObjectCollection(list);
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// GetInstances の結果
    /// </summary>
    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> _Objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            _Objects = objects;
        }

        public IEnumerator GetEnumerator()
        {
            return _Objects.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
