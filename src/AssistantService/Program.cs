using System;
using System.ServiceProcess;

namespace Evritra.Voice.AssistantService
{
    static class Program
    {
        /// <summary>
        /// Runs the service; it is started by the service manager (here mono-service).
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new VoiceAssistantService());
        }
    }

    /// <summary>
    /// The LVAD Windows service: starts the service controller, then the voice parts, and passes
    /// session and power events on.
    /// </summary>
    class VoiceAssistantService : ServiceBase
    {
        public VoiceAssistantService()
        {
            ServiceName = "LVAD";
            CanHandleSessionChangeEvent = true;
            CanHandlePowerEvent = true;
        }

        protected override void OnStart(string[] args)
        {
            WinServiceController.Instance.Initial(args);
            VoiceServiceController.Instance.Initial();
        }

        protected override void OnStop()
        {
            VoiceServiceController.Instance.Uninitial();
            WinServiceController.Instance.Uninitial();
        }

        protected override void OnSessionChange(SessionChangeDescription changeDescription)
        {
            WinServiceController.Instance.OnSessionChange((int)changeDescription.Reason, IntPtr.Zero);
        }

        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            WinServiceController.Instance.OnPowerEvent((int)powerStatus, IntPtr.Zero);
            return true;
        }
    }
}
