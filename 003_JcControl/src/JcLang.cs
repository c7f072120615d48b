using System.Collections.Generic;

namespace JcControl
{
    /// <summary>
    /// The texts the components show, by key.
    /// </summary>
    public static class JcLang
    {
        private static readonly Dictionary<string, string> _strings = new Dictionary<string, string>
        {
            { "FormUpdateDetectorMessage", "A new version {0} is available. Do you want to download it now?" },
            { "FormUpdateDetectorCaption", "Update" },
            { "ExportErrorText", "The export stopped with an error:{1}{0}" },
            { "ExportErrorCaption", "Export error" },
        };

        public static string GetString(string key)
        {
            string text;
            return _strings.TryGetValue(key, out text) ? text : key;
        }
    }
}
