/*
 * Declares a delegate type whose handlers take two ints, passed as evt and value.
 */
namespace Evritra.Voice.AssistantService
{
    public delegate void WOVCHIPCALLBACK(int evt, int value);
}
