/*
 * Tests for the speech engine side of the assistant service: the recognize controller, the
 * property and speaker managers, transcription routing, balance events and the notes engine
 * status. Every test drives a shared running service through a fixture and checks the JSON
 * messages that reach each client type. The Next, None, SendProperty and Reported helpers wrap
 * that traffic. The controllers are singletons that outlive a test, so tests that change a
 * speaker, a flag, the sign-in or the engine state restore it in a finally block, and often wait
 * for the resulting message so it cannot leak into the next test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Evritra.Voice.AssistantService;
using Evritra.Voice.AssistantService.Module.Payment;
using Evritra.Voice.AssistantService.Notes;
using Evritra.Voice.AssistantService.Setting;
using Evritra.Voice.Common;
using Evritra.Voice.DataModels.UI;
using Evritra.Voice.Localization.Service;
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.Voice.Tests
{
    /// <summary>
    /// xUnit gives every class in the "Service" collection the same ServiceFixture instance and
    /// does not run those tests in parallel with one another, which the shared singletons depend
    /// on.
    /// </summary>
    [Collection("Service")]
    public class VoiceEngineTests
    {
        /// <summary>
        /// Transcription payload raised as transcribe_data by several tests: source zh-CN text,
        /// target en-US "hello", with finished as the string "true". The transcription test expects
        /// TargetText "hello", IsEnd true and cur_time turned into a DateTime.
        /// </summary>
        private const string Data = "{\"source\":{\"language\":\"zh-CN\",\"text\":\"你好\"},\"target\":{\"language\":\"en-US\",\"text\":\"hello\"},\"sentenceId\":\"s1\",\"finished\":\"true\",\"cur_time\":1783000000000}";
        private readonly ServiceFixture _service;
        /// <summary>
        /// Handlers added to this singleton's RecognizeEvent stay attached across tests unless
        /// removed, so every subscription here is undone in a finally block.
        /// </summary>
        private readonly VoiceRecognizeController _engine = VoiceRecognizeController.Instance;

        public VoiceEngineTests(ServiceFixture service)
        {
            _service = service;
            // xUnit builds the class again for each test, so Drain runs before every test on the
            // shared fixture, and the waits that follow look for messages produced by this test.
            _service.Drain();
        }

        /// <summary>
        /// The content of the next message of the client that holds the text: Content.Content of a
        /// service message, the parsed Content string of a notes message.
        /// </summary>
        private JToken Next(ClientType type, string text)
        {
            // A null line means nothing matching the text arrived, which the assertion turns into
            // a named failure.
            var line = _service[type].WaitFor(text);
            Assert.True(line != null, text + " did not reach " + type);
            var content = TestClient.Message(line)["Content"];
            // When Content is an object, its inner Content may itself be a JSON string, as for the
            // AvailableTime messages, and those callers parse it again themselves.
            return content.Type == JTokenType.String ? JToken.Parse(content.ToString()) : content["Content"];
        }

        private void None(ClientType type, string text)
        {
            // The absence check is bounded: it proves only that nothing matching arrived within
            // 400 ms.
            Assert.Null(_service[type].WaitFor(text, 400));
        }

        private void SendProperty(string command, string name = null, object content = null)
        {
            var message = new ClientMessage { Msg = "Property", Command = command };
            // Queries pass no name and so carry no Content at all.
            if (name != null)
            {
                // ContentType is the runtime type of the value, so a bool and the string "false"
                // go out differently; the multi-round test relies on this. A name given with no
                // content would fail on GetType.
                message.Content = new ContentData { Name = name, Content = content, ContentType = content.GetType() };
            }
            _service[ClientType.Voice].Send(1, JsonConvert.SerializeObject(message));
        }

        /// <summary>
        /// Runs the action and returns the message of the first engine event of that type.
        /// </summary>
        private JObject Reported(RecognizeEventType evt, Action action)
        {
            string reported = null;
            var done = new ManualResetEventSlim();
            // Only the first event of the wanted type is kept; the IsSet guard stops later ones
            // from overwriting the message before it is read.
            RecognizeEventHanler handler = (e, m, v) => { if (e == evt && !done.IsSet) { reported = m; done.Set(); } };
            // The handler is attached before the action runs so an event raised during the action
            // is not missed.
            _engine.RecognizeEvent += handler;
            try
            {
                action();
                // The wait is bounded at 3 s. The finally block detaches the handler even when
                // this assertion throws.
                Assert.True(done.Wait(3000), evt + " was not reported");
            }
            finally
            {
                _engine.RecognizeEvent -= handler;
            }
            // The reported message must be a JSON object or the parse throws.
            return JObject.Parse(reported);
        }

        /// <summary>
        /// Writes the four values of the "evritraid" profile section; passing empty user and token
        /// is how the tests sign out.
        /// </summary>
        private static void SignIn(string user, string token)
        {
            NativeWrapper.WriteProfile("evritraid", "userid", user);
            NativeWrapper.WriteProfile("evritraid", "token", token);
            NativeWrapper.WriteProfile("evritraid", "deviceid", "dev-1");
            NativeWrapper.WriteProfile("evritraid", "appid", "app-1");
        }

        [Fact]
        public void EngineStartsWithProfileAndAccountAndAuthorizationFillsVsiProperty()
        {
            SignIn("user-1", "token-1");
            try
            {
                // The controller is stopped first so that Initial reads the profile just written.
                VoiceServiceController.Instance.Uninitial();
                // The vsi_connected report carries the start arguments: modules 15, region "cn",
                // language "zh-CN" and server type "prod".
                var started = Reported(RecognizeEventType.vsi_connected, () => VoiceServiceController.Instance.Initial());
                Assert.Equal(15, (int)started["modules"]);
                Assert.Equal("cn", (string)started["region"]);
                Assert.Equal("zh-CN", (string)started["language"]);
                Assert.Equal("prod", (string)started["servType"]);

                var vsi = Next(ClientType.Voice, "Property_Vsi");
                Assert.Equal("user-1", (string)vsi["EvritraID"]);
                Assert.Equal("token-1", (string)vsi["AuthToken"]);
                Assert.Equal(new[] { "xjingf", "xfeng", "xmeng" }, vsi["Speakers"].Select(s => (string)s["id"]));
                // The configured translation service id 20001 is the same one chosen for a zh-CN
                // to en-US transcription in the service-selection test.
                Assert.Equal("20001", (string)vsi["VoiceToTextConfig"]["TransServices"][0]["serviceId"]);
                Assert.True((bool)Next(ClientType.CLIENT_TYPE_NOTES, "VoiceEngineStatus_Update")["VoiceEngineEnable"]);

                // A disconnect clears AuthToken but keeps EvritraID, and the notes client is told
                // the engine is off.
                Engine.Raise(RecognizeEventType.vsi_disconnect);
                vsi = Next(ClientType.Voice, "Property_Vsi");
                Assert.Null((string)vsi["AuthToken"]);
                Assert.Equal("user-1", (string)vsi["EvritraID"]);
                Assert.False((bool)Next(ClientType.CLIENT_TYPE_NOTES, "VoiceEngineStatus_Update")["VoiceEngineEnable"]);
            }
            finally
            {
                // The finally block resets the cognition status, signs out and restarts the
                // controller so later tests start anonymous.
                VoiceCognitionStatusManager.Instance.SetStatus(EngineCognitionStatus.Standby);
                SignIn("", "");
                VoiceServiceController.Instance.Uninitial();
                VoiceServiceController.Instance.Initial();
            }
            // Checked outside the try: the restart with an empty profile must report "anonymous".
            Assert.Equal("anonymous", (string)Next(ClientType.Voice, "Property_Vsi")["EvritraID"]);
        }

        [Fact]
        public void SpeakersAreLoadedAndSpeechAndSwitchWork()
        {
            var tts = TextSpeechController.Instance;
            try
            {
                // The stored id is "XMENG" while the expected current speaker is "xmeng", so
                // loading matches the stored id without regard to case.
                NativeWrapper.WriteProfile("tts", "currentid", "XMENG");
                Assert.True(tts.LoadSpeakers("zh-CN"));
                Assert.Equal(new[] { "xjingf", "xfeng", "xmeng" }, tts.GetAllSpeakers().Select(s => s.id));
                Assert.Equal("xmeng", tts.GetSpeaker().id);
                // With no stored id the first loaded speaker, xjingf, becomes current.
                NativeWrapper.WriteProfile("tts", "currentid", "");
                Assert.True(tts.LoadSpeakers("zh-CN"));
                Assert.Equal("xjingf", tts.GetSpeaker().id);

                string finalText = null;
                var final = new ManualResetEventSlim();
                // The callback fires on the speech_final event with the spoken text; the test
                // waits up to 3 s for it.
                TTSCallback callback = (e, t) => { if (e == RecognizeEventType.speech_final) { finalText = t; final.Set(); } };
                Assert.True(tts.Speech("你好", callback));
                Assert.True(final.Wait(3000));
                Assert.Equal("你好", finalText);

                // SetSpeaker writes the new id back to the "tts" profile section.
                Assert.True(tts.SetSpeaker("xfeng"));
                Assert.Equal("xfeng", NativeWrapper.ReadProfile("tts", "currentid", 128));
                // An unknown id returns false and leaves the current speaker unchanged.
                Assert.False(tts.SetSpeaker("nobody"));
                Assert.Equal("xfeng", tts.GetSpeaker().id);
            }
            finally
            {
                // Restores the speaker the other tests expect as the default.
                tts.SetSpeaker("xjingf");
            }
        }

        [Fact]
        public void QueriesAreAnsweredAndBasicQueryWaitsForTheFirstUpdate()
        {
            // Property_Query answers with both the basic and the VSI property in a single message.
            SendProperty("Property_Query");
            var all = Next(ClientType.Voice, "Property_QueryResult");
            Assert.Equal("zh-CN", (string)all["basicProperty"]["ProductLanguage"]);
            Assert.Equal(3, all["vsiProperty"]["Speakers"].Count());

            SendProperty("Property_QueryBasic");
            Assert.True((bool)Next(ClientType.Voice, "Property_QueryBasicResult")["IsAvailable"]);

            // Marking the basic property unavailable makes the service hold a QueryBasic request
            // rather than answer it.
            VoicePropertyManager.Instance.BasicProperty.IsAvailable = false;
            SendProperty("Property_QueryBasic");
            None(ClientType.Voice, "Property_QueryBasicResult");
            // The held request is answered once the property is updated, and the first argument of
            // the update, "cn", shows up as ServerEndpoint.
            VoicePropertyManager.Instance.UpdateBasicProperty("cn", "zh-CN", "prod");
            Assert.Equal("cn", (string)Next(ClientType.Voice, "Property_QueryBasicResult")["ServerEndpoint"]);
        }

        [Fact]
        public void SpeakerSetAcceptsKnownIdsAndSpeaksTheText()
        {
            try
            {
                // The second constructor argument is the speaker id and obj is the text spoken
                // after the switch; the log line records both.
                SendProperty("Property_Set", "Property_Speaker", new SettingOptionItem(null, "xmeng", null) { obj = "换好了" });
                Assert.Equal("xmeng", (string)Next(ClientType.Voice, "Property_Vsi")["CurrentSpeaker"]["id"]);
                Assert.Equal("xmeng", NativeWrapper.ReadProfile("tts", "currentid", 128));
                Assert.True(SpinWait.SpinUntil(() => ServiceLog.Since(0).Contains("Speaker=xmeng text=换好了"), 3000));

                // An unknown id sends no Property_Vsi and keeps xmeng as current.
                SendProperty("Property_Set", "Property_Speaker", new SettingOptionItem(null, "nobody", null));
                None(ClientType.Voice, "Property_Vsi");
                Assert.Equal("xmeng", TextSpeechController.Instance.GetSpeaker().id);
            }
            finally
            {
                // Waiting for the Property_Vsi of the restore stops that message from reaching the
                // next test.
                SendProperty("Property_Set", "Property_Speaker", new SettingOptionItem(null, "xjingf", null));
                Next(ClientType.Voice, "Property_Vsi");
            }
        }

        [Fact]
        public void MultiRoundTakesOnlyBool()
        {
            try
            {
                SendProperty("Property_Set", "Property_MultiRound", true);
                Assert.True((bool)Next(ClientType.Voice, "Property_Basic")["MultiRoundVoice"]);
                Assert.True(_engine.GetMultiRoundVoice());
                // Only a bool is accepted: the string "false" produces no Property_Basic and the
                // flag stays true.
                SendProperty("Property_Set", "Property_MultiRound", "false");
                None(ClientType.Voice, "Property_Basic");
                Assert.True(_engine.GetMultiRoundVoice());
            }
            finally
            {
                // The finally block sets the flag back with a bool and waits for its update.
                SendProperty("Property_Set", "Property_MultiRound", false);
                Assert.False((bool)Next(ClientType.Voice, "Property_Basic")["MultiRoundVoice"]);
            }
        }

        [Fact]
        public void AutoStartWritesOrDeletesTheRunValueAndUpdatesEitherWay()
        {
            const string run = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
            // The Run key is created up front so that OpenSubKey below does not return null.
            Registry.LocalMachine.CreateSubKey(run).Close();

            SendProperty("Property_Set", "property_AutoStart", true);
            Assert.True((bool)Next(ClientType.Voice, "Property_Basic")["AutoStart"]);
            using (var key = Registry.LocalMachine.OpenSubKey(run))
            {
                // Turning auto start on writes the LVAD value, which must end with the
                // StartupHelper.exe path and the /startup_delay switch.
                Assert.EndsWith("StartupHelper.exe\" /startup_delay", (string)key.GetValue("LVAD"));
            }
            Assert.True(VoicePropertyManager.Instance.IsAssistantAutoStart());

            SendProperty("Property_Set", "property_AutoStart", false);
            Assert.False((bool)Next(ClientType.Voice, "Property_Basic")["AutoStart"]);
            Assert.False(VoicePropertyManager.Instance.IsAssistantAutoStart());

            // Nothing left to delete: the property is updated all the same.
            SendProperty("Property_Set", "property_AutoStart", false);
            Assert.False((bool)Next(ClientType.Voice, "Property_Basic")["AutoStart"]);
        }

        [Theory]
        [InlineData(InputSourceType.INPUT_SOURCE_MIC, 1, ClientType.Subtitle, "VoiceInput_EngineStatus", true)]
        [InlineData(InputSourceType.INPUT_SOURCE_SPEAKER, 2, ClientType.UI_ELEMENT, "Translation_EngineStatus", true)]
        [InlineData(InputSourceType.INPUT_SOURCE_SUBTITLE, 4, ClientType.Subtitle, "Subtitle_EngineStatus", true)]
        [InlineData(InputSourceType.INPUT_SOURCE_MIC, 5, ClientType.CLIENT_TYPE_NOTES, "VoiceToText_Data", false)]
        public void TranscriptionReachesItsClientAndDataAfterStopIsDropped(InputSourceType source, int userParam, ClientType client, string command, bool alarm)
        {
            try
            {
                Assert.True(_engine.TranscribeStart(source, "zh-CN", "en-US", null, userParam));
                // Status values seen here: 1 on start, 3 on alarm, 2 on data and 0 on stop.
                Assert.Equal(1, (int)Next(client, command)["Status"]);
                Engine.Raise(RecognizeEventType.transcribe_alarm, "{\"cause\":\"TOO_LONG\"}", userParam);
                if (alarm)
                {
                    Assert.Equal(3, (int)Next(client, command)["Status"]);
                }
                else
                {
                    // For the notes row the alarm is not forwarded at all.
                    None(client, command);
                }
                Engine.Raise(RecognizeEventType.transcribe_data, Data, userParam);
                var data = Next(client, command);
                Assert.Equal(2, (int)data["Status"]);
                Assert.Equal("hello", (string)data["Data"]["TargetText"]);
                Assert.True((bool)data["Data"]["IsEnd"]);
                // A summer moment, shown with the daylight-saving offset of the test time zone.
                Assert.Equal(new DateTime(2026, 7, 2, 13, 46, 40, DateTimeKind.Utc), ((DateTime)data["Data"]["CurrentTime"]).ToUniversalTime());
            }
            finally
            {
                // Stopping in finally means a failed assertion does not leave a transcription
                // running; the stop message is checked only after that.
                Assert.True(_engine.TranscribeStop());
            }
            Assert.Equal(0, (int)Next(client, command)["Status"]);
            // Data raised after the stop, even with the same userParam, reaches no client.
            Engine.Raise(RecognizeEventType.transcribe_data, Data, userParam);
            None(client, command);
        }

        [Fact]
        public void TranscriptionErrorCausesMapToTheirTexts()
        {
            // The errors are raised with no transcription started; the userParam alone picks the
            // client. With 1, the cause time_out maps to VOICEINPUT_TIME_OUT and is echoed as
            // ErrorCode.
            Engine.Raise(RecognizeEventType.transcribe_error, "{\"cause\":\"time_out\"}", 1);
            var error = Next(ClientType.Subtitle, "VoiceInput_EngineStatus");
            Assert.Equal(StringResources.VOICEINPUT_TIME_OUT, (string)error["ErrorMsg"]);
            Assert.Equal("time_out", (string)error["ErrorCode"]);
            // A message that is not JSON falls back to VOICEINPUT_ERROR, and the ErrorCode is that
            // name as a string.
            Engine.Raise(RecognizeEventType.transcribe_error, "no json", 1);
            error = Next(ClientType.Subtitle, "VoiceInput_EngineStatus");
            Assert.Equal(StringResources.VOICEINPUT_ERROR, (string)error["ErrorMsg"]);
            Assert.Equal("VOICEINPUT_ERROR", (string)error["ErrorCode"]);

            Engine.Raise(RecognizeEventType.transcribe_error, "{\"cause\":\"ALREADY_USED\"}", 2);
            Assert.Equal(StringResources.TRANSLATION_ALREADY_USED, (string)Next(ClientType.UI_ELEMENT, "Translation_EngineStatus")["ErrorMsg"]);
            // With 4, a JSON object without a cause gives TRANSLATION_ERROR; with 5, an unknown
            // cause gives TRANSLATION_UNKOWN_ERROR on the notes client.
            Engine.Raise(RecognizeEventType.transcribe_error, "{}", 4);
            error = Next(ClientType.Subtitle, "Subtitle_EngineStatus");
            Assert.Equal(StringResources.TRANSLATION_ERROR, (string)error["ErrorMsg"]);
            Assert.Equal("TRANSLATION_ERROR", (string)error["ErrorCode"]);
            Engine.Raise(RecognizeEventType.transcribe_error, "{\"cause\":\"SOMETHING_NEW\"}", 5);
            Assert.Equal(StringResources.TRANSLATION_UNKOWN_ERROR, (string)Next(ClientType.CLIENT_TYPE_NOTES, "VoiceToText_Data")["ErrorMsg"]);
        }

        [Fact]
        public void SoundLevelsPassOnlyWhileRunning()
        {
            // The third argument carries the intensity. Before any transcription has started, it
            // is forwarded to neither client.
            Engine.Raise(RecognizeEventType.sound_intensity, null, 10);
            None(ClientType.Subtitle, "VoiceInput_EngineStatus");
            None(ClientType.UI_ELEMENT, "Translation_EngineStatus");
            try
            {
                Engine.Raise(RecognizeEventType.transcribe_start, null, 1);
                Engine.Raise(RecognizeEventType.transcribe_start, null, 2);
                // The start events send status messages with the same commands that intensity
                // uses, so they are drained first; otherwise Next would return a start status
                // instead of the intensity.
                _service.Drain();
                Engine.Raise(RecognizeEventType.sound_intensity, null, 20);
                Assert.Equal(20, (int)Next(ClientType.Subtitle, "VoiceInput_EngineStatus")["Intensity"]);
                Assert.Equal(20, (int)Next(ClientType.UI_ELEMENT, "Translation_EngineStatus")["Intensity"]);
            }
            finally
            {
                Engine.Raise(RecognizeEventType.transcribe_stop, null, 1);
                Engine.Raise(RecognizeEventType.transcribe_stop, null, 2);
            }
            // The stop status messages are drained for the same reason, so that None below sees
            // only a possible intensity message.
            _service.Drain();
            Engine.Raise(RecognizeEventType.sound_intensity, null, 30);
            None(ClientType.Subtitle, "VoiceInput_EngineStatus");
            None(ClientType.UI_ELEMENT, "Translation_EngineStatus");
        }

        [Fact]
        public void TranscriptionServiceComesFromTheConfigurationElseTheAsrFallback()
        {
            // The file only has to exist; its content is never checked as audio.
            string file = Path.Combine(TestEnvironment.DataFolder, "meeting.wav");
            File.WriteAllText(file, "RIFF");
            // The transcribe_start report names the chosen service, and Formatting.None gives the
            // compact form the expected strings use.
            Func<Func<bool>, string> service = call => Reported(RecognizeEventType.transcribe_start, () => Assert.True(call())).ToString(Formatting.None);
            try
            {
                // zh-CN to en-US uses the configured service 20001 with transType 1. en-US to
                // en-US gives 10001 and fr-FR gives 10000, both with transType 2.
                Assert.Equal("{\"transType\":1,\"serviceId\":\"20001\"}", service(() => _engine.TranscribeStart(InputSourceType.INPUT_SOURCE_MIC, "zh-CN", "en-US", null, 0)));
                Assert.Equal("{\"transType\":2,\"serviceId\":\"10001\"}", service(() => _engine.TranscribeStart(InputSourceType.INPUT_SOURCE_MIC, "en-US", "en-US", null, 0)));
                Assert.Equal("{\"transType\":2,\"serviceId\":\"10000\"}", service(() => _engine.TranscribeStart(InputSourceType.INPUT_SOURCE_MIC, "fr-FR", "en-US", null, 0)));
                // File transcription uses the same configured service, but its fallback for fr-FR
                // is 1000, not the 10000 of live input. A file that is not there returns false.
                Assert.Equal("{\"transType\":1,\"serviceId\":\"20001\"}", service(() => _engine.TranscribeFile("zh-CN", "en-US", file)));
                Assert.Equal("{\"transType\":2,\"serviceId\":\"1000\"}", service(() => _engine.TranscribeFile("fr-FR", "en-US", file)));
                Assert.False(_engine.TranscribeFile("zh-CN", "en-US", file + ".missing"));
            }
            finally
            {
                // Stops whichever transcription was started last, including after a failed
                // assertion.
                _engine.TranscribeStop();
            }
        }

        [Fact]
        public async Task TextTranslationReturnsTheEngineAnswer()
        {
            Assert.Equal(Tuple.Create("你好", 0), await VoiceRecognizeController.TranscribeText("zh-CN", "en-US", "你好"));
            // An empty text returns an empty string with code 1; code 1 is also returned while the
            // engine is stopped in the last test.
            Assert.Equal(Tuple.Create("", 1), await VoiceRecognizeController.TranscribeText("zh-CN", "en-US", ""));
        }

        [Fact]
        public async Task TextTranslationTimesOutWhenNoAnswerComes()
        {
            // The engine is busy with an earlier report until the translation has given up.
            var given = new ManualResetEventSlim();
            // The busy handler blocks inside the vsi_authorized event for up to 15 s, well beyond
            // the translation's own timeout.
            RecognizeEventHanler busy = (e, m, v) => { if (e == RecognizeEventType.vsi_authorized) given.Wait(15000); };
            _engine.RecognizeEvent += busy;
            try
            {
                // Null sign-in values trigger the vsi_authorized event that the busy handler
                // blocks on.
                _engine.UpdateEvritraIdStatus(null, null, null, null);
                var result = await VoiceRecognizeController.TranscribeText("zh-CN", "en-US", "你好");
                Assert.Equal((int)TranscribeErrorCode.ErrorCode_TimeOut, result.Item2);
                Assert.Null(result.Item1);
            }
            finally
            {
                // Releasing the blocked handler before detaching it lets events that queued behind
                // it flow again.
                given.Set();
                _engine.RecognizeEvent -= busy;
            }
        }

        [Fact]
        public void BalanceEventsAndAccountCallsReachTheVoiceClient()
        {
            Engine.Raise(RecognizeEventType.account_change, "{\"type\":\"BAL_ALARM\"}");
            // A message of type BAL_ALARM yields AvailableTime_Alarm with availabletime "0" and
            // the raw event text echoed as the message.
            var alarm = JObject.Parse((string)Next(ClientType.Voice, "AvailableTime_Alarm"));
            Assert.Equal("0", (string)alarm["content"]["availabletime"]);
            Assert.Equal("{\"type\":\"BAL_ALARM\"}", (string)alarm["content"]["message"]);
            // BAL_SUPPL yields AvailableTime_Supply with an empty message.
            Engine.Raise(RecognizeEventType.account_change, "BAL_SUPPL");
            var supply = JObject.Parse((string)Next(ClientType.Voice, "AvailableTime_Supply"));
            Assert.Equal("availabletime_supply", (string)supply["command"]);
            Assert.Equal("", (string)supply["content"]["message"]);
            Engine.Raise(RecognizeEventType.account_change, "BAL_OTHER");
            // Passing the common prefix makes any AvailableTime command a failure for an
            // unrecognised type.
            None(ClientType.Voice, "AvailableTime");

            Assert.True(PaymentManager.Instance.UpdateAvailableTime());
            Assert.Equal("0", (string)JObject.Parse((string)Next(ClientType.Voice, "AvailableTime_AccountChange"))["content"]["availabletime"]);
            Assert.Equal("0", _engine.GetAvailableTime());
            // The charge reply is JSON with result "fail" and the card code echoed back.
            var charge = JObject.Parse(_engine.AccountCharge("CARD-1"));
            Assert.Equal("fail", (string)charge["result"]);
            Assert.Equal("CARD-1", (string)charge["code"]);
            Assert.Null(_engine.GetPurchaseURL());
        }

        [Fact]
        public void NotesEngineStatusQueryIsAnsweredAtOnceOrAfterTheFirstUpdate()
        {
            const string query = "{\"Msg\":\"VoiceEngineStatus\",\"Command\":\"VoiceEngineStatus_Query\",\"Content\":\"\"}";
            var notes = NotesVoiceEngineStatusManager.Instance;
            _service[ClientType.CLIENT_TYPE_NOTES].Send(1, query);
            // An initialized status manager answers the query at once with both enable flags and
            // the language configuration.
            var status = Next(ClientType.CLIENT_TYPE_NOTES, "VoiceEngineStatus_QueryResult");
            Assert.True((bool)status["VoiceEngineEnable"]);
            Assert.True((bool)status["VoiceToTextEnable"]);
            Assert.NotNull(status["LanguagesConfig"]["FromLanguages"]);

            // Once it is marked uninitialized the query is held, and it is answered only after
            // UpdateVoiceEngineStatus succeeds.
            notes.IsInitialized = false;
            _service[ClientType.CLIENT_TYPE_NOTES].Send(2, query);
            None(ClientType.CLIENT_TYPE_NOTES, "VoiceEngineStatus_QueryResult");
            Assert.True(notes.UpdateVoiceEngineStatus());
            Assert.True((bool)Next(ClientType.CLIENT_TYPE_NOTES, "VoiceEngineStatus_QueryResult")["VoiceEngineEnable"]);
        }

        [Fact]
        public async Task RemainingCallsReachTheEngine()
        {
            Assert.True(_engine.SetVSILocation("中国", "北京", "北京"));
            Assert.True(_engine.SetContext("{\"app\":\"notes\"}"));
            _engine.SetVoiceStatus(VOICE_STATUS_TYPE.VOICE_STATUS_CLIENT_AVAILABLE, 1, "ready");
            // UpdateCertSymbol returns 3 for the three bytes passed.
            Assert.Equal(3, _engine.UpdateCertSymbol(new byte[] { 1, 2, 3 }));
            Assert.True(_engine.SwitchRegion(15, "cn", "zh-CN", "prod"));

            _engine.UpdateEvritraIdStatus("user-2", "token-2", "dev-2", "app-2");
            var vsi = Next(ClientType.Voice, "Property_Vsi");
            Assert.Equal("user-2", (string)vsi["EvritraID"]);
            Assert.Equal("token-2", (string)vsi["AuthToken"]);
            // Null sign-in values reset the EvritraID to "anonymous".
            _engine.UpdateEvritraIdStatus(null, null, null, null);
            Assert.Equal("anonymous", (string)Next(ClientType.Voice, "Property_Vsi")["EvritraID"]);

            // Once the engine is stopped, every call below refuses: false returns, and code 1 from
            // TranscribeText.
            _engine.Unintial();
            try
            {
                Assert.False(_engine.IsInited);
                Assert.False(_engine.SetContext("{}"));
                Assert.False(_engine.SwitchRegion(15, "cn", "zh-CN", "prod"));
                Assert.False(_engine.TranscribeStart(InputSourceType.INPUT_SOURCE_MIC, "zh-CN", "en-US", null, 1));
                Assert.Equal(1, (await VoiceRecognizeController.TranscribeText("zh-CN", "en-US", "你好")).Item2);
            }
            finally
            {
                // The engine restarts with the same arguments the vsi_connected report showed, and
                // the new Property_Vsi must carry an AuthToken again.
                Assert.True(_engine.Initial(15, "cn", "zh-CN", "prod"));
            }
            Assert.NotNull((string)Next(ClientType.Voice, "Property_Vsi")["AuthToken"]);
        }
    }
}
