/*
 * Holds localized UI text loaded from XML resource files in one lazily created instance.
 * LoadL18Resource fills two stores. One is the list of attribute pairs from the first
 * languages/language element. The other is a map from each item key to its text per language.
 * GetLanguage then finds text by key and language code, falling back to en-US and then to an empty
 * string. HasLang checks whether a code was declared. Files must be loaded before lookups, and
 * each further file merges into the same stores.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;

namespace AutoUpdate
{
    public class Language
    {
        /// <summary>
        /// Created on first read of Instance, so every loaded file feeds the same tables that every
        /// caller reads.
        /// </summary>
        private static  Language  m_Instance;

        private Language() { }

        public static Language Instance
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new Language();
                }
                return m_Instance;
            }
        }

        /// <summary>
        /// Attribute name/value pairs from the language element, in document order; each load
        /// appends, so loading the same file twice lists its languages twice.
        /// </summary>
        private List<KeyValuePair<string, string>> m_Languages = new List<KeyValuePair<string,string>>();

        public List<KeyValuePair<string,string>>  Languages
        {
            get { return m_Languages; }
        }

        /// <summary>
        /// Compares lang with the attribute names only, ordinal and case-sensitive, so "en-us" does
        /// not match "en-US".
        /// </summary>
        public bool HasLang(string lang)
        {
            foreach (KeyValuePair<string, string> pair in m_Languages)
            {
                if (pair.Key.Equals(lang))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Outer key is an item's key attribute; inner key is a language code, taken from any
        /// attribute name other than key.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> m_L18mapping = new Dictionary<string, Dictionary<string, string>>();
        public Result<bool> LoadL18Resource(string file)
        {
            Result<bool> result = new Result<bool>();
            try
            {
                if (!File.Exists(file))
                {
                    // A missing file is reported as an error without touching the tables already
                    // loaded; Value is never set by this method, so callers go by the result's
                    // State.
                    result.SetError("Not found language resurce file.");
                    return result;
                }

                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the file are not
                // fetched while loading.
                doc.XmlResolver = null;

                doc.Load(file);

                // Only the first language element is read, and its attributes, not child elements,
                // define the languages.
                XmlNode lang_node = doc.SelectSingleNode("languages/language");
		        if(lang_node != null)
		        {
			        foreach(XmlAttribute att in lang_node.Attributes)
			        {
                        m_Languages.Add(new KeyValuePair<string,string>(att.Name, att.Value));
			        }
		        }

                XmlNodeList items = doc.SelectNodes("languages/item");
                foreach (XmlNode item in items)
                {
                    // Items with no key attribute are skipped entirely.
                    if (item.Attributes["key"] != null)
                    {
                        string key = item.Attributes["key"].Value;
                        Dictionary<string, string> values = null;
                        // Reusing an existing inner map lets a later item or file add or override
                        // translations for the same key, e.g. a second file giving key "OK" a
                        // de-DE attribute adds de-DE beside the existing entries.
                        if (m_L18mapping.ContainsKey(key))
                        {
                            values = m_L18mapping[key];
                        }
                        else
                        {
                            values = new Dictionary<string, string>();
                            m_L18mapping.Add(key, values);
                        }
                        foreach (XmlAttribute att in item.Attributes)
                        {
                            if (!att.Name.Equals("key"))
                            {
                                string lang = att.Name;
                                string value = att.Value;
                                if (values.ContainsKey(lang))
                                {
                                    values[lang] = value;
                                }
                                else
                                {
                                    values.Add(lang, value);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A parse or IO failure stops the load midway, so entries read before it stay in
                // the tables.
                result.SetError(ex.Message);
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
            }
            return result;
        }

        /// <summary>
        /// Example: with key "Title" holding en-US and zh-CN, asking for fr-FR returns the en-US
        /// text; an unknown key, or one lacking both the language and en-US, returns an empty
        /// string, never null.
        /// </summary>
        public string GetLanguage(string key, string lang)
        {
            try
            {
                if (m_L18mapping.ContainsKey(key))
                {
                    Dictionary<string, string> items = m_L18mapping[key];
                    if (items.ContainsKey(lang))
                    {
                        return items[lang];
                    }
                    else if (items.ContainsKey("en-US"))
                    {
                        return items["en-US"];
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Write(LOGGER_STATE.State_Error, ex.Message);
            }
            return "";
        }
    }
}
