/*
 * Holds the app's shared branding: display strings, a window styling step, the UI font, and a logo
 * built from an embedded SVG. Apply sets the font at once but waits for the window handle before
 * setting native attributes. Logo loads the SVG resource and Read walks it recursively, with Move
 * and Fill turning attributes into WPF transforms and brushes.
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
    /// <summary>
    /// Both status lines are joined at compile time from the constants above, so editing Version or
    /// Maker changes both.
    /// </summary>
    public const string Line = "버전 " + Version + "  ·  제작일 " + MadeOn + "  ·  제작자 " + Maker;
    public const string UpdatedLine = "버전 " + Version + "  ·  업데이트 " + Updated + "  ·  제작자 " + Maker;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(IntPtr window, int attribute, ref int value, int size);

    public static void Apply(Window window) {
      window.FontFamily = Font();
      // The native handle exists only after SourceInitialized, so both DWM attribute calls wait
      // for it, each passing a 4-byte int.
      window.SourceInitialized += (sender, e) => {
        IntPtr handle = new WindowInteropHelper(window).Handle;
        int value = 1;
        DwmSetWindowAttribute(handle, 20, ref value, 4);
        value = 0x00060505;
        DwmSetWindowAttribute(handle, 35, ref value, 4);
      };
    }

    public static FontFamily Font() {
      // Reads these pack and resource statics before the pack Uri below is built; the values
      // themselves are discarded.
      GC.KeepAlive(PackUriHelper.UriSchemePack);
      GC.KeepAlive(Application.ResourceAssembly);
      // Looks for Pretendard in the app's fonts folder and falls back to Malgun Gothic if it isn't
      // found.
      return new FontFamily(new Uri("pack://application:,,,/"), "./fonts/#Pretendard, Malgun Gothic");
    }

    public static ImageSource Logo() {
      XmlDocument document = new XmlDocument();
      using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.svg")) {
        document.Load(source);
      }
      DrawingImage image = new DrawingImage(Read(document.DocumentElement));
      // Freezing makes the image read-only so it can be shared across threads.
      image.Freeze();
      return image;
    }

    private static DrawingGroup Read(XmlElement element) {
      DrawingGroup group = new DrawingGroup { Transform = Move(element) };
      foreach (XmlNode node in element.ChildNodes) {
        XmlElement child = node as XmlElement;
        // Only g, path and title elements are understood; non-element nodes and title are skipped,
        // and anything else throws below.
        if (child == null || child.LocalName == "title") continue;
        if (child.LocalName == "g") {
          group.Children.Add(Read(child));
          continue;
        }
        if (child.LocalName != "path") throw new NotSupportedException("로고에서 읽지 못하는 도형: " + child.LocalName);
        // In path markup, F0 selects even-odd filling and F1 nonzero, so any fill-rule other than
        // evenodd gets nonzero.
        string rule = child.GetAttribute("fill-rule") == "evenodd" ? "F0 " : "F1 ";
        GeometryDrawing drawing = new GeometryDrawing(Fill(child), null, Geometry.Parse(rule + child.GetAttribute("d")));
        // Each path gets its own group so its own translate adds to its parent's.
        DrawingGroup part = new DrawingGroup { Transform = Move(child) };
        part.Children.Add(drawing);
        group.Children.Add(part);
      }
      return group;
    }

    private static Brush Fill(XmlElement element) {
      return new SolidColorBrush((Color)ColorConverter.ConvertFromString(element.GetAttribute("fill")));
    }

    private static Transform Move(XmlElement element) {
      string text = element.GetAttribute("transform");
      if (text.Length == 0) return Transform.Identity;
      // Accepts only a two-number translate: "translate(10, -2.5)" gives offsets 10 and -2.5,
      // while a one-argument form or any other transform throws.
      Match match = Regex.Match(text, @"^translate\(\s*(-?[\d.]+)[\s,]+(-?[\d.]+)\s*\)$");
      if (!match.Success) throw new NotSupportedException("로고에서 읽지 못하는 변환: " + text);
      return new TranslateTransform(
        double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture),
        double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture));
    }
  }
}
