/*
 * Holds the voice engine availability reported to the Notes client and answers its status queries,
 * holding each answer until settings have been loaded once. UpdateVoiceEngineStatus copies
 * availability and language settings from VoicePropertyManager and marks the manager initialized
 * on its first run. It then fires OnInitialized and pushes an update. QueryVoiceEngineStatus
 * replies at once when initialized; otherwise it subscribes a one-shot handler that replies on
 * that first update. VoiceEngineStatus is both the shared data and the lock that guards it.
 */
using System;

using Newtonsoft.Json;

namespace Evritra.Voice.VoiceEngine
{
    class NotesVoiceEngineStatusManager
    {
        private NotesVoiceEngineStatusManager()
        {
            // Created once here and never replaced within this class, so it can serve as the lock
            // object for every method below.
            VoiceEngineStatus = new NotesVoiceEngineStatusData();
        }

        private static NotesVoiceEngineStatusManager _sInstance;
        public static NotesVoiceEngineStatusManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new NotesVoiceEngineStatusManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        private static string ClassName = typeof(NotesVoiceEngineStatusManager).Name;
        private static object _sLock = new object();

        public NotesVoiceEngineStatusData VoiceEngineStatus { get; private set; }

        public Action OnInitialized;
        public bool IsInitialized { get; set; }

        #region API

        /// <summary>
        /// Returns at once. The work runs on a thread-pool task, and any exception from it is
        /// logged rather than reaching the caller.
        /// </summary>
        public void QueryVoiceEngineStatus()
        {
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    OnQueryRequest();
                }
                catch (Exception ex)
                {
                    Common.Logger.Instance.Error(ClassName, "QueryVoiceEngineStatus", "Exception: {0}", ex.Message);
                    return false;
                }
                return false;
            });
        }

        public bool UpdateVoiceEngineStatus()
        {
            try
            {
                var lockContent = VoiceEngineStatus;
                lock (lockContent)
                {
                    VoiceEngineStatus.VoiceEngineEnable = Setting.VoicePropertyManager.Instance.IsVsiAvailable;
                    VoiceEngineStatus.VoiceToTextEnable = true;
                    VoiceEngineStatus.LanguagesConfig = Setting.VoicePropertyManager.Instance._vsiProperty?.VoiceToTextConfig;
                    // Fires only on the first update. OnInitialized runs while this thread holds
                    // the lock, and OnInitializedEvent takes the same lock again, which Monitor
                    // allows on one thread. The pending query is therefore answered with the
                    // values just set.
                    if (!IsInitialized)
                    {
                        IsInitialized = true;
                        OnInitialized?.Invoke();
                    }
                }
                
                var sendMessage = JsonConvert.SerializeObject(new NotesServiceMessage
                {
                    Msg = "VoiceEngineStatus",
                    Command = "VoiceEngineStatus_Update",
                    Content = JsonConvert.SerializeObject(VoiceEngineStatus)
                });
                return Message.ServerMessageController.Instance.SendMessage(sendMessage, Common.ClientType.NOTES);
            }
            catch (Exception ex)
            {
                Common.Logger.Instance.Error(ClassName, "UpdateVoiceEngineStatus", "Exception={0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// IsInitialized is checked and the handler subscribed under the same lock that
        /// UpdateVoiceEngineStatus holds while setting it. A query therefore either sees true and
        /// replies, or is subscribed before the first OnInitialized fires.
        /// </summary>
        private bool OnQueryRequest()
        {
            lock (VoiceEngineStatus)
            {
                // 如果配置已初始化完成，无需等待，直接回复消息
                if (IsInitialized) // No need to wait
                {
                    return SendQueryResult();
                }
                // Removing before adding keeps at most one subscription, so several queries before
                // initialization produce one reply.
                Instance.OnInitialized -= OnInitializedEvent;
                Instance.OnInitialized += OnInitializedEvent;
            }
            return true;
        }

        private bool SendQueryResult()
        {
            var sendMessage = JsonConvert.SerializeObject(new NotesServiceMessage
            {
                Msg = "VoiceEngineStatus",
                Command = "VoiceEngineStatus_QueryResult",
                Content = JsonConvert.SerializeObject(VoiceEngineStatus)
            });
            return Message.ServerMessageController.Instance.SendMessage(sendMessage, Common.ClientType.NOTES);
        }

        private void OnInitializedEvent()
        {
            lock (VoiceEngineStatus)
            {
                // Unsubscribes itself first, so later updates send no further query results.
                Instance.OnInitialized -= OnInitializedEvent;
                SendQueryResult();
            }
        }

        #endregion
    }
}
