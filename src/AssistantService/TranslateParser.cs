/*
 * Turns JSON text from the translation service into model objects. ParseResult reads one
 * translation message into a TranslationItem. It uses _curSentenceId, shared across calls on the
 * single instance, to flag the first message of each new sentence. ParseConfigInfo reads the
 * language and service configuration into a LanguagesConfigData. Both return null for blank input
 * or when parsing throws, and log the exception.
 */
using Evritra.Voice.Common;
using Newtonsoft.Json.Linq;
using System;

namespace Evritra.Voice.AssistantService
{
    class TranslateParser
    {
        private static String ClassName = typeof(TranslateParser).Name;

        private static TranslateParser _sInstance = null;
        private static readonly object _sLock = new object();

        /// <summary>
        /// Sentence id of the last message that carried one. ParseResult compares against it to set
        /// IsNew, and messages without sentenceId leave it unchanged.
        /// </summary>
        private String _curSentenceId;
        private TranslateParser()
        {
        }

        public static TranslateParser Instance
        {
            get
            {
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        if (_sInstance == null)
                        {
                            _sInstance = new TranslateParser();
                        }
                    }
                }
                return _sInstance;
            }
        }

        /// <summary>
        /// Copies optional fields into a new TranslationItem, and each absent key leaves its
        /// property at its default. Example: messages with sentenceId "a", "a", "b" give IsNew
        /// true, false, true. A malformed finished, cur_offset or cur_time value throws from Parse,
        /// so the whole message returns null instead of a partial item. _curSentenceId may already
        /// have been updated by then.
        /// </summary>
        public TranslationItem ParseResult(String message)
        {
            try
            {
                Logger.Instance.Info(ClassName, "ParseResult", "TranslateData is {0}", message);
                if (String.IsNullOrWhiteSpace(message))
                    return null;
                // JObject.Parse throws on text that is not a JSON object, and the catch turns that
                // into null.
                JObject o = JObject.Parse(message);
                if (o == null)
                    return null;
                TranslationItem item = new TranslationItem();
                if (o["source"] != null)
                {
                    if (o["source"]["language"] != null)
                        item.SourceLang = o["source"]["language"].ToString();
                    if (o["source"]["text"] != null)
                        item.SourceText = o["source"]["text"].ToString();
                    // The raw token is stored as well; it is null when source has no text.
                    item.SourceTextJToken = o["source"]["text"];
                }

                if (o["target"] != null)
                {
                    if (o["target"]["language"] != null)
                        item.Targetlang = o["target"]["language"].ToString();
                    if (o["target"]["text"] != null)
                        item.TargetText = o["target"]["text"].ToString();
                    // Same as for source: the token is null when target has no text.
                    item.TargetTextJToken = o["target"]["text"];
                }

                if (o["sentenceId"] != null)
                {
                    string sentenceId = o["sentenceId"].ToString();
                    if (sentenceId != _curSentenceId)
                    {
                        _curSentenceId = sentenceId;
                        item.IsNew = true;
                    }
                    else
                        item.IsNew = false;
                    item.SentenceId = sentenceId;
                    item.SentenceIdJToken = o["sentenceId"];
                }
                else
                    item.IsNew = false;

                if (o["seq"] != null)
                {
                    item.SequenceID = o["seq"].ToString();
                }

                if (o["finished"] != null)
                {
                    // bool.Parse ignores case, so true and True both parse; any other text throws
                    // and voids the message.
                    item.IsEnd = bool.Parse(o["finished"].ToString());
                }

                if (o["balValue"] != null)
                {
                    item.BalValue = o["balValue"].ToString();
                    item.BalValueJToken = o["balValue"];
                }

                if (o["cur_offset"] != null)
                {
                    // cur_offset is read as milliseconds, so 1500 becomes a TimeSpan of 1.5
                    // seconds.
                    item.CurrentOffset = TimeSpan.FromMilliseconds(double.Parse(o["cur_offset"].ToString()));
                }

                if (o["cur_time"] != null)
                {
                    // Treated as milliseconds since 1970-01-01 00:00 UTC; that moment is then shown
                    // in local time, with the offset in force at that moment.
                    item.CurrentTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(double.Parse(o["cur_time"].ToString())).ToLocalTime();
                }

                return item;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "ParseResult", "Exception={0}", ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Builds language lists and service entries from a config object. language fills
        /// FromLanguages and target fills ToLanguages. Without target, both properties refer to the
        /// same list object. Each service is flattened to one TranscribeServItem per support pair,
        /// so a service with two pairs gives two items sharing id, type and description, and a
        /// service without support adds none.
        /// </summary>
        public LanguagesConfigData ParseConfigInfo(String config)
        {
            try
            {
                if (string.IsNullOrEmpty(config))
                    return null;

                var item = new LanguagesConfigData();

                JObject o = JObject.Parse(config);
                if (o == null)
                    return null;

                if (o["language"] != null)
                {
                    var fromLangs = new System.Collections.Generic.List<LanguagesConfigItem>();
                    // Children of an array are its elements. A missing id, name or nativeName
                    // becomes null through the ?. operator.
                    foreach (var lang in o["language"].Children())
                    {
                        var langItem = new LanguagesConfigItem();
                        langItem.ID = lang["id"]?.ToString();
                        langItem.Name = lang["name"]?.ToString();
                        langItem.NativeName = lang["nativeName"]?.ToString();
                        fromLangs.Add(langItem);
                    }
                    item.FromLanguages = fromLangs;
                }

                if (o["target"] != null)
                {
                    var toLangs = new System.Collections.Generic.List<LanguagesConfigItem>();
                    foreach (var lang in o["target"].Children())
                    {
                        var langItem = new LanguagesConfigItem();
                        langItem.ID = lang["id"]?.ToString();
                        langItem.Name = lang["name"]?.ToString();
                        langItem.NativeName = lang["nativeName"]?.ToString();
                        toLangs.Add(langItem);
                    }
                    item.ToLanguages = toLangs;
                }
                else
                {
                    item.ToLanguages = item.FromLanguages;
                }

                if (o["service"] != null)
                {
                    var transServices = new System.Collections.Generic.List<TranscribeServItem>();
                    foreach (var service in o["service"].Children())
                    {
                        string id = service["id"]?.ToString();
                        string type = service["type"]?.ToString();
                        string description = service["description"]?.ToString();

                        if (service["support"] != null)
                        {
                            // Each support element supplies its own source and target, while the
                            // service fields above are copied into every item.
                            foreach (var lang in service["support"].Children())
                            {
                                var langItem = new TranscribeServItem();
                                langItem.serviceId = id;
                                langItem.serviceType = type;
                                langItem.description = description;
                                langItem.srcLang = lang["source"]?.ToString();
                                langItem.dstlang = lang["target"]?.ToString();
                                transServices.Add(langItem);
                            }
                        }
                    }
                    item.TransServices = transServices;
                }

                // defaultservice is one object with no support list, so srcLang and dstlang stay
                // unset on this item.
                if (o["defaultservice"] != null)
                {
                    var defaultService = new TranscribeServItem();
                    defaultService.serviceId = o["defaultservice"]["id"]?.ToString();
                    defaultService.serviceType = o["defaultservice"]["type"]?.ToString();
                    defaultService.description = o["defaultservice"]["description"]?.ToString();
                    item.DefaultTransService = defaultService;
                }

                return item;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "ParseConfigInfo", "Exception={0}", ex.Message);
            }
            return null;
        }
    }
}
