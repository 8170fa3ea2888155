/*
 * Stores the program's user preferences as named values under one per-user registry key, with a
 * typed static property for each setting. Every getter reads the registry on each access through
 * LoadSetting and falls back to a built-in default when the key or value is absent. Every setter
 * writes at once through SaveSetting, so no value is held in memory between calls. The two map URL
 * getters instead write their default into the registry the first time they find it missing.
 */
using System;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.Windows;
using WindowsPhotoGalery;
using Microsoft.Win32;

namespace WindowsPhotoGalery
{
    class AppSettings
    {
        // Registry path
        const string SettingsKey = @"Software\TalneTor\WindowsPhotoGalery";
        /// <summary>
        /// CreateSubKey opens the key, creating it first if needed, so the first save works on a
        /// fresh profile. RegistryKey.SetValue picks the registry type from the runtime type: an
        /// int is stored as a DWORD, while a bool, double or other non-string value is stored as
        /// its ToString text.
        /// </summary>
        static void SaveSetting(string name, object value)
        {
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
            {
                k.SetValue(name, value);
            }
        }

        /// <summary>
        /// OpenSubKey returns null when nothing has been saved yet, so the default is returned
        /// without creating the key. A value missing from an existing key also yields the default.
        /// </summary>
        static object LoadSetting(string name, object defaultValue)
        {
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(SettingsKey))
            {
                if (k == null) return defaultValue;
                return k.GetValue(name, defaultValue);
            }
        }

        public static bool AutoFit
        {
            // Stored as a DWORD 1 or 0 and read back through an (int) cast, which throws if the
            // value was written with another registry type.
            get { return (int)LoadSetting("AutoFit", 1) != 0; }
            set { SaveSetting("AutoFit", value ? 1 : 0); }
        }

        public static bool AutoPlayGif
        {
            get { return (int)LoadSetting("AutoPlayGif", 1) != 0; }
            set { SaveSetting("AutoPlayGif", value ? 1 : 0); }
        }

        public static int SlideshowInterval
        {
            // The default 5 is a boxed int, so the cast succeeds whether or not a value is stored.
            get { return (int)LoadSetting("SlideshowInterval", 5); }
            set { SaveSetting("SlideshowInterval", value); }
        }

        public static bool SlideshowRepeat
        {
            get { return (int)LoadSetting("SlideshowRepeat", 0) != 0; }
            set { SaveSetting("SlideshowRepeat", value ? 1 : 0); }
        }

        public static int ProgramIcon
        {
            get { return (int)LoadSetting("ProgramIcon", 0); }
            set { SaveSetting("ProgramIcon", value); }
        }

        public static double MainX
        {
            get { return Convert.ToDouble(LoadSetting("main_x", 100.00)); }
            set { SaveSetting("main_x", value); }
        }

        public static double MainY
        {
            get { return Convert.ToDouble(LoadSetting("main_y", 100.00)); }
            set { SaveSetting("main_y", value); }
        }

        public static double MainWidth
        {
            get { return Convert.ToDouble(LoadSetting("main_w", 900.00)); }
            set { SaveSetting("main_w", value); }
        }

        public static double MainHeight
        {
            get { return Convert.ToDouble(LoadSetting("main_h", 650.00)); }
            set { SaveSetting("main_h", value); }
        }

        public static bool SlideshowAllFormats
        {
            // Unlike AutoFit, these bools are stored as the text True or False and parsed by
            // Convert.ToBoolean, so the two storage styles must not be mixed for one name.
            get { return Convert.ToBoolean(LoadSetting("SlideshowAllFormats", false)); }
            set { SaveSetting("SlideshowAllFormats", value); }
        }

        public static bool SlideshowFadeEffect
        {
            get { return Convert.ToBoolean(LoadSetting("SlideshowFadeEffect", true)); }
            set { SaveSetting("SlideshowFadeEffect", value); }
        }

        public static bool RememberWindowPosition
        {
            get { return Convert.ToBoolean(LoadSetting("RememberWindowPosition", true)); }
            set { SaveSetting("RememberWindowPosition", value); }
        }

        public static string IconSaveFormat
        {
            // Returns the stored string as it is. A value of another registry type would make the
            // cast throw.
            get { return (string)LoadSetting("IconSaveFormat", "AUTO"); }
            set { SaveSetting("IconSaveFormat", value); }
        }

        public static string Language
        {
            get { return (string)LoadSetting("Language", "Hungarian"); }
            set { SaveSetting("Language", value); }
        }

        public static string OpenStreetMapUrl
        {
            // Reading this property can write. When the value is absent or empty, it stores the
            // default template and returns it, so later reads find the stored copy. The template
            // holds composite-format placeholders {0} and {1}, each used twice. No setter is
            // declared.
            get
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
                {
                    string url = k.GetValue("OpenStreetMapUrl") as string;
                    if (string.IsNullOrEmpty(url))
                    {
                        k.SetValue("OpenStreetMapUrl",
                            "https://www.openstreetmap.org/?mlat={0}&mlon={1}#map=16/{0}/{1}");
                        return "https://www.openstreetmap.org/?mlat={0}&mlon={1}#map=16/{0}/{1}";
                    }
                    return url;
                }
            }
        }

        public static string GoogleMapsUrl
        {
            get
            {
                // Same store-on-first-read pattern as OpenStreetMapUrl, with {0} and {1} each used
                // once.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(SettingsKey))
                {
                    string url = k.GetValue("GoogleMapsUrl") as string;
                    if (string.IsNullOrEmpty(url))
                    {
                        k.SetValue("GoogleMapsUrl",
                            "https://www.google.com/maps?q={0},{1}");
                        return "https://www.google.com/maps?q={0},{1}";
                    }
                    return url;
                }
            }
        }
    }
}
