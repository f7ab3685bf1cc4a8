/*
 * Runs MainForm as the program would while keeping tests isolated. The constructor saves and
 * replaces config.json under Config.BaseDir, builds the form from Config.Load and installs Posted
 * as the thread's synchronization context, so async continuations wait in a queue. A 100 ms
 * WinForms timer closes every other open form, such as message boxes, after recording its title
 * and text. Open and Crop call private MainForm methods by reflection, then Until pumps messages
 * and runs the queued continuations until the form is idle. Dispose restores the previous config
 * file and deletes the temp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CropArchive;

namespace CropArchive.Tests
{
    // 像程序那样驱动主窗体：exe 旁边的 config.json（测完还原）；后台任务的续体排进本线程的队列，
    // 由 Until 在测试线程上跑完（mono 的 WindowsFormsSynchronizationContext 只投给第一个用它的线程，
    // xunit 的测试却不总在同一线程）；弹出的消息框记下标题和正文再关掉
    sealed class FormRun : IDisposable
    {
        /// <summary>
        /// Covers private and static members as well, because the members reached by reflection are
        /// mostly private.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "formrun_" + Guid.NewGuid().ToString("N"));
        public readonly Config Cfg;
        public readonly MainForm Form;
        public readonly List<string> Titles = new List<string>(), Texts = new List<string>();
        /// <summary>
        /// _oldCfg holds the previous file content, or null when there was no config.json.
        /// </summary>
        readonly string _cfgPath = Path.Combine(Config.BaseDir, "config.json"), _oldCfg;
        /// <summary>
        /// A WinForms timer ticks only while messages are pumped; a modal message box runs its own
        /// loop, so the tick fires inside it and closes it, letting the caller return.
        /// </summary>
        readonly System.Windows.Forms.Timer _closer = new System.Windows.Forms.Timer();
        readonly Posted _posted = new Posted();

        // cfgJson：先写进 config.json 再像 Program.Main 那样 Config.Load()；null 就是空配置加测试输出目录
        public FormRun(string cfgJson = null)
        {
            // Read before anything is written, so Dispose can put the original back.
            _oldCfg = File.Exists(_cfgPath) ? File.ReadAllText(_cfgPath) : null;
            Directory.CreateDirectory(Dir);
            if (cfgJson != null) File.WriteAllText(_cfgPath, cfgJson);
            else if (File.Exists(_cfgPath)) File.Delete(_cfgPath);
            Cfg = Config.Load();
            // The output folder is set only in memory, so crop outputs land in this run's temp
            // folder.
            if (cfgJson == null) Cfg.OutputDir = Path.Combine(Dir, "out");
            Form = new MainForm(Cfg);
            // Set after the form exists, because creating the first control installs the WinForms
            // context and would replace this one.
            SynchronizationContext.SetSynchronizationContext(_posted);
            _closer.Interval = 100;
            _closer.Tick += delegate
            {
                var open = new List<Form>();
                // Copied first, because closing a form changes Application.OpenForms while it is
                // being enumerated.
                foreach (Form o in Application.OpenForms) if (o != Form) open.Add(o);
                foreach (Form o in open)
                {
                    Titles.Add(o.Text);
                    FieldInfo text = o.GetType().GetField("msgbox_text", Any);   // mono 的 MessageBoxForm 把正文放在这里
                    Texts.Add(text == null ? "" : (string)text.GetValue(o));
                    o.Close();
                }
            };
            _closer.Start();
        }

        /// <summary>
        /// Throws a NullReferenceException if no field has that name.
        /// </summary>
        public object Get(string field) { return typeof(MainForm).GetField(field, Any).GetValue(Form); }
        public T Get<T>(string field) { return (T)Get(field); }
        public object Call(string method, params object[] args) { return typeof(MainForm).GetMethod(method, Any).Invoke(Form, args); }

        // 跑界面消息，直到 done 为真（最多 20 秒）
        public void Until(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!done())
            {
                if (DateTime.Now > end) throw new TimeoutException();
                // DoEvents handles window messages and timer ticks; Run then executes
                // continuations posted since the last pass, and Sleep keeps the loop from
                // spinning.
                Application.DoEvents();
                _posted.Run();
                Thread.Sleep(10);
            }
        }

        // 打开 NC：LoadNc，等后台分析和续体跑完
        public void Open(string nc)
        {
            Call("LoadNc", nc);
            Until(() => !Get<bool>("_busy"));
            // One more pass lets UI updates made by the last continuation take effect.
            Application.DoEvents();
        }

        // 裁剪并生成 NC：StartCrop，等按钮恢复（续体跑完）
        public void Crop()
        {
            Call("StartCrop");
            // The button shows the in-progress caption while the crop runs.
            Until(() => Get<Button>("_btnCrop").Text != "正在裁剪…");
        }

        public void Dispose()
        {
            _closer.Dispose();
            Form.Dispose();
            if (_oldCfg == null) File.Delete(_cfgPath); else File.WriteAllText(_cfgPath, _oldCfg);
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    // 续体的队列：Post 只排队，Run 在调用它的线程上依次执行
    sealed class Posted : SynchronizationContext
    {
        readonly List<KeyValuePair<SendOrPostCallback, object>> _q = new List<KeyValuePair<SendOrPostCallback, object>>();

        /// <summary>
        /// Send is not overridden, so the base context still runs it at once on the calling thread.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { lock (_q) _q.Add(new KeyValuePair<SendOrPostCallback, object>(d, state)); }

        public void Run()
        {
            KeyValuePair<SendOrPostCallback, object>[] a;
            // A snapshot is taken under the lock and callbacks run outside it, so a callback that
            // posts again queues for the next Run instead of changing the list during the loop.
            lock (_q) { a = _q.ToArray(); _q.Clear(); }
            foreach (var p in a) p.Key(p.Value);
        }
    }
}
