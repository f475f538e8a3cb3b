/*
 * Checks that every resource name that src/Program.cs passes to StyleFor or Resources[] is an
 * x:Key in the embedded theme.
 */
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Xunit;

public class ThemeTests {
 /// <summary>
 /// CallerFilePath gives this source file's path at build time, so src is found relative to the
 /// test sources, not the output folder.
 /// </summary>
 static string Here([CallerFilePath] string path = null) { return Path.GetDirectoryName(path); }

 [Fact]
 public void ThemeDefinesEveryKeyTheWindowLooksUp() {
  XDocument theme;
  using (var stream = typeof(Client).Assembly.GetManifestResourceStream("Xenon.WindowTheme.xaml")) theme = XDocument.Load(stream);
  XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml";
  var keys = theme.Descendants().Select(element => (string)element.Attribute(x + "Key")).Where(key => key != null).ToList();
  var source = File.ReadAllText(Path.Combine(Here(), "..", "..", "src", "Program.cs"));
  var used = Regex.Matches(source, @"(?:StyleFor\(|Resources\[)([^\)\]]*)").Cast<Match>()
   .SelectMany(call => Regex.Matches(call.Groups[1].Value, "\"(\\w+)\"").Cast<Match>()).Select(name => name.Groups[1].Value).Distinct().ToList();
  // Pinning the count at 13 catches a regex that quietly stops finding the lookups.
  Assert.Equal(13, used.Count);
  Assert.Empty(used.Except(keys));
 }
}
