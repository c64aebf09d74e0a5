/*
 * Sends the current available-time value to voice clients as JSON messages. Each public method
 * reads the value from VoiceRecognizeController, formats it with
 * MessageAssembler.AvailableTimeResponse, wraps the text in a ContentData inside a ServiceMessage
 * whose Msg is "Others", serializes it with Json.NET and hands it to ServerMessageController for
 * ClientType.Voice. SentAvailabelTimeChanged picks an alarm or a supply variant from markers in
 * the incoming text, while UpdateAvailableTime always sends the account-change variant. The class
 * keeps no state beyond its lazily created single instance, and both methods log exceptions and
 * return false instead of throwing.
 */
using Evritra.Voice.AssistantService.Setting;
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using Newtonsoft.Json;
using System;

namespace Evritra.Voice.AssistantService.Module.Payment
{
    class PaymentManager
    {
        /// <summary>
        /// Used as the class tag in every log entry written here.
        /// </summary>
        static private string ClassName = typeof(PaymentManager).Name;
        /// <summary>
        /// Single shared instance, created on first access to Instance and guarded by _sLock while
        /// it is created.
        /// </summary>
        private static PaymentManager _sInstance = null;
        private static object _sLock = new object();

        /// <summary>
        /// Private, so Instance is the only way to obtain an object.
        /// </summary>
        private PaymentManager()
        {

        }

        public static PaymentManager Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists; the inner check stops
                // two threads that both saw null from creating two instances.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new PaymentManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Returns true only when a message was built and SendMessage reported success. A null or
        /// empty msg, or one holding neither marker, sends nothing and returns false, as does any
        /// exception after it is logged.
        /// </summary>
        public bool SentAvailabelTimeChanged(string msg)
        {
            bool ret = false;
            try
            {
                Logger.Instance.Info(ClassName, "SentAvailabelTimeChanged", "Get available time change event.");

                if (!string.IsNullOrEmpty(msg))
                {
                    // Substring match, tested before BAL_SUPPL, so a msg containing both markers
                    // is sent as an alarm.
                    if (msg.Contains("BAL_ALARM"))
                    {
                        string strAvailableTime = VoiceRecognizeController.Instance.GetAvailableTime();

                        // The alarm variant passes the incoming msg through as the third argument,
                        // where the supply and account-change variants pass an empty string.
                        string resultMsg = MessageAssembler.AvailableTimeResponse("availabletime_alarm", strAvailableTime, msg);
                        ContentData dataContent = new ContentData()
                        {
                            Name = "AvailableTime_Alarm",
                            Content = resultMsg,
                            ContentType = typeof(string),
                            UnSerializable = true,
                            CommandResult = true,
                        };
                        ServiceMessage systemMessage = new ServiceMessage()
                        {
                            Msg = "Others",
                            Command = "AvailableTime_Alarm",
                            Content = dataContent,
                        };
                        // The whole ServiceMessage, nested ContentData included, becomes one JSON
                        // string.
                        string message = JsonConvert.SerializeObject(systemMessage);

                        // ret carries the transport's own result, so a failed send surfaces as
                        // false to the caller.
                        ret = ServerMessageController.Instance.SendMessage(message, ClientType.Voice);

                        Logger.Instance.Info(ClassName, "SentAvailabelTimeChanged", "Available time alarm is sent.");
                    }
                    else if (msg.Contains("BAL_SUPPL"))
                    {
                        string strAvailableTime = VoiceRecognizeController.Instance.GetAvailableTime();

                        string resultMsg = MessageAssembler.AvailableTimeResponse("availabletime_supply", strAvailableTime, "");
                        ContentData dataContent = new ContentData()
                        {
                            Name = "AvailableTime_Supply",
                            Content = resultMsg,
                            ContentType = typeof(string),
                            UnSerializable = true,
                            CommandResult = true,
                        };
                        ServiceMessage systemMessage = new ServiceMessage()
                        {
                            Msg = "Others",
                            Command = "AvailableTime_Supply",
                            Content = dataContent,
                        };
                        string message = JsonConvert.SerializeObject(systemMessage);

                        ret = ServerMessageController.Instance.SendMessage(message, ClientType.Voice);

                        Logger.Instance.Info(ClassName, "SentAvailabelTimeChanged", "Supply available time is sent.");
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "SentAvailabelTimeChanged", "Exception message is: {0}.", e.Message);
            }

            return ret;
        }

        /// <summary>
        /// Builds and sends the account-change variant with no input check, returning SendMessage's
        /// result or false after a logged exception.
        /// </summary>
        public bool UpdateAvailableTime()
        {
            bool ret = false;
            try
            {
                string strAvailableTime = VoiceRecognizeController.Instance.GetAvailableTime();

                string resultMsg = MessageAssembler.AvailableTimeResponse("availabletime_accountchange", strAvailableTime, "");
                ContentData dataContent = new ContentData()
                {
                    Name = "AvailableTime_AccountChange",
                    Content = resultMsg,
                    ContentType = typeof(string),
                    UnSerializable = true,
                    CommandResult = true,
                };
                ServiceMessage systemMessage = new ServiceMessage()
                {
                    Msg = "Others",
                    Command = "AvailableTime_AccountChange",
                    Content = dataContent,
                };
                string message = JsonConvert.SerializeObject(systemMessage);

                ret = ServerMessageController.Instance.SendMessage(message, ClientType.Voice);

                Logger.Instance.Info(ClassName, "UpdateAvailableTime", "Update available time information.");
            }
            catch (Exception e)
            {
                Logger.Instance.Error(ClassName, "UpdateAvailableTime", "Exception message is: {0}.", e.Message);
            }

            return ret;
        }
    }
}
