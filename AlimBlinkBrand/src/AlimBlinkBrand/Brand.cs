/*
 * Supplies the shared look for the program's windows: fixed text constants, a font family read
 * from the assembly's resources, a dark caption for a window, and a logo image built from an
 * embedded SVG. Apply sets the font at once but waits for SourceInitialized to touch the native
 * window. Logo loads the SVG and hands its root to Read, which walks g and path elements
 * recursively, using Fill for each path's colour and Move for each element's offset.
 */
using System;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Xml;

namespace AlimBlinkBrand {
    public static class Brand {
        public const string Company = "SELRORA";
        public const string Maker = "soltato";
        public const string MadeOn = "2026-11-28";
        public const string Version = "0.9.8";
        public const string Updated = "2026-11-30 17:50";
        public const string Stage = "테스트 버전";
        public const string Line = "버전 0.9.8  ·  제작일 2026-11-28  ·  제작자 soltato";
        public const string UpdatedLine = "버전 0.9.8  ·  업데이트 2026-11-30 17:50  ·  제작자 soltato";

        // 창 제목 표시줄을 어둡게 칠하기 위한 Desktop Window Manager API.
        [DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

        /// <summary>
        /// Call before the window is shown. The Win32 handle only exists once SourceInitialized
        /// fires, so both DWM calls are deferred to that event.
        /// </summary>
        public static void Apply(Window window) {
            window.FontFamily = Font();
            window.SourceInitialized += delegate {
                IntPtr handle = new WindowInteropHelper(window).Handle;
                int black = 1;
                DwmSetWindowAttribute(handle, 20, ref black, sizeof(int));
                // DWMWA_CAPTION_COLOR=35, R=5 G=5 B=6
                int captionColor = 0x05 | (0x05 << 8) | (0x06 << 16);
                // The colour is packed as a Win32 COLORREF, with red in the low byte and blue in
                // the third: 0x05 | 0x0500 | 0x060000 = 0x060505.
                DwmSetWindowAttribute(handle, 35, ref captionColor, sizeof(int));
            };
        }

        // 어셈블리 리소스의 fonts 폴더에 든 Pretendard 글꼴을 쓰고, 없으면 맑은 고딕을 쓴다.
        public static FontFamily Font() {
            // Application 자체를 직접 쓰지 않는 설치관리자에서도 pack 기본 서비스와 WPF 리소스 관리자가 초기화되게 한다.
            GC.KeepAlive(PackUriHelper.UriSchemePack);
            GC.KeepAlive(System.Windows.Application.ResourceAssembly);
            // The pack base URI points at the application's resources, so ./fonts/ is resolved
            // inside the resource assembly. The comma-separated list lets WPF fall back to the
            // second family when the first is not found there.
            return new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#Pretendard, Malgun Gothic");
        }

        public static ImageSource Logo() {
            XmlDocument document = new XmlDocument();
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.svg"))
                document.Load(stream);
            // The root svg element becomes the top DrawingGroup. Freeze makes the image read-only,
            // so it can be shared and used across threads.
            DrawingImage image = new DrawingImage(Read(document.DocumentElement));
            image.Freeze();
            return image;
        }

        // SVG의 g와 path 요소만 화면용 벡터 그림으로 옮깁니다.
        static DrawingGroup Read(XmlElement element) {
            // Each g becomes its own DrawingGroup carrying that element's translate, so the
            // offsets of nested groups add up through the tree.
            DrawingGroup group = new DrawingGroup { Transform = Move(element) };
            foreach (XmlNode child in element.ChildNodes) {
                XmlElement item = child as XmlElement;
                // Text, comments and other non-element nodes are skipped, and a title element
                // carries no drawing.
                if (item == null || item.LocalName == "title") continue;
                if (item.LocalName == "g") group.Children.Add(Read(item));
                else if (item.LocalName == "path") {
                    // In WPF path markup, F0 selects the EvenOdd fill rule and F1 selects Nonzero.
                    // Any fill-rule other than evenodd, including none at all, is therefore drawn
                    // as Nonzero.
                    string rule = item.GetAttribute("fill-rule") == "evenodd" ? "F0 " : "F1 ";
                    // Paths are only filled. The pen is null, so SVG strokes are not drawn, and
                    // each path gets its own group so its translate applies to it alone.
                    GeometryDrawing drawing = new GeometryDrawing(Fill(item), null, Geometry.Parse(rule + item.GetAttribute("d")));
                    DrawingGroup piece = new DrawingGroup { Transform = Move(item) };
                    piece.Children.Add(drawing);
                    group.Children.Add(piece);
                } else throw new NotSupportedException("로고에서 읽지 못하는 도형: " + item.LocalName);
            }
            return group;
        }

        static Brush Fill(XmlElement element) {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(element.GetAttribute("fill")));
        }

        static Transform Move(XmlElement element) {
            string value = element.GetAttribute("transform");
            // An absent transform attribute reads as an empty string and gives no offset.
            if (value.Length == 0) return Transform.Identity;
            // Only translate with two numbers separated by spaces and/or a comma is accepted. For
            // example, "translate(12.5, -3)" gives x 12.5 and y -3. A one-argument translate,
            // scale, rotate or exponent notation fails the match and throws.
            Match match = Regex.Match(value, "^translate\\(\\s*(-?[\\d.]+)[\\s,]+(-?[\\d.]+)\\s*\\)$");
            if (!match.Success) throw new NotSupportedException("로고에서 읽지 못하는 변환: " + value);
            // Invariant culture keeps the dot as the decimal separator whatever the user's locale.
            return new TranslateTransform(double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture), double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
        }
    }
}
