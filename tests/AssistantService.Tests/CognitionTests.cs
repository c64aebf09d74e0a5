/*
 * Drives the running service with simulated engine events and checks what each test client
 * receives: cognition statuses on the Desktop client, dialog lines on the PA client, module
 * commands on the Assistant and caption clients, and spoken text read from the service log. Each
 * test starts with multi-round voice off and the status at standby, with earlier client lines
 * drained and a log mark taken, and ends by restoring that state. Helpers wait for the next line
 * containing a given text, so a null result means nothing matched within the timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Evritra.Voice.AssistantService;
using Evritra.Voice.Common;
using Evritra.Voice.Localization.Service;
using Evritra.Voice.Localization.Skills;
using Evritra.Voice.Message;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Evritra.Voice.Tests
{
    /// <summary>
    /// A recognised command from the engine through VoiceServiceController to its module, with the
    /// cognition status (Desktop client), dialog lines (PA client) and speech that follow. JSON is
    /// written with single quotes here and sent with double quotes.
    /// </summary>
    [Collection("Service")]
    public class CognitionTests : IDisposable
    {
        private readonly ServiceFixture _service;
        private readonly TestClient _pa, _desktop, _assistant, _caption;
        /// <summary>
        /// Log position taken after the reset, so Spoken sees only lines written during this test.
        /// </summary>
        private readonly long _logMark;

        public CognitionTests(ServiceFixture service)
        {
            _service = service;
            _pa = service[ClientType.PA];
            _desktop = service[ClientType.Desktop];
            _assistant = service[ClientType.Assistant];
            _caption = service[ClientType.LIVE_CAPTION];
            // Reset comes before Drain so lines caused by the reset itself are cleared before the
            // test, and the log mark comes last so neither shows up in Spoken.
            Reset();
            _service.Drain();
            _logMark = ServiceLog.Mark();
        }

        public void Dispose()
        {
            // Resetting again keeps a test that leaves multi-round on or a task running from
            // affecting the next test in the shared Service collection.
            Reset();
        }

        /// <summary>
        /// Multi-round voice off and the status at standby, which also stops the processing timer.
        /// </summary>
        private static void Reset()
        {
            VoiceRecognizeController.Instance.SetMultiRoundVoice(false);
            VoiceCognitionStatusManager.Instance.SetStatus(EngineCognitionStatus.Standby);
        }

        private static void Raise(RecognizeEventType evt, string json = null)
        {
            // Every single quote becomes a double quote, so test JSON cannot contain an apostrophe
            // in its text; a null payload stays null for events such as vsi_disconnect.
            Engine.Raise(evt, json?.Replace('\'', '"'));
        }

        /// <summary>
        /// The engine's part of one request: start, the recognised text, then the semantic.
        /// </summary>
        private static void Recognise(string semantic)
        {
            // recognize_start must come first: StaleEventsAreSkipped shows that results raised
            // without it are ignored.
            Raise(RecognizeEventType.recognize_start, "passive");
            Raise(RecognizeEventType.asr_result, "{'text':'你好','finished':'true'}");
            Raise(RecognizeEventType.recognize_result, semantic);
        }

        private static void Reply(TestClient client, JObject line, string json)
        {
            // The reply echoes the Serialnum of the service's line, which is how the service pairs
            // it with the message it is waiting on.
            client.Send((ushort)line["Serialnum"], json.Replace('\'', '"'), reply: true);
        }

        /// <summary>
        /// The message of the next line containing the text; null when none comes.
        /// </summary>
        private static JObject Next(TestClient client, string text, int timeoutMs = 3000)
        {
            var line = client.WaitFor(text, timeoutMs);
            return line == null ? null : TestClient.Message(line);
        }

        /// <summary>
        /// The next cognition status of that value sent to the Desktop client; null when none comes.
        /// </summary>
        private JToken Status(EngineCognitionStatus status, int timeoutMs = 3000)
        {
            // Matches the raw text "Status":n followed by a comma, so Final does not also match a
            // two-digit value that starts with the same digit; the status object sits under
            // Content.Content.
            return Next(_desktop, "\"Status\":" + (int)status + ",", timeoutMs)?["Content"]["Content"];
        }

        private void AssertFinal(string result, int timeoutMs = 3000)
        {
            // A missing Final gives null, which fails against the expected result string.
            Assert.Equal(result, Status(EngineCognitionStatus.Final, timeoutMs)?["Result"]?.ToString());
        }

        private void AssertListening(string source)
        {
            // Listening again means a TriggerWakeup with the expected source and no panel hide
            // within 300 ms.
            Assert.Equal(source, Status(EngineCognitionStatus.TriggerWakeup)?["Source"]?.ToString());
            Assert.Null(_desktop.WaitFor("Cognition_HidePanel", 300));
        }

        private void AssertTaskEnded()
        {
            // An ended task shows on the Desktop client as both a panel hide and a standby status.
            Assert.NotNull(_desktop.WaitFor("Cognition_HidePanel"));
            Assert.NotNull(Status(EngineCognitionStatus.Standby));
        }

        /// <summary>
        /// The content of the next dialog line with this text sent to the PA client.
        /// </summary>
        private JToken Dialog(string text, int timeoutMs = 3000)
        {
            // Matches "text":"value" in the lower-case dialog message, whose content holds text,
            // isasr, ismultiround and isfinished.
            return Next(_pa, "\"text\":\"" + text + "\"", timeoutMs)?["content"];
        }

        /// <summary>
        /// What the service has spoken since the test began, read from its log.
        /// </summary>
        private List<string> Spoken()
        {
            // Each Speech log line carries the spoken text after " text="; the offset 6 skips that
            // marker, and TrimEnd drops a trailing carriage return.
            return ServiceLog.Since(_logMark).Split('\n')
                .Where(l => l.Contains("TextSpeechController::Speech "))
                .Select(l => l.Substring(l.IndexOf(" text=") + 6).TrimEnd('\r')).ToList();
        }

        /// <summary>
        /// A full request: wake-up, the recognised speech shown as a user line (isasr true) with
        /// Processing, then the module's reply shown as a service line and Final process_success.
        /// </summary>
        [Fact]
        public void RecognisedCommandMovesTheStatusAndReachesItsModule()
        {
            Raise(RecognizeEventType.recognize_start, "passive");
            Assert.Equal("passive", Status(EngineCognitionStatus.TriggerWakeup)?["Source"]?.ToString());
            Raise(RecognizeEventType.asr_result, "{'text':'讲个笑话','finished':'true'}");
            Assert.True((bool)Dialog("讲个笑话")["isasr"]);
            Assert.NotNull(Status(EngineCognitionStatus.Processing));
            Raise(RecognizeEventType.recognize_result, "{'service':'Chat','content':{'reply':'从前有座山'}}");
            Assert.False((bool)Dialog("从前有座山")["isasr"]);
            AssertFinal("process_success");
        }

        [Fact]
        public void StaleEventsAreSkipped()
        {
            // No recognize_start came first, so these results belong to no request: nothing
            // reaches the PA client and no Processing follows.
            Raise(RecognizeEventType.asr_result, "{'text':'迟到的话','finished':'true'}");
            Raise(RecognizeEventType.recognize_result, "{'service':'Chat','content':{'reply':'迟到的回答'}}");
            Assert.Null(_pa.WaitFor("迟到", 300));
            Assert.Null(Status(EngineCognitionStatus.Processing, 100));

            Recognise("{'service':'Chat','content':{'reply':'第一个回答'}}");
            AssertFinal("process_success");
            // Once the request has its Final, a second result for it is dropped, with no dialog
            // line and no second Final.
            Raise(RecognizeEventType.recognize_result, "{'service':'Chat','content':{'reply':'第二个回答'}}");
            Assert.Null(Dialog("第二个回答", 300));
            Assert.Null(Status(EngineCognitionStatus.Final, 100));
        }

        [Fact]
        public void UnavailableModuleFailsAndItsReasonIsShownAndSpoken()
        {
            // With the engine disconnected the media card module is unavailable; its reason is
            // shown, spoken once and reported as process_fail, and no mediacard line goes out.
            Raise(RecognizeEventType.vsi_disconnect);
            try
            {
                _service.Drain();
                Recognise("{'service':'MEDIACARD','entryPage':{'url':'https://media.example/1'}}");
                AssertFinal("process_fail");
                Assert.NotNull(Dialog(StringResources.LVA_SERVICE_VSIDISCONNECT_ERROR));
                AssertTaskEnded();
                Assert.Equal(new[] { StringResources.LVA_SERVICE_VSIDISCONNECT_ERROR }, Spoken());
                Assert.Null(_caption.WaitFor("mediacard", 100));

                // A service that no module owns is not failed for the media card's reason.
                Recognise("{'service':'Music'}");
                // No module owns Music, so the result is process_none rather than process_fail.
                AssertFinal("process_none");
                AssertTaskEnded();
            }
            finally
            {
                // Re-authorising in finally leaves the engine connected for later tests even when
                // an assertion fails.
                Raise(RecognizeEventType.vsi_authorized, "{'uid':'anonymous','token':'test'}");
            }
        }

        [Fact]
        public void ChatReplyWithUrlGoesToTheAssistantAndEndsTheTask()
        {
            // Injects text and semantic directly, without engine events; a Chat reply with a url
            // goes to the Assistant as urldialog instead of being shown on the PA client.
            VoiceRecognizeController.Instance.SimulateSkillCommandReceived("打开网页",
                "{'service':'Chat','content':{'reply':'已为您打开','url':'https://example.com','autorun':true}}".Replace('\'', '"'));
            var content = Next(_assistant, "urldialog")["content"];
            Assert.Equal("https://example.com", content["url"].ToString());
            Assert.Equal("已为您打开", content["reply"].ToString());
            Assert.True((bool)content["autorun"]);
            Assert.Null(Dialog("已为您打开", 100));
            AssertFinal("process_success");
            // The task ends only after speech_final, once the reply has been spoken.
            Raise(RecognizeEventType.speech_final);
            AssertTaskEnded();
        }

        [Fact]
        public void RepeatedWakeWordReplyListensAgain()
        {
            // This exact reply makes the service listen again with source wake_keyword after
            // speech ends, instead of ending the task.
            Recognise("{'service':'Chat','content':{'reply':'我已经被唤醒过了，能为您做些什么'}}");
            Assert.NotNull(Dialog("我已经被唤醒过了，能为您做些什么"));
            AssertFinal("process_success");
            Raise(RecognizeEventType.speech_final);
            AssertListening("wake_keyword");
        }

        [Fact]
        public void HelpSpeaksItsPromptShowsTheContentAndEnds()
        {
            // USER_SOLICITED gives the prompt 你可以这样说, and the help content goes to the caption
            // client as show_content.
            Recognise("{'service':'HELP','content':{'helpReason':'USER_SOLICITED'}}");
            Assert.Equal("show_content", Next(_caption, "\"help\"")["command"].ToString());
            AssertFinal("process_success");
            AssertTaskEnded();
            Assert.Equal(new[] { "你可以这样说" }, Spoken());
        }

        [Fact]
        public void HelpPromptFollowsTheReason()
        {
            // NOT_UNDERSTANDABLE and an absent reason give different prompts, and Spoken lists
            // them in the order they were said.
            Recognise("{'service':'HELP','content':{'helpReason':'NOT_UNDERSTANDABLE'}}");
            AssertTaskEnded();
            Recognise("{'service':'HELP','content':{}}");
            AssertTaskEnded();
            Assert.Equal(new[] { "我没有听明白，换个说法吧", "对不起我没听清，你可以这样说" }, Spoken());
        }

        [Fact]
        public void FeedbackAndIdiomListenAgainUntilTheSessionEnds()
        {
            // Feedback is marked multi-round and unfinished, so after speech_final the service
            // listens again with source passive.
            Recognise("{'service':'FEEDBACK','content':{'reply':'请说说您的建议'}}");
            var feedback = Dialog("请说说您的建议");
            Assert.True((bool)feedback["ismultiround"]);
            Assert.False((bool)feedback["isfinished"]);
            AssertFinal("process_success");
            Raise(RecognizeEventType.speech_final);
            AssertListening("passive");

            // shouldEndSession True marks the idiom line finished, and the task ends after
            // speech_final.
            Recognise("{'service':'IDIOM','content':{'reply':'游戏结束','content':{'shouldEndSession':'True'}}}");
            Assert.True((bool)Dialog("游戏结束")["isfinished"]);
            AssertFinal("process_success");
            Raise(RecognizeEventType.speech_final);
            AssertTaskEnded();
        }

        [Fact]
        public void EmptyFeedbackOrIdiomReplyEndsTheTask()
        {
            // Without a reply, feedback fails and ends the task even though shouldEndSession is
            // false.
            Recognise("{'service':'FEEDBACK','content':{'content':{'shouldEndSession':'false'}}}");
            AssertFinal("process_fail");
            AssertTaskEnded();
            Recognise("{'service':'IDIOM','content':{'content':{'shouldEndSession':'true'}}}");
            AssertTaskEnded();
            // The idiom Final is not asserted above, so its remaining lines are drained before the
            // next request is checked.
            _service.Drain();
            Recognise("{'service':'IDIOM','content':{}}");
            AssertFinal("process_fail");
            AssertTaskEnded();
        }

        [Fact]
        public void MediaCardEntryPageGoesToTheCaptionAndItsAnswerIsSpoken()
        {
            // Only an https entry page is sent to the caption client; the reply's Response is
            // shown and spoken, and Result PROCESS_SUCCESS gives process_success.
            Recognise("{'service':'MEDIACARD','entryPage':{'url':'https://media.example/song'}}");
            var line = _caption.WaitFor("mediacard");
            Assert.Equal("https://media.example/song", TestClient.Message(line)["content"]["entryPage"]["url"].ToString());
            Reply(_caption, line, "{'Response':'正在为您播放','Result':'PROCESS_SUCCESS'}");
            AssertFinal("process_success");
            Assert.NotNull(Dialog("正在为您播放"));
            AssertTaskEnded();
            Assert.Equal(new[] { "正在为您播放" }, Spoken());
        }

        [Fact]
        public void MediaCardLeavesOtherUrlsAndOpenQaTakesTheAnswer()
        {
            // An http entry page is left alone: process_none, and no mediacard line reaches the
            // caption client.
            Recognise("{'service':'MEDIACARD','entryPage':{'url':'http://media.example/song'}}");
            AssertFinal("process_none");
            AssertTaskEnded();
            Assert.Null(_caption.WaitFor("mediacard", 100));

            Raise(RecognizeEventType.recognize_start, "passive");
            Raise(RecognizeEventType.asr_result, "{'text':'北京天气','finished':'true'}");
            // recognize_result is raised on another task because the call blocks until the caption
            // client replies; OPENQA sends its query as a mediacard message, and a numeric Result
            // 1 also counts as success.
            var raised = Task.Run(() => Raise(RecognizeEventType.recognize_result, "{'service':'OPENQA','data':{'query':'北京天气'}}"));
            var line = _caption.WaitFor("mediacard");
            Assert.Equal("北京天气", TestClient.Message(line)["content"]["query"].ToString());
            Reply(_caption, line, "{'Response':'北京今天晴','Result':1}");
            Assert.True(raised.Wait(5000));
            AssertFinal("process_success");
            Assert.NotNull(Dialog("北京今天晴"));
            AssertTaskEnded();
        }

        [Fact]
        public void UnansweredClientGivesTheTimeOutText()
        {
            // The meeting command is never answered, and neither is the mediacard message of the
            // OPENQA request raised after it, so the raise is given ReplyTimeout plus 3 s to
            // return.
            Recognise("{'service':'AIMEETING','content':{'action':'RejectMeeting'}}");
            Assert.NotNull(_caption.WaitFor("aimeeting_control"));
            var raised = Task.Run(() => Raise(RecognizeEventType.recognize_result, "{'service':'OPENQA','data':{'query':'天气'}}"));
            Assert.NotNull(_caption.WaitFor("mediacard"));
            Assert.True(raised.Wait(ServerMessageController.ReplyTimeout + 3000));
            var shown = new List<string>();
            JObject message;
            while (shown.Count < 2 && (message = Next(_pa, "\"isasr\":false", 1000)) != null)
            {
                shown.Add(message["content"]["text"].ToString());
            }
            // Each unanswered message yields its own time-out text; they can arrive in either
            // order, so both lists are sorted by length before comparing.
            var texts = new[] { "处理超时！", StringResources.COGNITION_PROCESS_TIMEOUT };
            Assert.Equal(texts, shown.OrderBy(t => t.Length));
            // Each timed-out request reports its own Final process_fail.
            AssertFinal("process_fail");
            AssertFinal("process_fail");
            AssertTaskEnded();
            Assert.Equal(texts, Spoken().OrderBy(t => t.Length));
        }

        [Fact]
        public void MeetingCommandGoesToTheCaptionAndItsResultIsSpoken()
        {
            // The SKI.date and SKI.time values are joined with a space into datetime, giving
            // 2024-05-01 10:00, and the event value becomes subject.
            Recognise("{'service':'AIMEETING','content':{'action':'CreateMeeting'},'data':{'properties':[{'key':'SKI.date','values':['2024-05-01']},"
                + "{'key':'SKI.time','values':['10:00']},{'key':'event','values':['周会']}]}}");
            var line = _caption.WaitFor("aimeeting_control");
            var content = TestClient.Message(line)["content"];
            Assert.Equal("CreateMeeting", content["action"].ToString());
            Assert.Equal("2024-05-01 10:00", content["datetime"].ToString());
            Assert.Equal("周会", content["subject"].ToString());
            // Command operation_result with result success gives process_success, and its response
            // is shown and spoken.
            Reply(_caption, line, "{'command':'operation_result','content':{'result':'success','response':'会议已创建'}}");
            AssertFinal("process_success");
            Assert.NotNull(Dialog("会议已创建"));
            AssertTaskEnded();
            Assert.Equal(new[] { "会议已创建" }, Spoken());
        }

        [Fact]
        public void MeetingJoinRejectAndOtherActions()
        {
            // With several properties, the value of the last one, 评审会, is expected as
            // selectedmeeting.
            Recognise("{'service':'AIMEETING','content':{'action':'JoinMeeting'},'data':{'properties':[{'key':'a','values':['周会']},{'key':'b','values':['评审会']}]}}");
            var line = _caption.WaitFor("aimeeting_control");
            Assert.Equal("评审会", TestClient.Message(line)["content"]["selectedmeeting"].ToString());
            Reply(_caption, line, "{'command':'operation_result','content':{'result':'fail','response':'没有找到会议'}}");
            AssertFinal("process_fail");
            Assert.NotNull(Dialog("没有找到会议"));
            AssertTaskEnded();

            Recognise("{'service':'AIMEETING','content':{'action':'RejectMeeting'}}");
            line = _caption.WaitFor("aimeeting_control");
            // RejectMeeting sends only its action, and a reply whose command is not
            // operation_result fails even with result success.
            Assert.Equal(new JObject { { "action", "RejectMeeting" } }, TestClient.Message(line)["content"]);
            Reply(_caption, line, "{'command':'other','content':{'result':'success'}}");
            AssertFinal("process_fail");
            AssertTaskEnded();

            // QueryMeeting is sent to no client and gives process_none.
            Recognise("{'service':'AIMEETING','content':{'action':'QueryMeeting'}}");
            AssertFinal("process_none");
            AssertTaskEnded();
            Assert.Null(_caption.WaitFor("aimeeting_control", 100));
        }

        [Fact]
        public void LocalCommandReachesTheAssistant()
        {
            // A template result bypasses cognition: its content goes to the Assistant with the
            // module as command, isvoicequery false and iscard true.
            Raise(RecognizeEventType.template_result, "{'action':'auxControl_command','target':'','content':{'action':'单曲循环'},'module':'common'}");
            var message = Next(_assistant, "单曲循环");
            Assert.Equal(new JObject { { "action", "单曲循环" } }, message["content"]);
            Assert.Equal("common", message["command"].ToString());
            Assert.False((bool)message["isvoicequery"]);
            Assert.True((bool)message["iscard"]);
        }

        [Fact]
        public void LocalCommandTypeFollowsModuleAndProperty()
        {
            // Module MeetingArrange maps to aimeeting_control with the target copied into content.
            Raise(RecognizeEventType.template_result, "{'content':{'action':'创建会议'},'module':'MeetingArrange','target':'周会'}");
            var meeting = Next(_assistant, "创建会议");
            Assert.Equal("aimeeting_control", meeting["command"].ToString());
            Assert.Equal("周会", meeting["content"]["target"].ToString());
            // A property of 酷狗 selects service music, an H5_CARD_RENDERER result keeps its card
            // field, and a result without an action sends nothing.
            Raise(RecognizeEventType.template_result, "{'action':'下一首','property':'酷狗'}");
            Assert.Equal("music", Next(_assistant, "下一首")["service"].ToString());
            Raise(RecognizeEventType.template_result, "{'action':'render','module':'H5_CARD_RENDERER','card':1}");
            Assert.Equal(1, (int)Next(_assistant, "render")["card"]);
            Raise(RecognizeEventType.template_result, "{'module':'common','target':'无动作'}");
            Assert.Null(_assistant.WaitFor("无动作", 300));
        }

        [Fact]
        public void ProcessingTimeOutSpeaksAPhraseThenStandby()
        {
            // No result follows the speech, so the processing timer runs out within 16 s: Final
            // timeout, then one of three phrases shown and spoken, then standby.
            Raise(RecognizeEventType.recognize_start, "passive");
            Raise(RecognizeEventType.asr_result, "{'text':'没有回音','finished':'true'}");
            Assert.NotNull(Status(EngineCognitionStatus.Processing));
            AssertFinal("timeout", 16000);
            var phrase = Next(_pa, "\"isasr\":false")["content"]["text"].ToString();
            Assert.Contains(phrase, new[] { SpeechStrings.Processing_Timeout_PRC1, SpeechStrings.Processing_Timeout_PRC2, SpeechStrings.Processing_Timeout_PRC3 });
            Assert.NotNull(Status(EngineCognitionStatus.Standby));
            Assert.Equal(new[] { phrase }, Spoken());
        }

        [Fact]
        public void TaskEndListensAgainWithMultiRoundElseHidesThePanel()
        {
            // With multi-round on, the end of a task starts listening again with source passive;
            // with it off, the task ends.
            VoiceRecognizeController.Instance.SetMultiRoundVoice(true);
            VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.Chat);
            AssertListening("passive");
            VoiceRecognizeController.Instance.SetMultiRoundVoice(false);
            VoiceServiceController.Instance.OnVoiceTaskEndEvent(ServiceType.Chat);
            AssertTaskEnded();
        }

        [Fact]
        public void DialogLinesReachThePa()
        {
            var dialogs = DialogManager.Instance;
            // AddDialog sends under service dialog unless a service is given; AddDialogV2 sends
            // the Cognition_AddDialog form with its fields under Content.Content.
            Assert.True(dialogs.AddDialog("甲", true, true, false));
            var line = Next(_pa, "甲");
            Assert.Equal("dialog", line["service"].ToString());
            Assert.Equal(new JObject { { "text", "甲" }, { "isasr", true }, { "ismultiround", true }, { "isfinished", false } }, line["content"]);
            Assert.True(dialogs.AddDialog("idiom", "乙"));
            Assert.Equal("idiom", Next(_pa, "乙")["service"].ToString());
            Assert.True(dialogs.AddDialog(new JValue("丙")));
            Assert.Equal("dialog", Next(_pa, "丙")["service"].ToString());
            Assert.True(dialogs.AddDialog("feedback", new JValue("丁")));
            Assert.Equal("feedback", Next(_pa, "丁")["service"].ToString());
            Assert.True(dialogs.AddDialogV2("戊", true));
            var v2 = Next(_pa, "戊");
            Assert.Equal("Cognition_AddDialog", v2["Command"].ToString());
            Assert.True((bool)v2["Content"]["Content"]["IsASR"]);

            // Empty or null text returns false; WaitFor with an empty string matches any line, so
            // null proves the PA client got nothing at all.
            Assert.False(dialogs.AddDialog(""));
            Assert.False(dialogs.AddDialog("idiom", (string)null));
            Assert.False(dialogs.AddDialog((JToken)null));
            Assert.False(dialogs.AddDialogV2(""));
            Assert.Null(_pa.WaitFor("", 300));
        }
    }
}
