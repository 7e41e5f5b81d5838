/*
 * Drives each plug-in end to end through Host and compares the line the player prints:
 * engine/library, the spoken text in 「」, then each parameter. The tests cover presets, rule rows
 * tried in file order, dictionary and romaji replacement with a suffix, styles pinned by an @
 * phrase, and files edited while running.
 */
using System;
using System.IO;
using Xunit;
using Yukarinette.Distribution.Plugin.Core;

namespace Yukarinette.Distribution.Plugin.Tests
{
    /// <summary>
    /// Each phrase goes through Yukarinette.exe, the plug-in and its manager to the player, for
    /// each of the 14 plug-ins.
    /// </summary>
    public class SpeakTests
    {
        public static readonly TheoryData<string, string> Plugins = new TheoryData<string, string>
        {
            { "CeVIOAI/フィーちゃん", "AI_Fee_Plugin.dll.config" },
            { "CeVIOAI/IA", "AI_IA_Plugin.dll.config" },
            { "CeVIOAI/夏色花梨", "AI_Karin_Plugin.dll.config" },
            { "CeVIOAI/小春六花", "AI_Koharu_Plugin.dll.config" },
            { "CeVIOAI/弦巻マキ (英)", "AI_Maki_EN_Plugin.dll.config" },
            { "CeVIOAI/弦巻マキ (日)", "AI_Maki_JP_Plugin.dll.config" },
            { "CeVIOAI/ONE", "AI_ONE_Plugin.dll.config" },
            { "CeVIOAI/ROSA", "AI_ROSA_Plugin.dll.config" },
            { "CeVIOAI/さとうささら", "AI_Sarara_Plugin.dll.config" },
            { "CeVIO/ONE", "CS_ONE_Plugin.dll.config" },
            { "CeVIO/さとうささら", "CS_Sarara_Plugin.dll.config" },
            { "CeVIO/タカハシ", "CS_TAKAHASHI_Plugin.dll.config" },
            { "CeVIO/すずきつづみ", "CS_Tsuzumi_Plugin.dll.config" },
            { "CeVIO/IA", "CS_IA_Plugin.dll.config" },
        };

        /// <summary>
        /// Player text for default parameters; each test appends the expected VoiceParam JSON.
        /// </summary>
        const string Defaults = " Speed=1.0 Pitch=0.0 Accent=1.0 Volume=1.0 Quality=0.0 NoSettings=false VoiceParam=";

        /// <summary>
        /// Fills data in before writing it: DicFile only when dictionary rows are given, then
        /// VoiceStyle 普通 and the rules file.
        /// </summary>
        static Host Started(string name, string config, ConfigData data, params string[] dictionary)
        {
            var host = new Host(name, config);
            if (dictionary.Length > 0) data.DicFile = host.Csv("dic.csv", dictionary);
            // The tests expect the first preset, whose name holds a space, to serve style 普通 with
            // 声=10; the last carries "40" as a string, which the player prints as the number 40.
            host.Presets(new { Name = "普 通", 声 = 10 }, new { Name = "朝", 声 = 20 }, new { Name = "夜", 声 = 30 }, new { Name = "昼", 声 = "40" });
            data.VoiceStyle = "普通";
            data.CSVFile = host.Csv("rules.csv", "完全,おはよう,朝,2,1.5,1.25,0.75,1", "一部,ねむ,夜,0,0.5,2,1.5,0.5", "一部,おはよう,昼,1,1,1,1,1", "他,こんばんは,夜,1,2,2,2,2", "一部,,夜,1,2,2,2,2", "完全,やあ,朝");
            host.Settings(data);
            host.Start();
            return host;
        }

        [Theory, MemberData(nameof(Plugins))]
        public void EachPhraseReachesThePlayer(string name, string config)
        {
            using (var host = new Host(name, config))
            {
                // With VoiceStyle null the single preset is not used, and VoiceParam prints as {}.
                host.Settings(new ConfigData { VoiceStyle = null });
                host.Presets(new { Name = "朝", 声 = 20 });
                host.Start();
                Assert.Equal(name + "「こんにちは」" + Defaults + "{}", host.Say("こんにちは"));
                Assert.Equal(name + "「konnichiha」" + Defaults + "{}", host.Say("konnichiha"));
                string presets = Path.Combine(host.Dir, "CeVIOPreset.json");
                // Empties the presets file and moves its write time a minute ahead; speech must
                // still go on with an empty VoiceParam.
                File.WriteAllText(presets, "");
                File.SetLastWriteTime(presets, DateTime.Now.AddMinutes(1));
                Assert.Equal(name + "「こんばんは」" + Defaults + "{}", host.Say("こんばんは"));
                // Close returns the exit code followed by any unread player lines, so "0" also
                // means no stray output.
                Assert.Equal("0", host.Close());
            }
        }

        [Theory, MemberData(nameof(Plugins))]
        public void FirstMatchingRuleSetsStyleAndParameters(string name, string config)
        {
            using (Host host = Started(name, config, new ConfigData { Speed = 1.25F, Pitch = 1.5F, Accent = 0.75F, Volume = 0.5F, Quality = 0.5F }))
            {
                Assert.Equal(name + "「おはよう」 Speed=1.5 Pitch=0.5 Accent=1.25 Volume=0.75 Quality=0.5 NoSettings=false VoiceParam={\"声\":20}", host.Say("おはよう"));
                // おはようございます fails the 完全 row and falls to the 一部 おはよう row, whose style 昼 gives 40.
                Assert.Equal(name + "「おはようございます」 Speed=1.0 Pitch=0.0 Accent=1.0 Volume=1.0 Quality=0.5 NoSettings=false VoiceParam={\"声\":40}", host.Say("おはようございます"));
                // Rows are tried in file order, so the ねむ row matches before the おはよう row.
                Assert.Equal(name + "「ねむいおはよう」 Speed=0.5 Pitch=-0.5 Accent=2.0 Volume=1.5 Quality=0.25 NoSettings=false VoiceParam={\"声\":30}", host.Say("ねむいおはよう"));
                Assert.Equal(name + "「こんばんは」 Speed=1.25 Pitch=0.25 Accent=0.75 Volume=0.5 Quality=0.25 NoSettings=false VoiceParam={\"声\":10}", host.Say("こんばんは"));
                Assert.Equal(name + "「やあ」 Speed=1.0 Pitch=-0.5 Accent=1.0 Volume=1.0 Quality=0.5 NoSettings=false VoiceParam={\"声\":20}", host.Say("やあ"));
                Assert.Equal("0", host.Close());
            }
        }

        [Theory, MemberData(nameof(Plugins))]
        public void DictionaryThenRomajiThenSuffix(string name, string config)
        {
            // The dictionary holds a duplicate ねこ row, and the phrase must still come out replaced
            // once.
            using (Host host = Started(name, config, new ConfigData { FixEnglish = true, FixLastword = "nya" }, "ねこ,inu", "ねこ,inu", "ひる,yoru"))
            {
                // Dictionary words are replaced first; then, with FixEnglish, roman letters
                // (including those the dictionary put in) become kana for every voice but the
                // English one, and FixLastword is appended last.
                string spoken = name == "CeVIOAI/弦巻マキ (英)" ? "inuはyoruxaviernya" : "いぬはよるざびえーnya";
                Assert.Equal(name + "「" + spoken + "」" + Defaults + "{\"声\":10}", host.Say("ねこはひるxavier"));
                Assert.Equal("0", host.Close());
            }
        }

        [Theory, MemberData(nameof(Plugins))]
        public void AtStylePinsTheStyleUntilBareAt(string name, string config)
        {
            using (Host host = Started(name, config, new ConfigData()))
            {
                // A phrase starting with @ speaks nothing and pins the style for later phrases;
                // the trailing 。 still names 夜.
                host.Pin("@夜。");
                Assert.Equal(name + "「あ」" + Defaults + "{\"声\":30}", host.Say("あ"));
                host.Pin("@昼");
                Assert.Equal(name + "「い」" + Defaults + "{\"声\":40}", host.Say("い"));
                // A bare @ clears the pin, so the default 普通 returns.
                host.Pin("@");
                Assert.Equal(name + "「う」" + Defaults + "{\"声\":10}", host.Say("う"));
                Assert.Equal("0", host.Close());
            }
        }

        [Theory, MemberData(nameof(Plugins))]
        public void EditedRulesAreReadAgain(string name, string config)
        {
            using (Host host = Started(name, config, new ConfigData()))
            {
                string morning = name + "「おはよう」 Speed=1.5 Pitch=0.5 Accent=1.25 Volume=0.75 Quality=0.5 NoSettings=false VoiceParam={\"声\":20}";
                Assert.Equal(morning, host.Say("おはよう"));
                Assert.Equal(morning, host.Say("おはよう"));
                // Rewrites the rules with one 完全 row for style 夜 and moves its write time a minute
                // ahead, so it differs from the time of the first read.
                string rules = host.Csv("rules.csv", "完全,おはよう,夜,1,1,1,1,0");
                File.SetLastWriteTime(rules, DateTime.Now.AddMinutes(1));
                Assert.Equal(name + "「おはよう」" + Defaults + "{\"声\":30}", host.Say("おはよう"));
                Assert.Equal("0", host.Close());
            }
        }
    }
}
