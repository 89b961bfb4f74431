using System.Globalization;
using System.IO;
using System.Text;
using SytaZo.VellaRa.RmFileCreator.Common.Utils;

namespace _2ndboot
{
    /// <summary>
    /// 実行ファイルと同じ名前の .json から表示文言を取得します。
    /// The file holds one table per culture name; ja-JP gets Japanese, every other culture English.
    /// </summary>
    public static class JsonLocalization
    {
        private static object texts;

        /// <summary>
        /// Returns the text for key in the current UI culture, or the key itself when it is missing.
        /// </summary>
        public static string GetText(string key)
        {
            if (texts == null)
            {
                string exe = AppUpdater.ExeName;
                texts = JsonParser.ParseFile(Path.Combine(Path.GetDirectoryName(exe), Path.GetFileNameWithoutExtension(exe) + ".json"), Encoding.UTF8);
            }
            string culture = CultureInfo.CurrentUICulture.Name == ConstLanguage.CUL_JP ? ConstLanguage.CUL_JP : ConstLanguage.CUL_EN;
            return JsonParser.JsonWalk<string>(JsonParser.JsonWalk<object>(texts, culture), key, key);
        }
    }
}
