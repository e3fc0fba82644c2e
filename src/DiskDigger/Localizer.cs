/*
 * Loads every UI string from an embedded XML resource into one dictionary per culture and answers
 * lookups by key. It prefers the machine culture, falls back to en-US, and then returns an empty
 * string. Initialisation runs lazily on the first lookup, while the default dictionary is still
 * null. The resource holds one element per string key with a child per culture, and the first
 * element fixes which cultures exist.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;
using System.Xml;

namespace DiskDigger
{
    static public class Localizer
    {
        static public string CultureName;
        /// <summary>
        /// Set only when the current culture is not en-US; while it is false, the single-argument
        /// lookup ignores the local dictionary.
        /// </summary>
        public static bool UseLocalCulture = false;

        static private Dictionary<string, string> LocalCultureStrings = null;
        static private Dictionary<string, string> DefaultCultureStrings = null;
        /// <summary>
        /// Maps each culture name to its key-to-text dictionary; it also holds the simple entry,
        /// which is kept out of SupportedCultures.
        /// </summary>
        static private Dictionary<string, Dictionary<string, string>> SupportedCultureStrings;
        public static List<string> SupportedCultures;

        static public void InitializeCultureResources()
        {
            CultureName = "en-US";

            try
            {
                // If reading the culture throws, CultureName stays en-US and local strings stay
                // off.
                CultureName = Thread.CurrentThread.CurrentCulture.Name;
                if (CultureName != "en-US")
                {
                    UseLocalCulture = true;
                }
            }
            catch { }

            Functions.AddDebugString("Culture name: " + CultureName);


            SupportedCultureStrings = new Dictionary<string, Dictionary<string, string>>();

            Functions.AddDebugString("Reading XML strings...");
            using (MemoryStream stream = new MemoryStream(Properties.Resources.Strings))
            {

                XmlDocument xml = new XmlDocument();
                xml.Load(stream);

                bool bFirst = true;
                Dictionary<string, string> dict;
                foreach (XmlNode rootNode in xml.ChildNodes)
                {
                    if (rootNode.Name == "Root")
                    {
                        foreach (XmlNode strings in rootNode.ChildNodes)
                        {
                            // Only the first string element's children create culture
                            // dictionaries, so every later element must use only cultures named in
                            // the first one, or the indexer below throws.
                            if (bFirst)
                            {
                                //set up array of available languages
                                SupportedCultures = new List<string>();
                                for (int i = 0; i < strings.ChildNodes.Count; i++)
                                {
                                    SupportedCultureStrings.Add(strings.ChildNodes[i].Name, new Dictionary<string, string>());
                                    if (strings.ChildNodes[i].Name != "simple")
                                        SupportedCultures.Add(strings.ChildNodes[i].Name);
                                }
                                bFirst = false;
                            }

                            for (int i = 0; i < strings.ChildNodes.Count; i++)
                            {
                                dict = SupportedCultureStrings[strings.ChildNodes[i].Name];
                                if (dict != null)
                                    dict.Add(strings.Attributes[0].Value, strings.ChildNodes[i].InnerText);
                            }
                        }
                    }
                }

                // en-US must be one of the cultures, or this indexer throws and no default is set.
                DefaultCultureStrings = SupportedCultureStrings["en-US"];

                SupportedCultures.Sort();

                //set up local culture
                try
                {
                    //check if, say, en-GB is unavailable, but en-US or something like it is
                    string localCultureSimple = CultureName.Split('-')[0];
                    for (int i = 0; i < SupportedCultures.Count; i++)
                    {
                        // Matching is on the language prefix over the sorted list, and the first
                        // match wins. So en-GB takes the alphabetically first English culture, for
                        // example en-US when that is the only one.
                        if (SupportedCultures[i].Split('-')[0] == localCultureSimple)
                        {
                            LocalCultureStrings = SupportedCultureStrings[SupportedCultures[i]];
                            Functions.AddDebugString("Using strings for " + SupportedCultures[i]);
                            break;
                        }
                    }
                }
                catch
                {
                    // Reached only when the prefix search throws; it uses an exact culture match
                    // if there is one.
                    if (SupportedCultureStrings.ContainsKey(CultureName))
                        LocalCultureStrings = SupportedCultureStrings[CultureName];
                    
                    Functions.AddDebugString("Defaulting to strings for " + CultureName);
                }
            }
        }

        static public string GetLocalizedUIString(string str)
        {
            if (DefaultCultureStrings == null)
                InitializeCultureResources();

            string ret = null;
            try
            {
                if (UseLocalCulture && LocalCultureStrings != null)
                {
                    // A missing key throws KeyNotFoundException, and the catch retries with en-US;
                    // if en-US also lacks the key, an empty string is returned.
                    ret = LocalCultureStrings[str];                    
                }
                if (ret == null)
                    ret = DefaultCultureStrings[str];
            }
            catch
            {
                try
                {
                    ret = DefaultCultureStrings[str];
                }
                catch
                {
                    ret = "";
                }
            }
            return ret;
        }

        static public string GetLocalizedUIString(string str, string culture)
        {
            if (DefaultCultureStrings == null)
                InitializeCultureResources();

            string ret = null;
            try
            {
                // Reads the named culture directly, regardless of UseLocalCulture. An unknown
                // culture or key falls through to en-US and then to an empty string. The simple
                // entry can be reached here.
                Dictionary<string, string> dict = SupportedCultureStrings[culture];
                if (dict != null)
                {
                    ret = dict[str];
                }
            }
            catch
            {
                try
                {
                    ret = DefaultCultureStrings[str];
                }
                catch
                {
                    ret = "";
                }
            }
            return ret;
        }

        static public string GetLocalizedEnumString(string typeName, object enumVal)
        {
            try
            {
                // The key is the type name, an underscore and the value's name, for example
                // PreviewType_Image; an empty result falls back to the enum's own name.
                string val = Localizer.GetLocalizedUIString(typeName + "_" + enumVal.ToString());
                if (val == null)
                    return enumVal.ToString();
                else
                    return (val == "" ? enumVal.ToString() : val);
            }
            catch
            {
                return enumVal.ToString();
            }
        }
    }
}
