/*
 * Declares a delegate type, so any method taking one int can serve as this callback.
 */
namespace Evritra.Voice.AssistantService
{
    public delegate void WMIEventCallback(int value);
}
