/*
 * Event arguments carrying one report: an identifier byte and its data buffer, stored by reference
 * without copying.
 */
namespace Evritra.Voice.VoiceEngine.Device
{
    using System;
    using System.Security.Cryptography;

    internal class report : EventArgs
    {
        public readonly byte reportID;
        public readonly byte[] reportBuff;
        public report(byte id, byte[] arrayBuff)
        {
            reportID = id;
            reportBuff = arrayBuff;
        }
    }
}
