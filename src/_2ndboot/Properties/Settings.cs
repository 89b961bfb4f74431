using System.Configuration;

namespace _2ndboot.Properties
{
    /// <summary>
    /// Application settings from 2ndboot.exe.config; the defaults below apply where the file has
    /// no value.
    /// </summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        /// <summary>
        /// ビューワーのインストール先 (環境変数を展開して使う)
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue(@"%LOCALAPPDATA%\DocViewer")]
        public string ViewerInstallPath
        {
            get { return (string)this["ViewerInstallPath"]; }
        }

        /// <summary>
        /// ビューワー実行ファイル名
        /// </summary>
        [ApplicationScopedSetting]
        [DefaultSettingValue("DocViewer.exe")]
        public string ViewerExeName
        {
            get { return (string)this["ViewerExeName"]; }
        }
    }
}
