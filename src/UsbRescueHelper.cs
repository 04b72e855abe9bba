/*
 * Serves the rescue page's USB actions. It reads fields out of flat JSON messages, lists ready
 * removable drives as JSON, and builds JavaScript calls that pass drives and progress back to the
 * page through window.__erpUsbDrives and window.__erpUsbProgress. Both write paths start with
 * DownloadCheckedAsync, which streams into a temp file while hashing and deletes it on a mismatch.
 * Only after that does RefreshUsbAsync copy the file to the drive root, or MakeBootUsbAsync write
 * the boot file and the payload back to back onto a raw disk. PumpAsync is the copy loop shared by
 * download and write, and it reports (state, percent, text) through the progress callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace BrateLix {
    // USB 救援：解析救援页消息、扫描 U 盘、下载并校验救援包、写入救援盘 / 启动盘
    internal static class UsbRescueHelper {
        // 平铺 JSON 对象的顶层字段：字符串（已反转义）或数字原文；字段不存在 = null
        public static string JsonField(string json, string key) {
            // With no '{', IndexOf gives -1, so i is 0 and the loop never runs, which gives null.
            // After that i only grows, so the loop ends only through its returns.
            int i = json.IndexOf('{') + 1;
            while (i > 0) {
                i = SkipWs(json, i);
                // A non-string key, or the '}' of an empty object, ends the search with null.
                if (i >= json.Length || json[i] != '"') return null;
                string k = ReadString(json, ref i);
                // Skips whatever single character follows the key, expected to be the colon,
                // without checking it.
                i = SkipWs(json, SkipWs(json, i) + 1);   // 跳过冒号
                if (i >= json.Length) return null;
                string v;
                if (json[i] == '"') v = ReadString(json, ref i);
                else {
                    int s = i;
                    while (i < json.Length && json[i] != ',' && json[i] != '}') i++;
                    v = json.Substring(s, i - s).Trim();
                    // A literal null is returned exactly like a missing key.
                    if (v == "null") v = null;
                }
                // Only keys are compared, so in {"x":"action"} the value "action" never matches
                // the key action.
                if (k == key) return v;
                i = SkipWs(json, i);
                if (i >= json.Length || json[i] != ',') return null;
                i++;
            }
            return null;
        }

        static int SkipWs(string s, int i) {
            while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
            return i;
        }

        static string ReadString(string s, ref int i) {
            var sb = new StringBuilder();
            for (i++; i < s.Length && s[i] != '"'; i++) {
                char c = s[i];
                if (c == '\\' && ++i < s.Length) {
                    c = s[i];
                    int k = "bfnrt".IndexOf(c);
                    if (c == 'u' && i + 4 < s.Length) { c = (char)Convert.ToInt32(s.Substring(i + 1, 4), 16); i += 4; }
                    else if (k >= 0) c = "\b\f\n\r\t"[k];
                }
                sb.Append(c);
            }
            i++;
            return sb.ToString();
        }

        // 安全的 JS / JSON 字符串字面量（引号、反斜杠、换行、</ 都转义）
        static string JsString(string s) {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "") {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 0x20 || c == '<' || c == '\u2028' || c == '\u2029') sb.AppendFormat("\\u{0:x4}", (int)c);
                else sb.Append(c);
            }
            return sb.Append('"').ToString();
        }

        /// <summary>
        /// The &amp;&amp; guard makes the call do nothing when the page has not defined the
        /// callback.
        /// </summary>
        public static string BuildProgressScript(string state, int percent, string text) =>
            "window.__erpUsbProgress && window.__erpUsbProgress(" + JsString(state) + ", " + percent + ", " + JsString(text) + ");";

        public static string BuildDrivesScript(string json) =>
            "window.__erpUsbDrives && window.__erpUsbDrives(" + json + ");";

        // 已就绪的可移动盘：[{"drive":"E:\\","label":"…","total_bytes":N,"free_bytes":N}]
        public static Task<string> ScanUsbDrivesJsonAsync() {
            // Runs on the thread pool because querying drives can block. A drive that throws while
            // being read is silently left out, and with no drives the result is "[]".
            return Task.Run(() => {
                var items = new List<string>();
                foreach (var d in DriveInfo.GetDrives()) {
                    try {
                        if (d.DriveType != DriveType.Removable || !d.IsReady) continue;
                        items.Add("{\"drive\":" + JsString(d.Name) + ",\"label\":" + JsString(d.VolumeLabel) +
                            ",\"total_bytes\":" + d.TotalSize + ",\"free_bytes\":" + d.AvailableFreeSpace + "}");
                    } catch { }
                }
                return "[" + string.Join(",", items) + "]";
            });
        }

        // 救援盘：下载救援包 → 校验 → 写到盘根目录（新文件写完才替换旧文件）
        public static async Task RefreshUsbAsync(string rescueDrive, string payloadUrl, string payloadSha256,
            string cookieHeader, Action<string, int, string> progress) {
            string tmp = await DownloadCheckedAsync(payloadUrl, payloadSha256, cookieHeader, progress);
            try {
                // The file name comes from the URL path, so .../p/rescue.img becomes rescue.img at
                // the drive root and any query string is dropped.
                string dest = Path.Combine(rescueDrive, Path.GetFileName(new Uri(payloadUrl).AbsolutePath));
                string part = dest + ".part";
                using (var src = File.OpenRead(tmp))
                using (var dst = File.Create(part))
                    await PumpAsync(src, dst, 0, src.Length, null, false, p => progress("write", p, "正在写入救援盘"));
                // File.Move does not overwrite, so the old file is deleted first. The old file
                // stays in place until the .part file has been fully written.
                if (File.Exists(dest)) File.Delete(dest);
                File.Move(part, dest);
            } finally { File.Delete(tmp); }
            progress("done", 100, "救援盘已更新");
        }

        // 启动盘：两份文件都校验通过、且磁盘大小与用户所选一致，才从第 0 扇区开始写入
        public static async Task MakeBootUsbAsync(string diskNumber, string expectedBytes, string payloadUrl, string payloadSha256,
            string bootUrl, string bootSha256, string cookieHeader, Action<string, int, string> progress) {
            var files = new List<string>();
            try {
                // Without a boot URL only the payload is written, starting at sector 0.
                if (!string.IsNullOrEmpty(bootUrl)) files.Add(await DownloadCheckedAsync(bootUrl, bootSha256, cookieHeader, progress));
                files.Add(await DownloadCheckedAsync(payloadUrl, payloadSha256, cookieHeader, progress));
                using (var disk = new FileStream(@"\\.\PhysicalDrive" + diskNumber, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite)) {
                    // Checked before any byte is written. long.Parse throws on non-numeric text.
                    if (disk.Length != long.Parse(expectedBytes)) throw new IOException("磁盘大小与所选不符，未写入");
                    long total = 0, done = 0;
                    // Each file is rounded up to whole 512-byte sectors: 700 gives 1024 and 3000
                    // gives 3072, so total is 4096 and the last percent is 100.
                    foreach (var f in files) total += (new FileInfo(f).Length + 511) / 512 * 512;
                    foreach (var f in files)
                        using (var src = File.OpenRead(f))
                            done += await PumpAsync(src, disk, done, total, null, true, p => progress("write", p, "正在写入启动盘"));
                    disk.Flush();
                }
            } finally { foreach (var f in files) File.Delete(f); }
            progress("done", 100, "启动盘已制作完成");
        }

        // 下载到临时文件，边下边算 SHA-256；不符则删除临时文件并抛出
        static async Task<string> DownloadCheckedAsync(string url, string sha256, string cookieHeader, Action<string, int, string> progress) {
            string tmp = Path.GetTempFileName();
            try {
                // UseCookies is false so the given Cookie header is sent exactly as passed. The
                // one-hour timeout allows large images.
                using (var h = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromHours(1) })
                using (var req = new HttpRequestMessage(HttpMethod.Get, url)) {
                    if (!string.IsNullOrEmpty(cookieHeader)) req.Headers.Add("Cookie", cookieHeader);
                    // ResponseHeadersRead streams the body instead of buffering it all in memory.
                    using (var r = await h.SendAsync(req, HttpCompletionOption.ResponseHeadersRead)) {
                        r.EnsureSuccessStatusCode();
                        using (var src = await r.Content.ReadAsStreamAsync())
                        using (var dst = File.Create(tmp))
                        using (var sha = SHA256.Create()) {
                            // Without a Content-Length, total is 0 and PumpAsync reports 0
                            // throughout.
                            await PumpAsync(src, dst, 0, r.Content.Headers.ContentLength ?? 0, sha, false, p => progress("download", p, "正在下载"));
                            progress("verify", 100, "正在校验");
                            // The hash is upper-case hex with the dashes removed, and the
                            // comparison ignores case, so a lower-case expected hash also matches.
                            if (!string.Equals(BitConverter.ToString(sha.Hash).Replace("-", ""), sha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("SHA-256 校验不符：" + Path.GetFileName(url));
                        }
                    }
                }
                // The caller now owns the temp file and must delete it.
                return tmp;
            } catch { File.Delete(tmp); throw; }
        }

        // 分块拷贝：可顺带算哈希、可把末尾补零到整扇区；按 (start + 已写) / total 回报百分比
        static async Task<long> PumpAsync(Stream src, Stream dst, long start, long total, HashAlgorithm sha, bool sectors,
            Action<int> percent) {
            var buf = new byte[1 << 20];
            long done = 0; int n, last = -1;
            while ((n = await src.ReadAsync(buf, 0, buf.Length)) > 0) {
                // Hashes only the n bytes actually read, before any padding, so the padding never
                // enters the hash.
                sha?.TransformBlock(buf, 0, n, null, 0);
                // Zero-fills up to the next 512-byte boundary, overwriting stale bytes from the
                // previous chunk: n = 700 gives pad = 324 and n = 1024. Since the buffer size is a
                // multiple of 512, the padded length always fits.
                if (sectors && n % 512 != 0) { int pad = 512 - n % 512; Array.Clear(buf, n, pad); n += pad; }
                await dst.WriteAsync(buf, 0, n);
                // Counts padded bytes, so the return value is the number of bytes actually
                // written.
                done += n;
                // With start 1024, done 3072 and total 4096, this gives 100.
                int p = total > 0 ? (int)((start + done) * 100 / total) : 0;
                // Calls back only when the whole percent changes, keeping the number of page
                // updates small.
                if (p != last) { percent(p); last = p; }
            }
            // Finalizes the hash so that sha.Hash can be read.
            sha?.TransformFinalBlock(buf, 0, 0);
            return done;
        }
    }
}
