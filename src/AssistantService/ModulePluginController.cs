/*
 * Loads a plugin implementing IModulePlugin at runtime by reflection from ModulePlugin.dll in the
 * application's base directory. It connects the plugin's two events to VoiceServiceController and
 * passes outgoing messages to the plugin. One lazily created instance holds the plugin. Init must
 * run first: until a plugin has been loaded, SendMessage returns false. UnInit detaches the
 * handlers and clears the init flag but keeps the plugin object, so PluginAvailable stays true
 * after UnInit.
 */
using Evritra.Voice.Common;
using System;
using System.IO;
using System.Reflection;

namespace Evritra.Voice.AssistantService
{
    internal class ModulePluginController
    {
        private static string ClassName = typeof(ModulePluginController).Name;
        /// <summary>
        /// Guards only the first creation of _sInstance in Instance; no other member locks on it.
        /// </summary>
        private static object _sLock = new object();
        private static ModulePluginController _sInstance;
        /// <summary>
        /// Stays null until Init finds a plugin. After a later Init whose load fails, it is null
        /// again. PluginAvailable and SendMessage test it.
        /// </summary>
        private IModulePlugin _plugin;
        /// <summary>
        /// Set only when the plugin's own Init returned true, so a failed Init lets the next call
        /// load a fresh plugin.
        /// </summary>
        private bool _isInited;

        public bool PluginAvailable
        {
            get
            {
                return null != _plugin;
            }
        }

        private ModulePluginController()
        {
        }

        public static ModulePluginController Instance
        {
            get
            {
                // Double-checked locking: the outer test skips the lock once the instance exists,
                // and the inner test stops two threads that both saw null from each creating one.
                if (null == _sInstance)
                {
                    lock (_sLock)
                    {
                        if (null == _sInstance)
                        {
                            _sInstance = new ModulePluginController();
                        }
                    }
                }
                return _sInstance;
            }
        }

        public bool Init()
        {
            Logger.Instance.Info(ClassName, "Init", "Begin, _isInited={0}", _isInited);
            var result = false;
            if (!_isInited)
            {
                // Any failure to locate, load or instantiate the plugin yields null here, so
                // result stays false and the event handlers are not attached.
                _plugin = GetModulePlugin();
                if (null != _plugin)
                {
                    // Removing before adding leaves each handler attached exactly once to this
                    // plugin object, even if it was already attached.
                    _plugin.ActiveServiceEvent -= OnActiveServiceEvent;
                    _plugin.ActiveServiceEvent += OnActiveServiceEvent;
                    _plugin.PluginMessageEvent -= OnPluginMessageEvent;
                    _plugin.PluginMessageEvent += OnPluginMessageEvent;
                    // The outcome of Init is the plugin's own Init result. A plugin that loads but
                    // reports false still stays in _plugin.
                    result = _plugin.Init();
                }
            }
            Logger.Instance.Info(ClassName, "Init", "End, ret={0}", result);
            // A repeat call reports false but keeps _isInited, so no later call loads the plugin
            // again while the first one is in place.
            _isInited = _isInited || result;
            return result;
        }

        /// <summary>
        /// Detaches handlers before the plugin's own UnInit so no event reaches the controller
        /// during teardown; _plugin is left as it is and _isInited is cleared, so a later Init
        /// loads the plugin again.
        /// </summary>
        public void UnInit()
        {
            Logger.Instance.Info(ClassName, "UnInit", "Begin");
            if (null != _plugin)
            {
                _plugin.ActiveServiceEvent -= OnActiveServiceEvent;
                _plugin.PluginMessageEvent -= OnPluginMessageEvent;
                _plugin.UnInit();
                _isInited = false;
            }
            Logger.Instance.Info(ClassName, "UnInit", "End");
        }

        /// <summary>
        /// Returns false only when no plugin object exists; otherwise it returns whatever the
        /// plugin returns. _isInited is not checked, so a plugin whose Init failed, or one after
        /// UnInit, still receives the message.
        /// </summary>
        public bool SendMessage(string message, ClientType clienttype, MessageCallback callback = null, bool isNeedLaunch = true, string parameter = null)
        {
            var result = false;
            if (null != _plugin)
            {
                result = _plugin.SendMessage(message, clienttype, callback, isNeedLaunch, parameter);
            }
            return result;
        }

        private IModulePlugin GetModulePlugin()
        {
            try
            {
                // ApplicationBase is the directory the app domain was started from, so the DLL
                // must sit beside the executable.
                var executePath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
                if (string.IsNullOrEmpty(executePath))
                {
                    Logger.Instance.Error(ClassName, "GetModulePlugin", "executePath is null.");
                    return null;
                }
                var pluginPath = Path.Combine(executePath, "ModulePlugin.dll");
                if (!File.Exists(pluginPath))
                {
                    Logger.Instance.Error(ClassName, "GetModulePlugin", "PluginPath is null.");
                    return null;
                }
                // LoadFile loads the assembly from this exact path rather than through the normal
                // probing rules.
                var assembly = Assembly.LoadFile(pluginPath);
                if (null == assembly)
                {
                    Logger.Instance.Error(ClassName, "GetModulePlugin", "assembly is null.");
                    return null;
                }
                IModulePlugin plugin = null;
                // Takes the first exported type that has an interface named "IModulePlugin" and
                // creates it with its parameterless constructor. If no type matches, plugin stays
                // null and null is returned.
                var types = assembly.GetExportedTypes();
                foreach (var type in types)
                {
                    if (null != type.GetInterface("IModulePlugin"))
                    {
                        // Matching is by interface name, so this cast throws if the found
                        // interface is a different type with the same name; the catch below turns
                        // that into a null result.
                        plugin = (IModulePlugin)Activator.CreateInstance(type);
                        break;
                    }
                }
                return plugin;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "GetModulePlugin", "Exception={0}", ex.Message);
                return null;
            }
        }

        private void OnActiveServiceEvent(object sender, ActiveServiceEventArgs e)
        {
            // A null argument is ignored, so nothing reaches VoiceServiceController.
            if (null == e)
            {
                return;
            }
            VoiceServiceController.Instance.ActiveService(e.Service, e.IsActived);
        }

        private void OnPluginMessageEvent(object sender, ModulePluginMessageEventArgs e)
        {
            if (null == e)
            {
                return;
            }
            // The plugin's client type, message and serial number are passed on unchanged for
            // VoiceServiceController to handle.
            VoiceServiceController.Instance.OnModulePluginEvent(e.Clienttype, e.Message, e.Serialnum);
        }
    }
}
