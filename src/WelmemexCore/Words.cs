using BepInEx.Logging;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace WelmemexCore
{
    // a line in the player's game language, with English as the fallback
    internal static class Words
    {
        private static readonly Dictionary<string, string> English = new Dictionary<string, string>();
        private static readonly HashSet<string> Missing = new HashSet<string>();
        private static ManualLogSource _log;
        private static bool _loaded;

        // whether this player should get the "_pad" lines, and how such a line is reworked before it is shown
        public static Func<bool> PadWording;
        public static Func<string, string> PadNames;

        // lang/en.json from the dll's resources
        public static void Load(ManualLogSource log)
        {
            // The flag is set before any work, so a failed load is never retried.
            if (_loaded)
            {
                return;
            }
            _loaded = true;
            _log = log;

            try
            {
                string json;
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("en.json"))
                {
                    if (stream == null)
                    {
                        log.LogError("lang/en.json is not in the dll; every line will show as its key");
                        return;
                    }
                    using (StreamReader rd = new StreamReader(stream, Encoding.UTF8))
                    {
                        json = rd.ReadToEnd();
                    }
                }

                // Later duplicate keys overwrite earlier ones.
                Parse(json, English, log);

                // The same file also goes to the game localization, so the player's language can
                // be looked up first and English filled in behind it.
                LocalizationManager.Instance.GetLocalization().AddJsonFile("English", json);

                log.LogInfo("words: " + English.Count + " lines of English loaded");
            }
            catch (Exception ex)
            {
                log.LogError("words: could not read lang/en.json, " + ex.Message);
            }
        }

        // a line, or the bare key when there is no line under it
        public static string T(string key)
        {
            // The pad line must exist before PadWording is called, so the callback only runs for
            // keys that have one.
            if (PadWording != null && English.ContainsKey(key + "_pad") && PadWording())
            {
                if (PadNames == null)
                {
                    return Read(key + "_pad");
                }
                return PadNames(Read(key + "_pad"));
            }
            return Read(key);
        }

        private static string Read(string key)
        {
            if (Localization.instance != null)
            {
                string line = Localization.instance.Localize("$" + key);
                // The localizer hands back "[key]" or "$key" when it has nothing, so these count
                // as misses.
                if (!string.IsNullOrEmpty(line) && line != "[" + key + "]" && line != "$" + key)
                {
                    return line;
                }
            }
            string fallback;
            if (English.TryGetValue(key, out fallback))
            {
                return fallback;
            }
            // Add is false on a repeat, so each key warns once. A key missed before Load is not
            // marked, so it warns when it is missed again after.
            if (_log != null && Missing.Add(key))
            {
                _log.LogWarning("words: nothing under \"" + key + "\" in lang/en.json; the key is shown instead");
            }
            return key;
        }

        // "{0}" and the rest filled in; the line as it stands if the pieces will not go into it
        public static string T(string key, params object[] fill)
        {
            try
            {
                // Malformed braces or an index past the fill count throw FormatException.
                return string.Format(T(key), fill);
            }
            catch (FormatException)
            {
                return T(key);
            }
        }

        // a flat { "key": "line" } with nothing but the escapes in it
        private static void Parse(string json, Dictionary<string, string> into, ManualLogSource log)
        {
            // Strings alternate key then value, e.g. {"a":"x","b":1,"c":"y"} gives a=x and c=y; b
            // is skipped with a warning.
            int i = 0;
            string key = null;
            while (i < json.Length)
            {
                char c = json[i];
                if (c == '"')
                {
                    string text = ReadString(json, ref i);
                    if (key == null)
                    {
                        key = text;
                    }
                    else
                    {
                        into[key] = text;
                        key = null;
                    }
                    continue;
                }
                if (key != null && c != ':' && !char.IsWhiteSpace(c))
                {
                    // a value that is not text is skipped on its own
                    log.LogWarning("words: \"" + key + "\" in lang/en.json is not a string; skipped");
                    key = null;
                    int depth = 0;
                    // Nested brackets are counted so a comma inside an array or object does not
                    // end the skip.
                    while (i < json.Length)
                    {
                        c = json[i];
                        if (depth == 0 && (c == ',' || c == '}'))
                        {
                            break;
                        }
                        if (c == '{' || c == '[')
                        {
                            depth++;
                        }
                        else if (c == '}' || c == ']')
                        {
                            depth--;
                        }
                        i++;
                    }
                    continue;
                }
                i++;
            }
        }

        private static string ReadString(string json, ref int i)
        {
            StringBuilder sb = new StringBuilder();
            // i starts on the opening quote and ends one past the closing quote.
            i++;
            while (i < json.Length && json[i] != '"')
            {
                char c = json[i];
                if (c == '\\' && i + 1 < json.Length)
                {
                    // Escapes not named below, like \" \\ \/, keep the character itself.
                    c = json[++i];
                    if (c == 'n') { c = '\n'; }
                    else if (c == 't') { c = '\t'; }
                    else if (c == 'r') { c = '\r'; }
                    else if (c == 'b') { c = '\b'; }
                    else if (c == 'f') { c = '\f'; }
                    else if (c == 'u' && i + 4 < json.Length)
                    {
                        // Bad hex throws here, and the throw is caught in Load.
                        c = (char)Convert.ToInt32(json.Substring(i + 1, 4), 16);
                        i += 4;
                    }
                }
                sb.Append(c);
                i++;
            }
            // An unterminated string runs to the end of the text.
            i++;
            return sb.ToString();
        }
    }
}
