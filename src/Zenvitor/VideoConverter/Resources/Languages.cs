/*
 * Languages loads UI language packs and applies them to bound controls and objects. Packs come
 * from XML files in a "lang" folder beside the application when any of them load, and otherwise
 * from XML strings built into Properties.Languages. Refresh chooses between these sources and
 * stores the result in Langs. Setting CurrentLanguage, directly or through SetLanguage, reloads
 * the packs, resolves the language by name, reruns every binding action held in ChangeLanguageList
 * and then raises CurrentLanguageChanged. Get looks up text by key in the current pack, falling
 * back to the English pack and then to the key itself.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using Zenvitor.Infrastructure.Extension;
using Zenvitor.Infrastructure.FastReflection;
using Zenvitor.Infrastructure.Utility;

namespace Zenvitor.VideoConverter.Resources
{
    public static class Languages
    {
        /// <summary>
        /// Name of the pack that lookups and language selection fall back to. It is compared,
        /// ignoring case, with each pack's Name, which is a file name or a resource property name,
        /// not LangName.
        /// </summary>
        public const string DefaultLanguageName = "English";

        /// <summary>
        /// External packs are read from the "lang" subfolder of the application base directory.
        /// </summary>
        private static readonly string LanguageDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lang");
        /// <summary>
        /// Maps each bound target (object, property name, tooltip) to the action that rewrites its
        /// text. Entries stay until UnbindLanguage removes them, and binding the same target again
        /// replaces its action.
        /// </summary>
        private static readonly ConcurrentDictionary<BoundObject, Action<BoundObject>> ChangeLanguageList = new ConcurrentDictionary<BoundObject, Action<BoundObject>>();
        /// <summary>
        /// Each static string property of Properties.Languages is parsed as a LanguageInfo
        /// document. A string that is not such XML throws inside the try and becomes null, which
        /// the Where drops, so non-pack strings are skipped silently. Results are sorted by
        /// LangName ignoring case. These packs never get a Cache, so their lookups scan Items.
        /// </summary>
        private static readonly LanguageInfo[] InnerLangs = typeof(Properties.Languages).GetProperties(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
            .Where(info => info.PropertyType == typeof(string))
            .Select(info =>
                        {
                            try
                            {
                                using (var reader = new StringReader(Convert.ToString(info.FastGetValue(null))))
                                using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true, CloseInput = true }))
                                {
                                    var language = new XmlSerializer(typeof(LanguageInfo)).Deserialize(xmlReader) as LanguageInfo;
                                    if (language != null)
                                    {
                                        language.Name = info.Name;
                                        // The image is read from a static property named after the
                                        // pack with "_img" added, so pack English reads
                                        // English_img. A missing or non-Image property leaves
                                        // Image null.
                                        language.Image = RuntimeExt.InvokeStaticGetProperty(string.Format("{0}_img", language.Name), typeof(Properties.Languages), new object[0]) as Image;
                                    }
                                    return language;
                                }
                            }
                            catch { }
                            return null;
                        }).Where(info => info != null).OrderBy(info => info.LangName, StringComparer.OrdinalIgnoreCase).ToArray();

        /// <summary>
        /// 所有语言集合
        /// </summary>
        public static LanguageInfo[] Langs { get; private set; }

        /// <summary>
        /// Written only by InnerSetLanguage; reading CurrentLanguage never triggers a reload.
        /// </summary>
        private static LanguageInfo _currentLanguage;
        /// <summary>
        /// 当前语言信息
        /// </summary>
        public static LanguageInfo CurrentLanguage
        {
            get { return _currentLanguage; }
            set
            {
                // A null value is ignored, leaving the language, the bindings and the event
                // untouched.
                if (value != null)
                {
                    // Packs are reloaded from disk only while the folder exists, so edited or
                    // added files are picked up; without the folder, Langs stays as it is.
                    if (Directory.Exists(LanguageDirectory))
                        Refresh();
                    // The language is resolved again by value.Name against the fresh Langs.
                    // CurrentLanguage may therefore end up a different instance than value, or the
                    // English or first pack if that name is no longer present.
                    InnerSetLanguage(value.Name);
                    if (CurrentLanguage != null)
                    {
                        // Every bound target is rewritten in the new language before
                        // CurrentLanguageChanged listeners are told, and the event is raised even
                        // if resolution left no current language.
                        ChangeLanguageList.ForEach(item =>
                                                       {
                                                           var action = item.Value;
                                                           if (action != null)
                                                               action(item.Key);
                                                       });
                    }
                    EventHandler handler = CurrentLanguageChanged;
                    if (handler != null)
                        handler(null, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// 设置当前语言
        /// </summary>
        public static void SetLanguage(string languageName = DefaultLanguageName)
        {
            // Resolution order is the exact name ignoring case, then English, then the first pack
            // in LangName order. For example, SetLanguage("Klingon") with no such pack picks
            // English, or the first pack if English is absent too. Two packs whose names differ
            // only by case make SingleOrDefault throw.
            var current = Langs.SingleOrDefault(info => info.Name.Equals(languageName, StringComparison.OrdinalIgnoreCase));
            if (current == null && languageName != DefaultLanguageName)
                current = Langs.SingleOrDefault(info => info.Name.Equals(DefaultLanguageName, StringComparison.OrdinalIgnoreCase));
            if (current == null)
                current = Langs.FirstOrDefault();
            CurrentLanguage = current;
        }

        /// <summary>
        /// Uses the same resolution as SetLanguage but writes the field directly. This keeps the
        /// CurrentLanguage setter, which calls this method, from re-entering itself through Refresh
        /// and the bindings.
        /// </summary>
        private static void InnerSetLanguage(string languageName = DefaultLanguageName)
        {
            var current = Langs.SingleOrDefault(info => info.Name.Equals(languageName, StringComparison.OrdinalIgnoreCase));
            if (current == null && languageName != DefaultLanguageName)
                current = Langs.SingleOrDefault(info => info.Name.Equals(DefaultLanguageName, StringComparison.OrdinalIgnoreCase));
            if (current == null)
                current = Langs.FirstOrDefault();
            // If Langs is empty, the field becomes null.
            _currentLanguage = current;
        }
        /// <summary>
        /// 获取当前语言对应语言项
        /// </summary>
        /// <param name="languageKey">语言项名称</param>
        /// <param name="isAttribute">是否为属性</param>
        /// <returns>若该语言项存在，则返回该语言项对应的值，否则返回语言项名称</returns>
        public static string Get(string languageKey, bool isAttribute = false)
        {
            // found records whether the current pack supplied a value. result starts as the key,
            // so the key itself is returned when no pack has it.
            var found = false;
            var result = languageKey;
            try
            {
                if (CurrentLanguage != null)
                {
                    if (isAttribute)
                    {
                        // Reads the field marked XmlAttribute whose name matches the key ignoring
                        // case, meaning LangName, FullName or LangCode. For example,
                        // Get("langcode", true) returns the pack's LangCode. found is set once the
                        // read returns without throwing.
                        result = Convert.ToString(CurrentLanguage.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(info => info.GetCustomAttributes(typeof(XmlAttributeAttribute), false).Any()).
                            Where(info => string.Equals(languageKey, info.Name, StringComparison.OrdinalIgnoreCase)).SingleOrDefault().FastGetValue(CurrentLanguage));
                        found = true;
                    }
                    else if (CurrentLanguage.Cache != null && CurrentLanguage.Cache.ContainsKey(languageKey))
                    {
                        // The cache, built only for external packs by Refresh, turns this into a
                        // case-insensitive dictionary hit instead of a scan.
                        result = CurrentLanguage.Cache[languageKey];
                        found = true;
                    }
                    else
                    {
                        // Without a cache, Items is scanned ignoring case. Two items with the same
                        // name ignoring case make SingleOrDefault throw; the catch logs this and
                        // result stays the key.
                        var item = CurrentLanguage.Items.SingleOrDefault(item1 => string.Equals(languageKey, item1.Name, StringComparison.OrdinalIgnoreCase));
                        if (item != null)
                        {
                            result = item.Value;
                            found = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The failure is logged with the key, the attribute flag and the current pack's
                // name, and the lookup goes on to the fallback below.
                Log.I(ex, languageKey, isAttribute, CurrentLanguage == null ? "CurrentLanguage == null" : CurrentLanguage.Name);
            }

            // The fallback runs when there is no current language, or when the current pack missed
            // the key and is not English itself. If French lacks "Start", English's text for
            // "Start" is returned, and if English lacks it too the result stays "Start". A miss in
            // English skips this block and returns the key.
            if ((CurrentLanguage == null || (!found && !string.Equals(CurrentLanguage.Name, DefaultLanguageName, StringComparison.OrdinalIgnoreCase))))
            {
                LanguageInfo defaultLanguage = null;
                try
                {
                    defaultLanguage = Langs.SingleOrDefault(info => info.Name.Equals(DefaultLanguageName, StringComparison.OrdinalIgnoreCase));
                    if (defaultLanguage != null)
                    {
                        if (isAttribute)
                        {
                            // The same three lookup paths as above, applied to the English pack.
                            // Nothing here sets found, as only result is returned.
                            result = Convert.ToString(defaultLanguage.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(info => info.GetCustomAttributes(typeof (XmlAttributeAttribute), false).Any()).
                                Where(info => string.Equals(languageKey, info.Name, StringComparison.OrdinalIgnoreCase)).SingleOrDefault().FastGetValue(defaultLanguage));
                        }
                        else if (defaultLanguage.Cache != null && defaultLanguage.Cache.ContainsKey(languageKey))
                        {
                            result = defaultLanguage.Cache[languageKey];
                        }
                        else
                        {
                            var item = defaultLanguage.Items.SingleOrDefault(item1 => string.Equals(languageKey, item1.Name, StringComparison.OrdinalIgnoreCase));
                            if (item != null)
                                result = item.Value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.I(ex, languageKey, isAttribute, defaultLanguage == null ? "DefaultLanguage == null" : defaultLanguage.Name);
                }
            }
            return result;
        }

        /// <summary>
        /// Looks up a key in a RecordLanguageInfo pack: the cache first, then a case-insensitive
        /// scan of Items. There is no English fallback, and a null pack, a missing item or any
        /// exception returns the key unchanged.
        /// </summary>
        public static string Get(this RecordLanguageInfo language, string languageKey)
        {
            var result = languageKey;
            try
            {
                if (language != null)
                {
                    if (language.Cache != null && language.Cache.ContainsKey(languageKey))
                    {
                        result = language.Cache[languageKey];
                    }
                    else
                    {
                        var item = language.Items.SingleOrDefault(item1 => string.Equals(languageKey, item1.Name, StringComparison.OrdinalIgnoreCase));
                        if (item != null)
                            result = item.Value;
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        /// <summary>
        /// Looks up a key in the given pack using the same attribute, cache and scan paths as the
        /// static Get, but with no fallback to English. A null pack, a miss or an exception returns
        /// the key.
        /// </summary>
        public static string Get(this LanguageInfo language, string languageKey, bool isAttribute = false)
        {
            var result = languageKey;
            try
            {
                if (language != null)
                {
                    if (isAttribute)
                    {
                        result = Convert.ToString(language.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(info => info.GetCustomAttributes(typeof (XmlAttributeAttribute), false).Any()).
                                                      Where(info => string.Equals(languageKey, info.Name, StringComparison.OrdinalIgnoreCase)).SingleOrDefault().FastGetValue(language));
                    }
                    else if (language.Cache != null && language.Cache.ContainsKey(languageKey))
                    {
                        result = language.Cache[languageKey];
                    }
                    else
                    {
                        var item = language.Items.SingleOrDefault(item1 => string.Equals(languageKey, item1.Name, StringComparison.OrdinalIgnoreCase));
                        if (item != null)
                            result = item.Value;
                    }
                }
            }
            catch
            {
            }
            return result;
        }

        public static void BindLanguage<TTarget, TTargetProperty>(this TTarget control, Expression<Func<TTarget, TTargetProperty>> controlProperty, string languageKey, bool isAttribute = false, string tail = "")
            where TTarget : Control
        {
            // The property is found by name on the runtime type, so a name that is missing there
            // or not writable throws and is only logged. tail is appended to the looked-up text,
            // so "Open" with tail "..." becomes "Open...".
            Action<Control, string, string, bool, string> SetControlLanguage = (instance, property, key, isAttr, end) =>
                                                                                   {
                                                                                       if (instance != null)
                                                                                       {
                                                                                           try
                                                                                           {
                                                                                               var propertyInfo = instance.GetType().GetProperty(property);
                                                                                               // Writing a single space first makes the second
                                                                                               // write always change the value, even when the new
                                                                                               // text equals the old one.
                                                                                               propertyInfo.FastSetValue(instance, " ");
                                                                                               propertyInfo.FastSetValue(instance, Get(key, isAttr) + end);
                                                                                           }
                                                                                           catch (Exception ex)
                                                                                           {
                                                                                               Log.I(ex);
                                                                                           }
                                                                                       }
                                                                                   };

            // The property name comes from the lambda, so c => c.Text gives "Text".
            var item = new BoundObject { Instance = control, Property = controlProperty.ExtractPropertyName() };
            // The update is passed through InvokeIfRequired on the control. The closure captures
            // languageKey, isAttribute and tail, so each language change reruns it with the same
            // key.
            Action<BoundObject> action = obj => (obj.Instance as Control).InvokeIfRequired(false, SetControlLanguage, obj.Instance, obj.Property, languageKey, isAttribute, tail);
            action(item);
            // Indexer assignment overwrites an existing binding for the same control and property
            // instead of adding a second one.
            ChangeLanguageList[item] = action;
        }

        public static void BindObjectLanguage<TTarget, TTargetProperty>(this TTarget @object, Expression<Func<TTarget, TTargetProperty>> objectProperty, string languageKey, bool isAttribute = false, string tail = "")
        {
            Action<object, string, string, bool, string> SetObjectLanguage = (instance, property, key, isAttr, end) =>
                                                                                  {
                                                                                      if (instance != null)
                                                                                      {
                                                                                          try
                                                                                          {
                                                                                              var propertyInfo = instance.GetType().GetProperty(property);
                                                                                              propertyInfo.FastSetValue(instance, " ");
                                                                                              propertyInfo.FastSetValue(instance, Get(key, isAttr) + end);
                                                                                          }
                                                                                          catch (Exception ex)
                                                                                          {
                                                                                              Log.I(ex);
                                                                                          }
                                                                                      }
                                                                                  };

            var item = new BoundObject { Instance = @object, Property = objectProperty.ExtractPropertyName() };
            // Unlike BindLanguage, the setter runs directly on the calling thread, with no
            // InvokeIfRequired step.
            Action<BoundObject> action = obj => SetObjectLanguage(obj.Instance, obj.Property, languageKey, isAttribute, tail);
            action(item);
            ChangeLanguageList[item] = action;
        }

        public static void BindToolTipLanguage(this Control control, ToolTip toolTip, string languageKey, bool isAttribute = false, string tail = "")
        {
            Action<Control, ToolTip, string, bool, string> SetToolTipLanguage = (instance, tip, key, isAttr, end) =>
                                                                                    {
                                                                                        if (instance != null && tip != null)
                                                                                        {
                                                                                            try
                                                                                            {
                                                                                                tip.SetToolTip(instance, Get(key, isAttr) + end);
                                                                                            }
                                                                                            catch (Exception ex)
                                                                                            {
                                                                                                Log.I(ex);
                                                                                            }
                                                                                        }
                                                                                    };

            // The key has no Property, so a control holds at most one binding per ToolTip, and the
            // text goes through ToolTip.SetToolTip.
            var item = new BoundObject { Instance = control, ToolTip = toolTip };
            Action<BoundObject> action = obj => (obj.Instance as Control).InvokeIfRequired(false, SetToolTipLanguage, obj.Instance, obj.ToolTip, languageKey, isAttribute, tail);
            action(item);
            ChangeLanguageList[item] = action;
        }

        /// <summary>
        /// With toolTip null, this removes every binding of the object, both property and tooltip
        /// ones. With a toolTip given, only that tooltip's binding matches, since property bindings
        /// carry a null ToolTip.
        /// </summary>
        public static void UnbindLanguage(this object @object, ToolTip toolTip = null)
        {
            UnbindLanguage<object, object>(@object, null, toolTip);
        }

        /// <summary>
        /// Synchronized on a static method locks on the Languages type, so concurrent unbind calls
        /// run one at a time; the Bind methods take no such lock.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public static void UnbindLanguage<TTarget, TTargetProperty>(this TTarget @object, Expression<Func<TTarget, TTargetProperty>> objectProperty = null, ToolTip toolTip = null)
        {
            // Matching keys are copied with ToArray before removal, so the dictionary is not
            // changed while its keys are being filtered. A null objectProperty matches any
            // property, and a null toolTip matches any tooltip.
            ChangeLanguageList.Keys.Where(key => Equals(key.Instance, @object))
                .Where(key => objectProperty == null || string.Equals(key.Property, objectProperty.ExtractPropertyName()))
                .Where(key => toolTip == null || key.ToolTip == toolTip)
                .ToArray()
                .ForEach(key =>
                             {
                                 Action<BoundObject> action;
                                 // TryRemove tolerates a key that is already gone; the removed
                                 // action is discarded.
                                 ChangeLanguageList.TryRemove(key, out action);
                             });
        }

        /// <summary>
        /// 当前语言更改事件
        /// </summary>
        public static event EventHandler CurrentLanguageChanged;

        /// <summary>
        /// Dictionary key for one binding. Value equality over all three fields lets a rebind of
        /// the same target find and replace the old entry.
        /// </summary>
        private struct BoundObject : IEquatable<BoundObject>
        {
            public object Instance;
            public string Property;
            public ToolTip ToolTip;

            public bool Equals(BoundObject other)
            {
                // Instance and ToolTip are compared with object.Equals, so types that override
                // equality compare by value; Property is compared by string content.
                return Equals(Instance, other.Instance) && string.Equals(Property, other.Property) && Equals(ToolTip, other.ToolTip);
            }

            public override bool Equals(object obj)
            {
                if (ReferenceEquals(null, obj)) return false;
                return obj is BoundObject && Equals((BoundObject)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    // Combines the three fields with the 397 multiplier. Null fields count as 0,
                    // and unchecked lets the product wrap on overflow.
                    int hashCode = (Instance != null ? Instance.GetHashCode() : 0);
                    hashCode = (hashCode * 397) ^ (Property != null ? Property.GetHashCode() : 0);
                    hashCode = (hashCode * 397) ^ (ToolTip != null ? ToolTip.GetHashCode() : 0);
                    return hashCode;
                }
            }

            public static bool operator ==(BoundObject left, BoundObject right)
            {
                return left.Equals(right);
            }

            public static bool operator !=(BoundObject left, BoundObject right)
            {
                return !left.Equals(right);
            }
        }

        /// <summary>
        /// Fills Langs before any member is used. InnerLangs is already built, because static field
        /// initializers run before the constructor body.
        /// </summary>
        static Languages()
        {
            Refresh();
        }

        /// <summary>
        /// Reloads Langs from the external packs, or from the built-in ones when none load. Langs
        /// is replaced wholesale, so CurrentLanguage keeps pointing to the old instance until it is
        /// set again.
        /// </summary>
        public static void Refresh()
        {
            LanguageInfo[] outerLangs = null;
            if (Directory.Exists(LanguageDirectory))
            {
                // Each top-level .xml file is parsed on its own. A file that cannot be read or
                // parsed becomes null and is dropped, so one bad file does not stop the rest.
                outerLangs = Directory.GetFiles(LanguageDirectory, "*.xml", SearchOption.TopDirectoryOnly)
                    .Select(path =>
                    {
                        try
                        {
                            using (StreamReader reader = new StreamReader(path))
                            using (var xmlReader = XmlReader.Create(reader, new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true, CloseInput = true }))
                            {
                                var language = new XmlSerializer(typeof(LanguageInfo)).Deserialize(xmlReader) as LanguageInfo;
                                if (language != null)
                                {
                                    // The pack's Name is its file name. For example,
                                    // lang/English.xml gets the Name "English", and its image is
                                    // read from lang/English.png. A missing or bad png leaves
                                    // Image null without dropping the pack. The image is a copy,
                                    // as a bitmap needs its source stream for as long as it lives.
                                    language.Name = Path.GetFileNameWithoutExtension(path);
                                    try
                                    {
                                        using (var imageStream = new FileInfo(Path.ChangeExtension(path, "png")).OpenRead())
                                        using (var image = new Bitmap(imageStream))
                                            language.Image = new Bitmap(image);
                                    }
                                    catch { }
                                }
                                return language;
                            }
                        }
                        catch { }
                        return null;
                    }).Where(info => info != null).OrderBy(info => info.LangName, StringComparer.OrdinalIgnoreCase).ToArray();
                // Only external packs get a lookup cache, keyed ignoring case. Two items whose
                // names differ only by case make ToDictionary throw, and so does an item with a
                // null name: such a pack keeps no Cache and its lookups scan Items, like the
                // built-in packs.
                outerLangs.ForEach(info =>
                {
                    try
                    {
                        info.Cache = info.Items.ToDictionary(item => item.Name, item => item.Value, StringComparer.OrdinalIgnoreCase);
                    }
                    catch { }
                });
            }

            // A folder that is empty or holds no valid pack falls back to the built-in packs, so
            // Langs is never null after Refresh.
            Langs = outerLangs != null && outerLangs.Any() ? outerLangs : InnerLangs;
        }
    }
}
