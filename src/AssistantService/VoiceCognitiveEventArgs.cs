namespace Evritra.Voice.AssistantService
{
    using System;
    using Evritra.Voice.Common;

    /// <summary>
    /// Defines the <see cref="VoiceCognitiveEventArgs" />
    /// </summary>
    public class VoiceCognitiveEventArgs : EventArgs
    {
        /// <summary>
        /// Gets or sets the Status
        /// </summary>
        public EngineCognitionStatus Status { get; set; }

        /// <summary>
        /// Gets or sets the Message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Gets or sets the Service
        /// </summary>
        public ServiceType Service { get; set; }

        /// <summary>
        /// Gets or sets the Text
        /// </summary>
        public string Text { get; set; }

        /// <summary>
        /// Gets or sets the Data
        /// </summary>
        public object Data { get; set; }

        /// <summary>
        /// Gets or sets the Version
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets the DCCSResponse
        /// </summary>
        public DataModels.DCCSResponseData DCCSResponse { get; set; }
    }
}
