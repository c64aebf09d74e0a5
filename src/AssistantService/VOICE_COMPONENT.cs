/*
 * Each member is a distinct single bit from 0x0001 to 0x0100, so members can be OR-ed into one
 * mask.
 */
namespace Evritra.Voice.AssistantService
{
    public enum VOICE_COMPONENT
    {
        RECOGNITION = 0x0001,
        TRANSLATION = 0x0002,
        VOICEINPUT = 0x0004,
        SUBTITLE = 0x0008,
        WOV_SW = 0x0010,
        WOV_HW = 0x0020,
        AUDIOGRAPH_MVA = 0x0040,
        AUDIOGRAPH_SPEECHMODE = 0x0080,
        KEYWORD_FIRST = 0x0100,
    }
}
