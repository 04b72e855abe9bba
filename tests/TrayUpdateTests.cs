/*
 * Checks the tray mode's self-update with three copies of the program side by side, each with its
 * own data and temp directory and its own fake ERP offering a version and a setup file. A newer
 * signed setup must be downloaded and run with /S /tray, and the program must exit. An equal
 * version must be left alone. A newer but unsigned setup must never run.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Microsoft.CSharp;
using Xunit;

namespace BrateLix.Tests {
    public class TrayUpdateTests {
        // 假安装包：托管 exe，把收到的参数写进 args.txt（先写 .tmp 再改名，测试不会读到半个文件），补零到 100 KB 以上；signed = 用给测试输出里 BrateLix.exe 签名的同一张证书签名
        static byte[] FakeSetup(string dir, bool signed = true) {
            // Backslashes in the path are doubled because the path is pasted into a C# string
            // literal in the generated source.
            string exe = Path.Combine(dir, "fake-setup.exe"), args = Path.Combine(dir, "args.txt").Replace("\\", "\\\\");
            var r = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
                "class S { static void Main(string[] a) { System.IO.File.WriteAllText(\"" + args + ".tmp\", string.Join(\" \", a)); " +
                "System.IO.File.Move(\"" + args + ".tmp\", \"" + args + "\"); } }");
            Assert.False(r.Errors.HasErrors);
            var b = File.ReadAllBytes(exe);
            Array.Resize(ref b, 120 * 1024);
            if (!signed) return b;
            File.WriteAllBytes(exe, b);
            string bin = AppDomain.CurrentDomain.BaseDirectory, outFile = Path.Combine(dir, "signed-setup.exe");
            // Signs a copy with the test certificate and key found in the test output directory.
            using (var p = Process.Start(new ProcessStartInfo("osslsigncode", "sign -certs \"" + Path.Combine(bin, "test-cert.pem") +
                "\" -key \"" + Path.Combine(bin, "test-key.pem") + "\" -in \"" + exe + "\" -out \"" + outFile + "\"") { UseShellExecute = false }))
                p.WaitForExit();
            return File.ReadAllBytes(outFile);
        }

        /// <summary>
        /// version.txt and setup.exe are served at their fixed paths, and any other path gets a
        /// page titled ERP.
        /// </summary>
        static TestServer Erp(string version, byte[] setup) => new TestServer(q =>
            q.Url.AbsolutePath == "/desktop-install/version.txt" ? Encoding.UTF8.GetBytes(version) :
            q.Url.AbsolutePath == "/desktop-install/setup.exe" ? setup : Encoding.UTF8.GetBytes("<title>ERP</title>"));

        [Fact]
        public void TrayStartInstallsNewerVersionSilently() {
            // Each directory serves as both XDG_DATA_HOME and TMPDIR for its process, so the
            // downloaded setup and the args.txt written by the setup land there.
            string newer = ProgramRun.TempDir(), same = ProgramRun.TempDir(), unsigned = ProgramRun.TempDir();
            using (var erp = Erp("1.5.0", FakeSetup(newer)))
            using (var old = Erp("1.4.0", FakeSetup(same)))
            using (var bad = Erp("1.5.0", FakeSetup(unsigned, false)))
            using (var p = ProgramRun.Start("--tray", newer, "TMPDIR", newer, "BRATELIX_LAN", erp.Url, "BRATELIX_WAN", erp.Url))
            using (var q = ProgramRun.Start("--tray", same, "TMPDIR", same, "BRATELIX_LAN", old.Url, "BRATELIX_WAN", old.Url))
            using (var r = ProgramRun.Start("--tray", unsigned, "TMPDIR", unsigned, "BRATELIX_LAN", bad.Url, "BRATELIX_WAN", bad.Url)) {
                bool exited = p.WaitForExit(20000);
                // The setup may still be running when the program exits, so the test polls up to
                // 50 × 200 ms = 10 s for args.txt.
                for (int i = 0; i < 50 && !File.Exists(Path.Combine(newer, "args.txt")); i++) Thread.Sleep(200);
                Assert.True(exited, "program still running");
                Assert.True(File.Exists(Path.Combine(newer, "BrateLix-setup-1.5.0.exe")));
                Assert.Equal("/S /tray", File.ReadAllText(Path.Combine(newer, "args.txt")));
                // Still running means no update was applied for the equal version 1.4.0.
                Assert.False(q.HasExited);
                Assert.Empty(Directory.GetFiles(same, "BrateLix-setup-*"));
                Assert.False(r.WaitForExit(3000), "unsigned setup was run");   // 未签名的安装包不装
                Assert.False(File.Exists(Path.Combine(unsigned, "args.txt")));
                // The two programs that are meant to stay running are stopped by hand.
                q.Kill(); r.Kill();
            }
        }
    }
}
