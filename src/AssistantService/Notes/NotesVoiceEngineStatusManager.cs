/*
 * Keeps a snapshot of voice engine availability for the Notes client. UpdateVoiceEngineStatus
 * fills the snapshot from VoicePropertyManager and pushes it as VoiceEngineStatus_Update. A query
 * is answered with VoiceEngineStatus_QueryResult at once if the first update has already happened.
 * Otherwise the answer is deferred until that update raises OnInitialized. The VoiceEngineStatus
 * object doubles as the lock shared by updating, querying and the deferred reply.
 */
using Evritra.Voice.Common;
using Evritra.Voice.Message;
using System;
using System.Threading.Tasks;
using System.Timers;

namespace Evritra.Voice.AssistantService.Notes
{
    internal class NotesVoiceEngineStatusManager
    {
        private static string ClassName = typeof(NotesVoiceEngineStatusManager).Name;
        private static object _sLock = new object();
        private static NotesVoiceEngineStatusManager _sInstance;
        public NotesVoiceEngineStatusData VoiceEngineStatus { get; private set; }
        /// <summary>
        /// Becomes true at the first UpdateVoiceEngineStatus and is never reset here.
        /// </summary>
        public bool IsInitialized { get; set; }

        private NotesVoiceEngineStatusManager()
        {
            VoiceEngineStatus = new NotesVoiceEngineStatusData();
        }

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

        /// <summary>
        /// Returns at once; the work runs on the thread pool. The task's false result is discarded,
        /// and any exception is only logged.
        /// </summary>
        public void QueryVoiceEngineStatus()
        {
            Task.Run(() => {
                 try
                 {
                     OnQueryRequest();
                 }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ClassName, "QueryVoiceEngineStatus", "Exception: {0}", ex.Message);
                    return false;
                }
                return false;
            });
        }

        public bool UpdateVoiceEngineStatus()
        {
            try
            {
                // Fields and the init flag change under the same lock the query path holds while
                // it serializes, so a query reply never mixes old and new fields.
                lock (VoiceEngineStatus)
                {
                    VoiceEngineStatus.VoiceEngineEnable = Evritra.Voice.AssistantService.Setting.VoicePropertyManager.Instance.IsVsiAvailable;
                    if (Evritra.Voice.AssistantService.Setting.VoicePropertyManager.Instance.BasicProperty != null)
                    {
                        VoiceEngineStatus.VoiceToTextEnable = Evritra.Voice.AssistantService.Setting.VoicePropertyManager.Instance.BasicProperty.VoiceInputEnabled;
                    }
                    else
                    {
                        // With no basic property available, voice-to-text is reported as disabled.
                        VoiceEngineStatus.VoiceToTextEnable = false;
                    }
                    // Becomes null when VsiProperty is null.
                    VoiceEngineStatus.LanguagesConfig = Evritra.Voice.AssistantService.Setting.VoicePropertyManager.Instance.VsiProperty?.VoiceToTextConfig;
                    if (!IsInitialized)
                    {
                        IsInitialized = true;
                        // This runs inside the lock on the updating thread. Monitor locks are
                        // reentrant, so OnInitializedEvent can take the same lock here without
                        // blocking.
                        OnInitialized?.Invoke();
                    }
                }
                var notesMsg = new NotesServiceMessage
                {
                    Msg = "VoiceEngineStatus",
                    Command = "VoiceEngineStatus_Update",
                    Content = Newtonsoft.Json.JsonConvert.SerializeObject(VoiceEngineStatus)
                };
                // Returns the send result; it returns false if any step above throws.
                return ServerMessageController.Instance.SendMessage(Newtonsoft.Json.JsonConvert.SerializeObject(notesMsg), ClientType.CLIENT_TYPE_NOTES, null, false, null);
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "UpdateVoiceEngineStatus", "Exception={0}", ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Public delegate field used as a one-shot notice; the deferred query handler removes
        /// itself when it runs.
        /// </summary>
        public Action OnInitialized;

        private bool OnQueryRequest()
        {
            lock (VoiceEngineStatus)
            {
                // Checking the flag and subscribing under the lock that the update holds while
                // setting it means a query either sees true or is subscribed before the
                // invocation.
                if (IsInitialized)
                {
                    return SendQueryResult();
                }
                // Removing first keeps one subscription even if several queries arrive before
                // initialization, so exactly one deferred reply is sent.
                Instance.OnInitialized -= OnInitializedEvent;
                Instance.OnInitialized += OnInitializedEvent;
            }
            // True here means the reply was deferred, not sent.
            return true;
        }

        private bool SendQueryResult()
        {
            var notesMsg = new NotesServiceMessage
            {
                Msg = "VoiceEngineStatus",
                Command = "VoiceEngineStatus_QueryResult",
                Content = Newtonsoft.Json.JsonConvert.SerializeObject(VoiceEngineStatus)
            };

            return ServerMessageController.Instance.SendMessage(Newtonsoft.Json.JsonConvert.SerializeObject(notesMsg), ClientType.CLIENT_TYPE_NOTES, null, false, null);
        }

        private void OnInitializedEvent()
        {
            // Unsubscribes before replying so only the first initialization triggers this reply.
            Instance.OnInitialized -= OnInitializedEvent;
            lock (VoiceEngineStatus)
            {
                SendQueryResult();
            }
        }
    }
}
