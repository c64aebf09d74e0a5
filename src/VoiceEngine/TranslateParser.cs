/*
 * Turns JSON text from a translation service into typed objects: ParseResult builds one
 * TranslationItem per message, ParseConfigInfo builds language and service lists, and
 * ParseTranscribeField collects scene and name pairs. Callers reach one lazily created instance
 * through Instance. That instance remembers the last sentence id between ParseResult calls, so
 * IsNew depends on the order in which messages arrive, and that memory is shared by everyone using
 * the instance. Each of the three parse methods logs any exception and returns null instead of
 * throwing.
 */
namespace Evritra.Voice.VoiceEngine
{
    #region Using Directives

    using System;

    using Evritra.Voice.Common;

    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    #endregion

    /// <summary>
    /// class for parse translate result.
    /// </summary>
    internal class TranslateParser
    {
        #region Constant and Read/Callback fields

        /// <summary>
        /// instance of <c>TranslateParser</c>.
        /// </summary>
        private static TranslateParser _sInstance;

        /// <summary>
        /// class name.
        /// </summary>
        private static string ClassName = typeof(TranslateParser).Name;

        /// <summary>
        /// lock object
        /// </summary>
        private static object _sLock = new object();

        #endregion

        #region  Fields

        /// <summary>
        /// Sentence id of the latest message that carried one. It starts null, so the first message
        /// with an id counts as new. Nothing shown resets it.
        /// </summary>
        private string _curSentenceId = null;

        #endregion

        #region Constructors

        /// <summary>
        /// Prevents a default instance of the <see cref="TranslateParser"/> class from being created.
        /// </summary>
        private TranslateParser()
        {
        }

        #endregion


        #region Properties

        /// <summary>
        /// Gets the Instance.
        /// </summary>
        public static TranslateParser Instance
        {
            get
            {
                // The outer check skips the lock once the instance exists, so later reads cost no
                // locking.
                if (_sInstance == null)
                {
                    lock (_sLock)
                    {
                        // Checked again under the lock because two threads can both pass the outer
                        // check; only the first one to get the lock creates the instance.
                        if (_sInstance == null)
                        {
                            _sInstance = new TranslateParser();
                        }
                    }
                }

                return _sInstance;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Parses the data.
        /// </summary>
        /// <param name="message">
        /// The data string    
        /// </param>
        /// <returns>
        /// trasaltion results.
        /// </returns>
        public TranslationItem ParseResult(string message)
        {
            try
            {
                Logger.Instance.Info("TranslateParser", "ParseResult", "TranslateData is {0}", message);

                // Empty or whitespace-only input returns null before any parsing, and no error is
                // logged for it.
                if (String.IsNullOrWhiteSpace(message))
                {
                    return null;
                }

                // Malformed JSON, or a top-level value that is not an object, throws here and ends
                // in the catch below, which returns null.
                JObject transText = JObject.Parse(message);
                if (transText == null)
                {
                    return null;
                }

                TranslationItem translationItem = new TranslationItem();

                // source
                if (transText["source"] != null)
                {
                    // A missing key on a JObject indexes to null, so each nested field is checked
                    // before ToString. If "source" is not an object, indexing into it throws and
                    // the whole message yields null.
                    if (transText["source"]["language"] != null)
                    {
                        translationItem.SourceLang = transText["source"]["language"].ToString();
                    }

                    if (transText["source"]["text"] != null)
                    {
                        translationItem.SourceText = transText["source"]["text"].ToString();
                    }
                
                    // The raw token is kept next to its string form. It is null when "text" is
                    // absent, in which case SourceText keeps its default.
                    translationItem.SourceTextJToken = transText["source"]["text"];
                }

                // target
                if (transText["target"] != null)
                {
                    if (transText["target"]["language"] != null)
                    {
                        translationItem.Targetlang = transText["target"]["language"].ToString();
                    }

                    if (transText["target"]["text"] != null)
                    {
                        translationItem.TargetText = transText["target"]["text"].ToString();
                    }

                    translationItem.TargetTextJToken = transText["target"]["text"];
                }

                // SentenceID
                if (transText["sentenceId"] != null)
                {
                    var curId = transText["sentenceId"].ToString();
                    // Compares with the id from the previous message that had one. Ids "a", "a",
                    // "b" in turn give IsNew true, false, true, and the stored id changes only on
                    // the first and third.
                    if (curId != _curSentenceId)
                    {
                        _curSentenceId = curId;
                        translationItem.IsNew = true;
                    }
                    else
                    {
                        translationItem.IsNew = false;
                    }

                    translationItem.SentenceId = curId;
                    translationItem.SentenceIdJToken = transText["sentenceId"];
                }
                else
                {
                    // A message without sentenceId is never new and leaves the stored id
                    // untouched, so the next message with an id is still compared against the
                    // older one.
                    translationItem.IsNew = false;
                }

                // dialogid
                if (transText["dialogid"] != null)
                {
                    translationItem.DialogId = transText["dialogid"].ToString();
                }

                // speakerId
                if (transText["speakerId"] != null)
                {
                    translationItem.SpeakerId = transText["speakerId"].ToString();
                }

                // seq
                if (transText["seq"] != null)
                {
                    translationItem.SequenceID = transText["seq"].ToString();
                }

                if (transText["finished"] != null)
                {
                    // Boolean.Parse accepts the "True" or "False" text of a JSON boolean in any
                    // case; a value such as 1 throws, and the whole item is discarded as null.
                    translationItem.IsEnd = Boolean.Parse(transText["finished"].ToString());
                }

                if(transText["balValue"] != null)
                {
                    translationItem.BalValue = transText["balValue"].ToString();
                    translationItem.BalValueJToken = transText["balValue"];
                }

                if (transText["cur_offset"] != null)
                {
                    // The value is read as milliseconds: 1500 becomes a TimeSpan of 1.5 seconds.
                    // Text that does not parse as a double throws and drops the whole item.
                    translationItem.CurrentOffset = TimeSpan.FromMilliseconds(
                        Double.Parse(transText["cur_offset"].ToString()));
                }

                if (transText["cur_time"] != null)
                {
                    // Treats cur_time as milliseconds since 1970-01-01 00:00 UTC and converts
                    // that moment to local time, with the offset in force at that moment.
                    DateTime refTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    // For example, 86400000 lands exactly one day after the epoch before the
                    // local-time conversion.
                    refTime = refTime.AddMilliseconds(
                        double.Parse(transText["cur_time"].ToString()));
                    translationItem.CurrentTime = refTime.ToLocalTime();
                }

                Logger.Instance.Info("TranslateParser", "ParseResult", "TranslateData end");
                // Keys that are absent leave their properties at defaults, so an object such as {}
                // still yields a non-null item with IsNew false.
                return translationItem;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged. The caller gets null either way and cannot
                // tell bad JSON from a failed field conversion.
                Logger.Instance.Error(ClassName, "ParseResult", "Exception={0}", ex.Message);
            }

            return null;
        }

        public LanguagesConfigData ParseConfigInfo(string config)
        {
            try
            {
                // Only null or empty text returns early here; whitespace-only text reaches
                // JObject.Parse, throws, and ends as null through the catch.
                if (string.IsNullOrEmpty(config))
                {
                    return null;
                }

                LanguagesConfigData configData = new LanguagesConfigData();

                JObject configInfo = JObject.Parse(config);

                if (configInfo == null)
                {
                    return null;
                }

                if (configInfo["language"] != null)
                {
                    var languages = new System.Collections.Generic.List<LanguagesConfigItem>();

                    // Each child of "language" becomes one item in order. A missing id, name or
                    // nativeName leaves that field null because of the null-conditional access.
                    foreach (var item in configInfo["language"].Children())
                    {
                        LanguagesConfigItem tlanguage = new LanguagesConfigItem();

                        tlanguage.ID = item["id"]?.ToString();
                        tlanguage.Name = item["name"]?.ToString();
                        tlanguage.NativeName = item["nativeName"]?.ToString();

                        languages.Add(tlanguage);
                    }

                    // The same list object is handed to both properties, so source and target
                    // choices offer identical languages.
                    configData.FromLanguages = languages;
                    configData.ToLanguages = languages;
                }

                if (configInfo["service"] != null)
                {
                    var services = new System.Collections.Generic.List<TranscribeServItem>();

                    // Flattens services: one TranscribeServItem per entry under "support", each
                    // repeating the service's id, type and description. A service with two support
                    // pairs gives two items; one without "support" gives none.
                    foreach (var item in configInfo["service"].Children())
                    {
                        var id = item["id"]?.ToString();
                        var type = item["type"]?.ToString();
                        var description = item["description"]?.ToString();

                        if (item["support"] != null)
                        {
                            foreach (var langItem in item["support"].Children())
                            {
                                TranscribeServItem transItem = new TranscribeServItem();
                                transItem.serviceId = id;
                                transItem.serviceType = type;
                                transItem.description = description;
                                transItem.srcLang = langItem["source"]?.ToString();
                                transItem.dstlang = langItem["target"]?.ToString();

                                services.Add(transItem);
                            }
                        }
                    }

                    configData.TransServices = services;
                }

                // The default service carries no language pair, so its srcLang and dstlang stay
                // unset. If "defaultservice" is not an object, indexing it throws and the whole
                // result is null.
                if (configInfo["defaultservice"] != null)
                {
                    TranscribeServItem defaultItem = new TranscribeServItem();
                    defaultItem.serviceId = configInfo["defaultservice"]["id"]?.ToString();
                    defaultItem.serviceType = configInfo["defaultservice"]["type"]?.ToString();
                    defaultItem.description = configInfo["defaultservice"]["description"]?.ToString();
                    
                    configData.DefaultTransService = defaultItem;
                }

                // Returned even when none of the three keys is present; the properties not filled
                // keep their defaults.
                return configData;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "ParseConfigInfo", "Exception={0}", ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Parses the transcribe fields.
        /// </summary>
        /// <param name="config">
        /// The data string    
        /// </param>
        /// <returns>
        /// scene and name pairs.
        /// </returns>
        public System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>> ParseTranscribeField(
            string config)
        {
            try
            {
                // Unlike the other two parsers there is no early empty check, so null, empty or
                // malformed text throws here and the catch returns null.
                JObject serviceObj = JObject.Parse(config);

                if (serviceObj == null || serviceObj["data"] == null)
                {
                    return null;
                }

                var fields = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, string>>();
                foreach (var item in serviceObj["data"].Children())
                {
                    // Entries lacking either scene or name are skipped silently. Order is
                    // preserved, and repeated scenes are all kept because the result is a list,
                    // not a dictionary.
                    if ((item["scene"] != null) && (item["name"] != null))
                    {
                        fields.Add(new System.Collections.Generic.KeyValuePair<string, string>(
                            item["scene"].ToString(), item["name"].ToString()));
                    }
                }

                return fields;
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ClassName, "ParseTranscribeField", "Exception={0}", ex.Message);
            }

            return null;
        }

        #endregion
    }
}
