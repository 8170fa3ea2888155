using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WindowsPhotoGalery
{
    /// <summary>
    /// UI strings of the language AppSettings.Language names, read once from
    /// Languages\&lt;Language&gt;.txt beside the program: UTF-8 lines of key=value. A key the file
    /// lacks comes back as the key itself.
    /// </summary>
    static class LanguageManager
    {
        static Dictionary<string, string> strings;

        public static string Get(string key)
        {
            if (strings == null)
                strings = Load(AppSettings.Language);

            string value;
            return strings.TryGetValue(key, out value) ? value : key;
        }

        static Dictionary<string, string> Load(string language)
        {
            var result = new Dictionary<string, string>();
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Languages", language + ".txt");
            if (!File.Exists(path))
                return result;

            foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
            }
            return result;
        }
    }
}
