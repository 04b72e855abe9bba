using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BrateLix {
    internal static class Program {
        public static string Version { get { return "1.4.0"; } }
        // DEBUG 仅开发用，正式版永远是 Release（不开 F12）
        public static bool Debug {
#if DEBUG
            get { return true; }
#else
            get { return false; }
#endif
        }

        [DllImport("user32.dll")] static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [STAThread]
        static void Main(string[] args) {
            // 自检模式：以 `BrateLix.exe --selftest <结果文件>` 唤起，离屏加载 ERP，结果写入文件后退出
            if (args.Length == 2 && args[0] == "--selftest") {
                Application.EnableVisualStyles();
                Application.Run(new MainForm(args[1]));
                return;
            }
            bool trayOnly = args.Length >= 1 && Array.IndexOf(args, "--tray") >= 0;
            bool created;
            using (var mutex = new Mutex(true, "BrateLix-SingleInstance", out created)) {
                if (!created) {                          // 已在运行 → 把它唤到前台
                    PostMessage((IntPtr)0xFFFF, MainForm.ShowMsg, IntPtr.Zero, IntPtr.Zero);
                    return;
                }
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm(null, trayOnly));
            }
        }
    }
}
