namespace Evritra.Voice.VoiceEngine
{
    #region Using Directives


    using Timer = System.Threading.Timer;

    #endregion

    /// <summary>
    /// Class of Script control.
    /// </summary>
    internal class MSFTEngineController
    {
        #region Constant and Read/Callback fields

        /// <summary>
        /// instance of <c>MSFTEngineController</c>.
        /// </summary>
        private static MSFTEngineController _sInstance;

        /// <summary>
        /// class name.
        /// </summary>
        private static string ClassName = typeof(MSFTEngineController).Name;

        /// <summary>
        /// lock object
        /// </summary>
        private static object _sLock = new object();

        #endregion

        /// <summary>
        /// Prevents a default instance of the <see cref="MSFTEngineController"/> class from being created.
        /// </summary>
        private MSFTEngineController()
        {
        }

        #region Properties

        /// <summary>
        /// Gets the Instance.
        /// </summary>
        public static MSFTEngineController Instance
        {
            get
            {
                // Lazy singleton with a double check, so only one instance is ever created, even
                // when first access happens on several threads at once.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        // Checked again under the lock because another thread may have created the
                        // instance while this one waited.
                        if (_sInstance == null)
                        {
                            _sInstance = new MSFTEngineController();
                        }
                    }
                }

                return _sInstance;
            }
        }

        #endregion
    }
}
