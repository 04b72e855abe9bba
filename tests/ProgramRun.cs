/*
 * Gives each test a fresh temp directory and launches the app as a child process, with extra
 * environment variables passed as name/value pairs. SelfTest runs --selftest and reads back the
 * JSON file the program was told to write.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BrateLix.Tests {
    // 以用户的方式启动真程序：mono BrateLix.exe，显示器由 xvfb-run 提供，数据目录放在测试自己的临时目录
    static class ProgramRun {
        public static string TempDir() {
            string d = Path.Combine(Path.GetTempPath(), "bratelix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        public static Process Start(string args, string dir, params string[] env) {
            var psi = new ProcessStartInfo("mono", "BrateLix.exe " + args) {
                UseShellExecute = false, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = dir;
            // env is read in pairs: env[0] is a name and env[1] its value.
            for (int i = 0; i < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
            return Process.Start(psi);
        }

        // 自检：跑完返回结果文件内容
        public static string SelfTest(params string[] env) {
            string dir = TempDir(), outFile = Path.Combine(dir, "out.json");
            using (var p = Start("--selftest " + outFile, dir, env))
                if (!p.WaitForExit(90000)) { p.Kill(); throw new TimeoutException("selftest did not exit"); }
            return File.ReadAllText(outFile);
        }
    }
}
