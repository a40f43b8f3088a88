/*
 * Serves localized strings by name from string.config in the application's physical folder. The
 * whole file is loaded once, on the first lookup, and kept in a static field for later calls.
 */
using System;
using System.Collections;
using System.Xml;
using System.IO;
using ObdeDex.Component;

namespace ObdeDex.Blog
{
    public static class StringResource
    {
        #region 获取 language pack
        private static LanguagePack lp;

        public static string GetField(string name)
        {
            if (lp == null)
                lp = new LanguagePack();
            // A null or empty name is returned unchanged without a lookup.
            if (String.IsNullOrEmpty(name))
                return name;
            return lp[name];
        }

        #endregion

        #region language pack
        private sealed class LanguagePack
        {
            private Hashtable lang = new Hashtable();
            public LanguagePack()
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(Path.Combine(AppPath.PhysicalPath, "string.config"));
                XmlNodeList nodeList = doc.DocumentElement.ChildNodes;
                for (int i = 0; i < nodeList.Count; i++)
                {
                    // Each child of the root becomes an entry keyed by its first attribute's
                    // value; a repeated key makes Hashtable.Add throw, so names must be unique.
                    lang.Add(nodeList[i].Attributes[0].Value, nodeList[i].InnerText);
                }
            }

            public string this[string name]
            {
                get
                {
                    if (lang.ContainsKey(name))
                        return (string)lang[name];
                    else return String.Empty;
                }
            }

        }
        #endregion
    }
}
