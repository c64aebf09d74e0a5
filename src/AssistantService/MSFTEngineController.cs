/*
 * Provides one lazily created, shared MSFTEngineController through Instance. Beyond that accessor
 * the class has no members, so the instance carries no state and no behaviour.
 */
using Evritra.Voice.Common;
using Evritra.Voice.DataModels;
using Evritra.Voice.Message;
using System;
using System.Speech.Synthesis;

namespace Evritra.Voice.AssistantService
{
    class MSFTEngineController
    {
        private static String ClassName = typeof(MSFTEngineController).Name;
        private static MSFTEngineController _sInstance = null;
        private static readonly object _sLock = new object();

        private MSFTEngineController()
        {
        }

        public static MSFTEngineController Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        // Checked again under the lock because another thread may have created the
                        // instance between the first check and taking the lock.
                        if (_sInstance == null)
                        {
                            _sInstance = new MSFTEngineController();
                        }
                    }
                }
                return _sInstance;
            }
        }
    }
}
