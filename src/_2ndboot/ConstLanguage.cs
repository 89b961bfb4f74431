/*
 * String constants for culture names and the suffix of satellite resource assembly files.
 */
namespace _2ndboot
{
    public class ConstLanguage
    {
        public const string DLL_EXT = ".resources.dll";
        public const string CUL_JP = "ja-JP";
        public const string CUL_EN = "en-US";

        public ConstLanguage() { }
    }
}
