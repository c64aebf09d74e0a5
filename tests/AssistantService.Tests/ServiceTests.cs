/*
 * Starts both service controllers the way the service does and checks the effects. A product
 * version profile value is written, the life-cycle marker exists, and a Voice client's basic
 * property query returns the language configured in LVAD.ini. After shutdown, both the marker and
 * the listening port must be gone.
 */
using System.IO;
using System.Net.Sockets;
using Evritra.Voice.AssistantService;
using Evritra.Voice.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.Voice.Tests
{
    public class ServiceStartTests
    {
        [Fact]
        public void StartAnswersTheVoiceClientAndStopCleansUp()
        {
            string marker = Path.Combine(TestEnvironment.DataFolder, "LVAD_running_sign");
            Assert.True(WinServiceController.Instance.Initial(null, TestEnvironment.DataFolder));
            Assert.True(VoiceServiceController.Instance.Initial());
            try
            {
                Assert.False(string.IsNullOrEmpty(NativeWrapper.ReadProfile("product", "VoiceServicControllereversion", 128)));
                Assert.True(File.Exists(marker));
                using (var voice = TestClient.Connect(ClientType.Voice))
                {
                    var query = new ClientMessage { Msg = "Property", Command = "Property_QueryBasic" };
                    voice.Send(1, JsonConvert.SerializeObject(query));
                    // The reply's Message field is itself a JSON string, so it is parsed a second
                    // time.
                    var result = JObject.Parse(voice.WaitFor("Property_QueryBasicResult")["Message"].ToString());
                    Assert.Equal("zh-CN", result["Content"]["Content"]["ProductLanguage"].ToString());
                }
            }
            finally
            {
                // Stopping in finally means a failed assertion still closes the port and the
                // marker before other tests run.
                VoiceServiceController.Instance.Uninitial();
                WinServiceController.Instance.Uninitial();
            }
            Assert.False(File.Exists(marker));
            // The closed listener makes any new connection to the port fail.
            Assert.Throws<SocketException>(() => new TcpClient("localhost", TestEnvironment.Port));
        }
    }
}
