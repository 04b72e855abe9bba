/*
 * Exercises UsbRescueHelper against a TestServer that returns files only for the exact cookie
 * header. A temp directory serves as the rescue drive, and an ordinary file with a
 * physical-drive-style name serves as the raw disk.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;

namespace BrateLix.Tests {
    public class UsbRescueHelperTests {
        /// <summary>
        /// 3000 bytes of i mod 256 and 700 bytes of 0xEB; neither size is a multiple of 512, so
        /// sector padding shows up in the output.
        /// </summary>
        static readonly byte[] Payload = Enumerable.Range(0, 3000).Select(i => (byte)i).ToArray();
        static readonly byte[] Boot = Enumerable.Repeat((byte)0xEB, 700).ToArray();
        static readonly Action<string, int, string> Quiet = (s, p, t) => { };

        static string Sha(byte[] b) => BitConverter.ToString(SHA256.Create().ComputeHash(b)).Replace("-", "");

        // 只有带上 ERP 的 cookie 才给文件
        static TestServer Erp() => new TestServer(r =>
            r.Headers["Cookie"] != "sid=abc; u=7" ? null : r.Url.AbsolutePath == "/p/rescue.img" ? Payload : r.Url.AbsolutePath == "/p/boot.bin" ? Boot : null);

        [Fact]
        public async Task RefreshWritesCheckedPayloadWithCookies() {
            string drive = ProgramRun.TempDir(), states = "";
            using (var erp = Erp()) {
                await UsbRescueHelper.RefreshUsbAsync(drive, erp.Url + "p/rescue.img", Sha(Payload).ToLowerInvariant(), "sid=abc; u=7",
                    (s, p, t) => { if (!states.EndsWith(s)) states += " " + s; });
                Assert.Equal(Payload, File.ReadAllBytes(Path.Combine(drive, "rescue.img")));
                Assert.Equal(" download verify write done", states);
                // No cookie gives a 404 and an exception. The later check shows no .part or other
                // file was left on the drive.
                await Assert.ThrowsAnyAsync<Exception>(() => UsbRescueHelper.RefreshUsbAsync(drive, erp.Url + "p/rescue.img", Sha(Payload), "", Quiet));
            }
            Assert.Equal(new[] { "rescue.img" }, Directory.GetFiles(drive).Select(Path.GetFileName));
        }

        [Fact]
        public async Task RefreshWithWrongHashLeavesDriveAlone() {
            string drive = ProgramRun.TempDir(), old = Path.Combine(drive, "rescue.img");
            File.WriteAllText(old, "old");
            using (var erp = Erp())
                await Assert.ThrowsAsync<InvalidDataException>(() =>
                    UsbRescueHelper.RefreshUsbAsync(drive, erp.Url + "p/rescue.img", Sha(Boot), "sid=abc; u=7", Quiet));
            Assert.Equal("old", File.ReadAllText(old));
            Assert.Single(Directory.GetFiles(drive));
        }

        [Fact]
        public async Task MakeWritesBootThenPayloadInSectors() {
            string disk = @"\\.\PhysicalDrive91";
            // With backslash as an ordinary file-name character, this path is just a file in the
            // working directory, standing in for disk 91 with 8192 bytes.
            File.WriteAllBytes(disk, new byte[8192]);
            try {
                using (var erp = Erp())
                    await UsbRescueHelper.MakeBootUsbAsync("91", "8192", erp.Url + "p/rescue.img", Sha(Payload),
                        erp.Url + "p/boot.bin", Sha(Boot), "sid=abc; u=7", Quiet);
                var b = File.ReadAllBytes(disk);
                Assert.Equal(8192, b.Length);
                Assert.Equal(Boot, b.Take(700));
                // Bytes 700 to 1023 are the zero padding of the boot sector run. The payload then
                // starts at 1024, as MakeBootUsbAsync's sector-rounded offsets give.
                Assert.All(b.Skip(700).Take(1024 - 700), x => Assert.Equal(0, x));
                Assert.Equal(Payload, b.Skip(1024).Take(3000));
            } finally { File.Delete(disk); }
        }

        [Fact]
        public async Task MakeRefusesDiskOfAnotherSize() {
            string disk = @"\\.\PhysicalDrive92";
            File.WriteAllBytes(disk, new byte[8192]);
            try {
                using (var erp = Erp())
                    await Assert.ThrowsAsync<IOException>(() => UsbRescueHelper.MakeBootUsbAsync("92", "16384", erp.Url + "p/rescue.img",
                        Sha(Payload), "", "", "sid=abc; u=7", Quiet));
                Assert.All(File.ReadAllBytes(disk), x => Assert.Equal(0, x));
            } finally { File.Delete(disk); }
        }

        [Fact]
        public void JsonFieldsAndScriptsAreEscaped() {
            string msg = "{ \"action\": \"usb:make\", \"disk_number\": 3, \"label\": \"A\\\"B\\\\C\\/\\n\\u4e2d\", \"boot_url\": null }";
            Assert.Equal("usb:make", UsbRescueHelper.JsonField(msg, "action"));
            Assert.Equal("3", UsbRescueHelper.JsonField(msg, "disk_number"));
            Assert.Equal("A\"B\\C/\n中", UsbRescueHelper.JsonField(msg, "label"));
            Assert.Null(UsbRescueHelper.JsonField(msg, "boot_url"));
            Assert.Null(UsbRescueHelper.JsonField(msg, "payload_url"));
            // A value equal to the key name must not count as a match.
            Assert.Null(UsbRescueHelper.JsonField("{\"x\":\"action\"}", "action"));
            Assert.Equal("window.__erpUsbProgress && window.__erpUsbProgress(\"error\", 0, \"a\\\"b\\\\c\\u000a\\u003c/script>\");",
                UsbRescueHelper.BuildProgressScript("error", 0, "a\"b\\c\n</script>"));
            Assert.Equal("window.__erpUsbDrives && window.__erpUsbDrives([]);", UsbRescueHelper.BuildDrivesScript("[]"));
        }
    }
}
