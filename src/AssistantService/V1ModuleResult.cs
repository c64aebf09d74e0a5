/*
 * Plain data holder that pairs a service type and process result with the request text and the
 * response text.
 */
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;

namespace Evritra.Voice.AssistantService
{
    class V1ModuleResult
    {
        public ServiceType ModuleType { get; set; }
        public ProcessResult Result { get; set; }
        public string Response { get; set; }
        public string RequestText { get; set; }
    }
}
