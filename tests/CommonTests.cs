/*
 * Checks the localisation file and JsonParser. The tests cover which culture's table GetText picks
 * and whether every message key exists in both tables with exactly the placeholders its callers
 * fill. They also cover how Parse and JsonWalk treat empty input, missing keys, null values and
 * numbers. The culture tests switch CurrentUICulture and restore it in finally, so later tests see
 * the original.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using SytaZo.VellaRa.RmFileCreator.Common.Utils;
using Xunit;

namespace _2ndboot.Tests
{
    public class CommonTests
    {
        [Theory]
        [InlineData("ja-JP", "はい(&Y)")]
        [InlineData("en-US", "&Yes")]
        [InlineData("fr-FR", "&Yes")]
        public void GetTextIsJapaneseForJapanOnlyAndEnglishOtherwise(string culture, string yes)
        {
            CultureInfo saved = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo(culture);
                Assert.Equal(yes, JsonLocalization.GetText("btn-yes"));
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }

        /// <summary>
        /// Rows of culture, key and placeholder count: seven keys take one parameter, downloading2
        /// takes two and six take none, repeated for ja-JP and en-US, 28 rows in all.
        /// </summary>
        public static IEnumerable<object[]> MessageKeys()
        {
            foreach (string culture in new[] { "ja-JP", "en-US" })
            {
                foreach (string key in new[] { "RMDWL_MSGID_E0002", "RMDWL_MSGID_E8001", "RMDWL_MSGID_E8002", "RMDWL_MSGID_E9002", "RMDWL_MSGID_E9003", "MSG_I_1001", "proxyrealm" })
                {
                    yield return new object[] { culture, key, 1 };
                }
                yield return new object[] { culture, "downloading2", 2 };
                foreach (string key in new[] { "RMDWL_MSGID_E0003", "RMDWL_MSGID_E8003", "RMDWL_MSGID_E8004", "MSG_I_1003", "MSG_I_1004", "DownloadError" })
                {
                    yield return new object[] { culture, key, 0 };
                }
            }
        }

        [Theory]
        [MemberData(nameof(MessageKeys))]
        public void EveryMessageHasATextThatTakesItsParameters(string culture, string key, int parameters)
        {
            CultureInfo saved = CultureInfo.CurrentUICulture;
            try
            {
                CultureInfo.CurrentUICulture = new CultureInfo(culture);
                string text = JsonLocalization.GetText(key);
                // GetText falls back to the key itself, so equality here would mean the key is
                // absent from that culture's table.
                Assert.NotEqual(key, text);
                // Only {0} and {1} are checked: for a count of 1 the text must hold {0} and not
                // {1}, and for 0 it must hold neither.
                for (int i = 0; i < 2; i++)
                {
                    Assert.Equal(i < parameters, text.Contains("{" + i + "}"));
                }
            }
            finally
            {
                CultureInfo.CurrentUICulture = saved;
            }
        }

        [Fact]
        public void AnEmptyStreamParsesToNothingAndStaysOpen()
        {
            using (var stream = new MemoryStream())
            {
                object json = JsonParser.Parse(stream);
                Assert.Null(json);
                // A null document still yields the passed default, so callers need no null check
                // before walking it.
                Assert.Equal(24L, JsonParser.JsonWalk<long>(json, "check-interval", 24));
                // Writing throws on a disposed MemoryStream, so this proves Parse left the stream
                // open.
                stream.WriteByte((byte)'x');
            }
        }

        [Fact]
        public void JsonWalkConvertsTheValueOrGivesTheDefaultForAMissingKey()
        {
            object json = JsonParser.Parse(new MemoryStream(Encoding.UTF8.GetBytes("{\"revision\": 12, \"update-url\": \"http://x/latest.json\", \"log\": null}")));
            // Whatever numeric type the serializer returns for 12, a value that isn't already a
            // long goes through Convert.ChangeType with the invariant culture.
            Assert.Equal(12L, JsonParser.JsonWalk<long>(json, "revision", 0));
            Assert.Equal("http://x/latest.json", JsonParser.JsonWalk<string>(json, "update-url"));
            Assert.Null(JsonParser.JsonWalk<string>(json, "download-url"));
            Assert.Null(JsonParser.JsonWalk<string>(json, "log"));
            Assert.Equal(7, JsonParser.JsonWalk<int>(json, "approved", 7));
        }
    }
}
