/*
 * User settings and their JSON file. BlinkStyle holds one flash shape, Rule ties an app name to a
 * color and an optional style of its own, and Settings groups a global style, ordered rules, a
 * fallback rule and a recent list. Load and Clone both pass through Read, which fills in missing
 * parts, drops null rules and clamps every style. Match and StyleOf then pick the rule and style
 * for a notification.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace AlimBlink
{
    /// <summary>모양과 세기. 알림창마다 따로 적용합니다.</summary>
    public class BlinkStyle
    {
        public int Count { get; set; }      // 번쩍인 횟수 1~5
        public int Speed { get; set; }      // 0 천천히, 1 보통, 2 빠르게
        public int Thickness { get; set; }  // 굵기. 화면 가장자리에서 얼마나 들어오나 (픽셀)
        public int Strength { get; set; }   // 세기 10~100 (%)
        public int Softness { get; set; }   // 경계선의 선명함 0~100
        public bool Top { get; set; }
        public bool Bottom { get; set; }
        public bool Left { get; set; }
        public bool Right { get; set; }
        public bool PrimaryOnly { get; set; }

        public BlinkStyle()
        {
            Count = 3;
            Speed = 1;
            Thickness = 36;
            Strength = 90;
            Softness = 50;
            Top = Bottom = Left = Right = true;
        }

        // 직접 고친 파일도 안전한 범위로 되돌립니다.
        public void Clamp()
        {
            // Out-of-range values move to the nearest bound, so Count 9 becomes 5 and Thickness 2
            // becomes 6.
            Count = Math.Max(1, Math.Min(5, Count));
            Speed = Math.Max(0, Math.Min(2, Speed));
            Thickness = Math.Max(6, Math.Min(150, Thickness));
            Strength = Math.Max(10, Math.Min(100, Strength));
            Softness = Math.Max(0, Math.Min(100, Softness));
            // A style with no edges would show nothing, so all four are turned back on.
            if (!Top && !Bottom && !Left && !Right) Top = Bottom = Left = Right = true;
        }

        public BlinkStyle Copy()
        {
            // A shallow copy is a full copy here, since every property is an int or a bool.
            return (BlinkStyle)MemberwiseClone();
        }
    }

    public class Rule
    {
        public bool On { get; set; }
        public string App { get; set; }
        public string Color { get; set; }
        /// <summary>
        /// When set and Style is present, StyleOf uses Style instead of Global.
        /// </summary>
        public bool Custom { get; set; }
        public BlinkStyle Style { get; set; }

        /// <summary>
        /// JavaScriptSerializer creates rules through this constructor; Style stays null.
        /// </summary>
        public Rule()
        {
            On = true;
            App = "";
            Color = "#FFFFFF";
        }

        public Rule(string app, string color)
        {
            On = true;
            App = app;
            Color = color;
        }
    }

    public class Settings
    {
        public BlinkStyle Global { get; set; }
        public List<Rule> Rules { get; set; }
        public Rule Other { get; set; }
        public List<string> Recent { get; set; }

        public Settings()
        {
            Global = new BlinkStyle();
            Rules = new List<Rule>();
            Other = new Rule("", "#FFFFFF");
            Recent = new List<string>();
        }

        public static string Folder
        {
            // Under the roaming application data folder; Log writes there too.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "알림깜빡이"); }
        }

        private static string FilePath
        {
            get { return Path.Combine(Folder, "설정.json"); }
        }

        public static bool Exists
        {
            get { return File.Exists(FilePath); }
        }

        /// <summary>
        /// Six preset rules; Match checks them in this order.
        /// </summary>
        private static Settings Defaults()
        {
            Settings s = new Settings();
            s.Rules.Add(new Rule("카카오톡", "#FFD000"));
            s.Rules.Add(new Rule("Outlook", "#0078FF"));
            s.Rules.Add(new Rule("Teams", "#5865F2"));
            s.Rules.Add(new Rule("Claude", "#FF8A00"));
            s.Rules.Add(new Rule("ChatGPT", "#00C853"));
            s.Rules.Add(new Rule("Windows 보안", "#FF3B30"));
            return s;
        }

        private static Settings Read(string json)
        {
            Settings s = new JavaScriptSerializer().Deserialize<Settings>(json);
            // Input such as the JSON literal null deserializes to null and gives the defaults.
            if (s == null) return Defaults();
            if (s.Global == null) s.Global = new BlinkStyle();
            if (s.Rules == null) s.Rules = new List<Rule>();
            if (s.Other == null) s.Other = new Rule("", "#FFFFFF");
            if (s.Recent == null) s.Recent = new List<string>();
            // Null entries are removed so Match can read every rule.
            s.Rules.RemoveAll(delegate(Rule r) { return r == null; });
            // Rule styles that are null stay null, and StyleOf falls back to Global for them.
            s.Global.Clamp();
            foreach (Rule rule in s.Rules)
                if (rule.Style != null) rule.Style.Clamp();
            if (s.Other.Style != null) s.Other.Style.Clamp();
            return s;
        }

        public static Settings Load()
        {
            if (!Exists) return Defaults();
            try
            {
                return Read(File.ReadAllText(FilePath, Encoding.UTF8));
            }
            catch (Exception ex)
            {
                Log.Write("설정 파일을 읽지 못해 기본값을 씁니다: " + ex.Message);
                // A file that fails to parse is copied aside first, so its content survives a
                // later Save.
                try { File.Copy(FilePath, FilePath + ".읽기실패", true); } catch (Exception) { }
                return Defaults();
            }
        }

        public void Save()
        {
            Directory.CreateDirectory(Folder);
            // Written as UTF-8 without a BOM; Load reads it back as UTF-8.
            File.WriteAllText(FilePath, new JavaScriptSerializer().Serialize(this), new UTF8Encoding(false));
        }

        // 취소할 수 있도록 복사본을 만듭니다.
        public Settings Clone()
        {
            // A serialize-and-read round trip gives a copy that shares no objects with this one
            // and goes through Read's clamping.
            return Read(new JavaScriptSerializer().Serialize(this));
        }

        public string Snapshot()
        {
            // Recent is left out, so settings that differ only in Recent give the same string.
            return new JavaScriptSerializer().Serialize(new object[] { Global, Rules, Other });
        }

        // 일치하는 알림 규칙을 찾습니다. 꺼진 규칙은 기본 알림 색으로 보지 않습니다.
        public Rule Match(string app)
        {
            foreach (Rule rule in Rules)
            {
                // The first rule whose trimmed App occurs anywhere in app, ignoring case, decides,
                // so "Microsoft Teams" matches the rule "Teams". Rules with a blank App never
                // match.
                if (!String.IsNullOrWhiteSpace(rule.App) &&
                    app.IndexOf(rule.App.Trim(), StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // A matching rule that is off gives null rather than falling through to later
                    // rules or Other.
                    return rule.On ? rule : null;
                }
            }
            return Other.On ? Other : null;
        }

        // 개별 설정은 그 값을, 켜지 않았거나 없으면 전체 설정을 씁니다.
        public BlinkStyle StyleOf(Rule rule)
        {
            return rule.Custom && rule.Style != null ? rule.Style : Global;
        }

        public static Color Parse(string hex)
        {
            // Anything FromHtml rejects, such as a malformed hex string, gives white.
            try { return ColorTranslator.FromHtml(hex); }
            catch (Exception) { return Color.White; }
        }
    }
}
