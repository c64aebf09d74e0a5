/*
 * Three task-end event kinds, explicitly numbered 0 to 2.
 */
namespace Evritra.Voice.AssistantService
{
    internal enum TaskEndEventType
    {
        WakeupAgain = 0,
        HidePanelAndSetStandby = 1,
        SetStandby = 2,
    }
}
