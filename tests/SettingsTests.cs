/*
 * Loads and saves Settings under the scratch HOME, covering the defaults with no file, a save and
 * load round trip, fallback on an unparseable file, and the repair of odd values. It also covers
 * how Match picks a rule. The file tests call Scratch.Reset first so no settings file from another
 * test remains. The last test builds Settings in memory and never touches disk.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace AlimBlink.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// The tests write this file directly to plant broken or out-of-range content before Load.
        /// </summary>
        static string SettingsFile { get { return Path.Combine(Settings.Folder, "설정.json"); } }

        [Fact]
        public void DefaultsWhenThereIsNoFile()
        {
            Scratch.Reset();
            Settings settings = Settings.Load();
            // Loading with no file leaves Exists false.
            Assert.False(Settings.Exists);
            Assert.Equal(new[] { "카카오톡", "Outlook", "Teams", "Claude", "ChatGPT", "Windows 보안" }, settings.Rules.Select(r => r.App));
            Assert.Equal("#FFD000", settings.Rules[0].Color);
            Assert.Equal(90, settings.Global.Strength);
        }

        [Fact]
        public void SavedSettingsLoadBack()
        {
            Scratch.Reset();
            Settings settings = Settings.Load();
            settings.Rules[1].Custom = true;
            settings.Rules[1].Style = new BlinkStyle { Count = 5, Top = false };
            settings.Other.On = false;
            settings.Recent.Add("메모");
            settings.Save();

            Settings loaded = Settings.Load();
            // Snapshot compares every saved value at once, so any field lost on the way through
            // the file fails here.
            Assert.Equal(settings.Snapshot(), loaded.Snapshot());
            Assert.Equal(new[] { "메모" }, loaded.Recent);
        }

        [Fact]
        public void UnreadableFileFallsBackToDefaultsAndIsKept()
        {
            Scratch.Reset();
            Directory.CreateDirectory(Settings.Folder);
            File.WriteAllText(SettingsFile, "{ 이건 JSON이 아님");

            Settings settings = Settings.Load();
            Assert.Equal(6, settings.Rules.Count);
            // The unreadable file is kept unchanged under a new suffix instead of being
            // overwritten by the defaults.
            Assert.Equal("{ 이건 JSON이 아님", File.ReadAllText(SettingsFile + ".읽기실패"));
            Assert.Contains("설정 파일을 읽지 못해 기본값을 씁니다", Scratch.LogText());
        }

        [Fact]
        public void ValuesOutOfRangeAreClampedAndNullsFilled()
        {
            Scratch.Reset();
            Directory.CreateDirectory(Settings.Folder);
            // Every value here is wrong: numbers outside their ranges, all four sides off, a null
            // rule, an oversized custom thickness, and null Other and Recent.
            File.WriteAllText(SettingsFile,
                "{\"Global\":{\"Count\":9,\"Speed\":-1,\"Thickness\":1,\"Strength\":500,\"Softness\":-5,\"Top\":false,\"Bottom\":false,\"Left\":false,\"Right\":false}," +
                "\"Rules\":[null,{\"App\":\"X\",\"Custom\":true,\"Style\":{\"Thickness\":999}}],\"Other\":null,\"Recent\":null}");

            Settings settings = Settings.Load();
            BlinkStyle g = settings.Global;
            // Each value is clamped to its range: Count 9 becomes 5, Speed -1 becomes 0, Thickness
            // 1 becomes 6, Strength 500 becomes 100 and Softness -5 becomes 0.
            Assert.Equal(new[] { 5, 0, 6, 100, 0 }, new[] { g.Count, g.Speed, g.Thickness, g.Strength, g.Softness });
            // With no side on, all four are turned back on.
            Assert.True(g.Top && g.Bottom && g.Left && g.Right);
            // The null rule is dropped, and the custom Thickness of 999 is capped at 150.
            Assert.Equal("X", Assert.Single(settings.Rules).App);
            Assert.Equal(150, settings.Rules[0].Style.Thickness);
            // A null Other is replaced by a rule with the colour #FFFFFF, and a null Recent by an
            // empty list.
            Assert.Equal("#FFFFFF", settings.Other.Color);
            Assert.Empty(settings.Recent);
        }

        [Fact]
        public void MatchTakesTheFirstRuleThatNamesTheApp()
        {
            Settings settings = new Settings();
            // A name made only of blanks matches nothing, so the rules below it are still reached.
            settings.Rules.Add(new Rule("  ", "#000001"));
            settings.Rules.Add(new Rule("teams", "#000002"));
            settings.Rules.Add(new Rule("Microsoft", "#000003"));
            settings.Rules.Add(new Rule("메일", "#000004") { On = false });

            // Matching ignores case and accepts part of the name; the first rule that names the
            // app wins, so "teams" beats "Microsoft".
            Assert.Equal("#000002", settings.Match("Microsoft Teams").Color);
            Assert.Equal("#000003", settings.Match("Microsoft Edge").Color);
            // A rule that is switched off still claims its app, and the result is null instead of
            // falling through to Other.
            Assert.Null(settings.Match("Outlook 메일"));
            // An app that no rule names gets the Other instance itself, and nothing once Other is
            // off.
            Assert.Same(settings.Other, settings.Match("메모장"));
            settings.Other.On = false;
            Assert.Null(settings.Match("메모장"));
        }
    }
}
