using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace AlimBlink
{
    /// <summary>
    /// One row of the settings list: the global defaults, a rule for one app,
    /// or the rule for all other notifications.
    /// </summary>
    public class RuleItem : INotifyPropertyChanged
    {
        public Rule Rule;          // null for the global defaults
        public bool IsOther;       // rule for apps not in the list
        /// <summary>
        /// Zero or less shows no badge.
        /// </summary>
        public int Number;         // position badge in the list
        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsGlobal => Rule == null;
        public string Badge => Number > 0 ? Number.ToString() : "";

        /// <summary>
        /// IsGlobal is tested first, because Rule is null for the global row.
        /// </summary>
        public string Title => IsGlobal ? "전체 기본 설정"
            : IsOther ? "그 밖의 모든 알림"
            : string.IsNullOrWhiteSpace(Rule.App) ? "(이름 없음)" : Rule.App;
        public string Sub => IsGlobal ? "모든 알림에 공통으로 적용"
            : !Rule.On ? "반짝이지 않음"
            : Rule.Custom ? "따로 설정" : "전체 설정 따름";
        /// <summary>
        /// Both stops sit at 0.5, so the dot splits sharply along the diagonal into two colors
        /// instead of blending.
        /// </summary>
        public Brush Dot => IsGlobal
            ? new LinearGradientBrush(new GradientStopCollection
                {
                    new GradientStop(Color.FromRgb(0xF4, 0xF5, 0xF7), 0.5),
                    new GradientStop(Color.FromRgb(0xFF, 0x3B, 0x1F), 0.5)
                },
                new System.Windows.Point(0, 0), new System.Windows.Point(1, 1))
            : new SolidColorBrush(SettingsWindow.ToColor(Rule.Color));

        public bool On
        {
            get => Rule != null && Rule.On;
            // Ignored on the global row. Refresh matters because Sub, Fade and Dot depend on On
            // too.
            set { if (Rule != null) { Rule.On = value; Refresh(); } }
        }
        /// <summary>
        /// Hidden keeps the switch's space, so titles line up across rows.
        /// </summary>
        public Visibility SwitchShown => IsGlobal ? Visibility.Hidden : Visibility.Visible;

        /// Switched-off rules are shown dimmed.
        public double Fade => IsGlobal || Rule.On ? 1.0 : 0.65;

        public void Refresh()
        {
            // Notify that every property changed
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(null));
        }
    }
}
