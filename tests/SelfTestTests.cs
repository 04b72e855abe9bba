/*
 * End-to-end checks of which server the self-test picks. Each fake ERP serves a page with the
 * given title at / and the text 1.4.0 at every other path, and the tests inspect the JSON the
 * program writes.
 */
using System.Text;
using Xunit;

namespace BrateLix.Tests {
    public class SelfTestTests {
        static TestServer Erp(string title) => new TestServer(r =>
            Encoding.UTF8.GetBytes(r.Url.AbsolutePath == "/" ? "<html><head><title>" + title + "</title></head><body>ok</body></html>" : "1.4.0"));

        [Fact]
        public void LanAnsweringLoadsLan() {
            using (var lan = Erp("生产看板"))
            using (var wan = Erp("外网")) {
                string json = ProgramRun.SelfTest("BRATELIX_LAN", lan.Url, "BRATELIX_WAN", wan.Url);
                Assert.StartsWith("{\"ok\":true,\"url\":\"" + lan.Url + "\",\"base\":\"" + lan.Url + "\",\"title\":\"生产看板\"", json);
                // The version text from the fake server must show up both at the end of the user
                // agent and as the version field.
                Assert.Contains(" ErpDesktop/1.4.0\",\"version\":\"1.4.0\"", json);
            }
        }

        [Fact]
        public void LanClosedFallsBackToWan() {
            string closedLan;
            // The server is disposed at once, so its URL points at a closed port and the program
            // has to fall back to WAN.
            using (var gone = Erp("x")) closedLan = gone.Url;
            using (var wan = Erp("外网入口")) {
                string json = ProgramRun.SelfTest("BRATELIX_LAN", closedLan, "BRATELIX_WAN", wan.Url);
                Assert.StartsWith("{\"ok\":true,\"url\":\"" + wan.Url + "\",\"base\":\"" + wan.Url + "\",\"title\":\"外网入口\"", json);
            }
        }

        [Fact]
        public void MissingBrowserRuntimeIsReported() {
            using (var lan = Erp("x"))
                Assert.Equal("{\"ok\":false,\"why\":\"no-webview2-runtime\"}", ProgramRun.SelfTest("BRATELIX_LAN", lan.Url,
                    "BRATELIX_WAN", lan.Url, "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER", "/nonexistent/webview2"));
        }
    }
}
