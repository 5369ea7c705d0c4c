/*
 * Reads the XAML views and the logo embedded in the two program assemblies, and checks they hold
 * what the windows look up by name. Resource fails with a message naming the assembly when a
 * resource is absent. HasNamed maps each x:Name to its element's local type and requires every
 * wanted name with that type. Extra named elements are allowed. Names builds small name-to-type
 * maps that are merged into one dictionary, so a name listed in two groups makes ToDictionary
 * throw. The logo check limits the SVG to g, path and title elements.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

namespace AlimBlink.Tests
{
    // WPF cannot load a window here, so the views are read as XML, as their windows find them.
    public class ViewTests
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

        static XDocument Resource(Assembly assembly, string name)
        {
            // The manifest name must be exactly the bare file name; a resource embedded under any
            // other name gives a null stream.
            using (Stream stream = assembly.GetManifestResourceStream(name))
            {
                Assert.True(stream != null, name + " is not embedded in " + assembly.GetName().Name);
                return XDocument.Load(stream);
            }
        }

        static void HasNamed(XDocument view, Dictionary<string, string> wanted)
        {
            Assert.Equal("Window", view.Root.Name.LocalName);
            // A view root that carries x:Class fails the test.
            Assert.Null(view.Root.Attribute(X + "Class"));
            // Two elements sharing an x:Name make ToDictionary throw.
            Dictionary<string, string> named = view.Descendants().Where(e => e.Attribute(X + "Name") != null)
                .ToDictionary(e => e.Attribute(X + "Name").Value, e => e.Name.LocalName);
            foreach (KeyValuePair<string, string> pair in wanted)
            {
                Assert.True(named.ContainsKey(pair.Key), "missing " + pair.Key);
                // Types are compared by local name only, so the XML namespace of an element does
                // not matter.
                Assert.True(pair.Value == named[pair.Key], pair.Key + " is " + named[pair.Key] + ", not " + pair.Value);
            }
        }

        static Dictionary<string, string> Names(string type, params string[] names)
        {
            return names.ToDictionary(n => n, n => type);
        }

        [Fact]
        public void EachWindowCanBeBuiltFromItsView()
        {
            XDocument settings = Resource(typeof(Settings).Assembly, "settings.xaml");
            var wanted = new[]
            {
                Names("Image", "BrandLogo"),
                Names("TextBlock", "BrandLine", "StageBadge", "DetailTitle", "DetailHint", "FollowNote", "ThicknessValue", "StrengthValue", "SoftnessValue", "NoCandidate"),
                Names("ListBox", "RuleList", "CandidateList"),
                Names("Button", "AddButton", "CustomAdd", "DeleteButton", "PresetAll", "PresetTop", "PresetSides", "PreviewButton", "SaveButton", "CancelButton"),
                Names("Popup", "AddPopup"), Names("TextBox", "CustomName", "NameBox"), Names("ScrollViewer", "DetailScroll"),
                Names("StackPanel", "NamePanel", "ColorPanel", "StylePanel"), Names("Border", "ModePanel"), Names("WrapPanel", "Swatches"),
                Names("RadioButton", "ModeGlobal", "ModeCustom", "Count1", "Count2", "Count3", "Count4", "Count5", "Speed0", "Speed1", "Speed2", "ScreenAll", "ScreenMain"),
                Names("ToggleButton", "SideTop", "SideBottom", "SideLeft", "SideRight"),
                Names("Slider", "Thickness", "Strength", "Softness"),
                Names("Rectangle", "EdgeTop", "EdgeBottom", "EdgeLeft", "EdgeRight"),
            }.SelectMany(d => d).ToDictionary(p => p.Key, p => p.Value);
            HasNamed(settings, wanted);
            // Window.Resources must appear exactly once as a direct child of the root; a child
            // without x:Key yields null here.
            var keys = settings.Root.Elements().Single(e => e.Name.LocalName == "Window.Resources").Elements().Select(e => e.Attribute(X + "Key")?.Value);
            Assert.Contains("Btn", keys);
            Assert.Contains("Row", keys);

            XDocument setup = Resource(typeof(AlimBlinkSetup.Installer).Assembly, "setup.xaml");
            HasNamed(setup, new[]
            {
                Names("Image", "BrandLogo"), Names("TextBlock", "BrandLine", "StageBadge", "Heading"),
                Names("StackPanel", "SetupBody", "DoneBody"), Names("CheckBox", "Desktop", "AutoStart", "RunNow"),
                Names("Border", "Glow"), Names("Ellipse", "Dot"), Names("Button", "ActionButton"),
            }.SelectMany(d => d).ToDictionary(p => p.Key, p => p.Value));

            foreach (Assembly program in new[] { typeof(Settings).Assembly, typeof(AlimBlinkSetup.Installer).Assembly })
            {
                // Both programs embed their own logo.svg, and the same rules apply to each.
                XElement[] parts = Resource(program, "logo.svg").Root.Descendants().ToArray();
                // Every element under the root must be a g, path or title element.
                Assert.All(parts, e => Assert.Contains(e.Name.LocalName, new[] { "g", "path", "title" }));
                Assert.All(parts.Where(e => e.Name.LocalName == "path"), e => Assert.NotNull(e.Attribute("fill")));
                // Any transform present must be a translate.
                Assert.All(parts.Select(e => (string)e.Attribute("transform")).Where(t => t != null), t => Assert.StartsWith("translate(", t));
            }
        }
    }
}
