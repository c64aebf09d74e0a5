/*
 * Builds the signed-in account from the evritraid profile section on every call. Nothing is
 * cached, so a sign-in or sign-out written to the profile shows on the next call.
 */
namespace Evritra.Voice.Common
{
    /// <summary>
    /// The signed-in account.
    /// </summary>
    public class EvritraIDData
    {
        public string UserID { get; set; }
        public string Token { get; set; }
        public string DeviceID { get; set; }
        public string AppID { get; set; }
    }

    /// <summary>
    /// Reads the signed-in account from the profile section the account client writes.
    /// </summary>
    public class EvritraIDManager
    {
        private static EvritraIDManager _sInstance = null;
        private static readonly object _sLock = new object();

        private EvritraIDManager()
        {
        }

        public static EvritraIDManager Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new EvritraIDManager();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Null when nobody is signed in, so the engine starts anonymously.
        /// </summary>
        public EvritraIDData GetEvritraIDData()
        {
            // The user id alone decides whether anyone is signed in: an empty or null value
            // returns null without reading the other keys.
            string userId = NativeWrapper.ReadProfile("evritraid", "userid", 128);
            if (string.IsNullOrEmpty(userId))
            {
                return null;
            }
            // The other fields are taken as read and may be empty; the token is read with a size
            // of 1024 against 128 for the rest.
            return new EvritraIDData
            {
                UserID = userId,
                Token = NativeWrapper.ReadProfile("evritraid", "token", 1024),
                DeviceID = NativeWrapper.ReadProfile("evritraid", "deviceid", 128),
                AppID = NativeWrapper.ReadProfile("evritraid", "appid", 128)
            };
        }
    }
}
