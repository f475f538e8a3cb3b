/*
 * Tests how Study turns question JSON into Question objects: importing .json files and zips,
 * nesting, numbering, options, text cleanup and kept media. Fixtures go to unique temp files, and
 * Append parses a string with Client.Object before passing it to Study.Append.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

public class StudyTests {
 static string Temporary(string extension) { return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + extension); }
 static string Zip(params KeyValuePair<string, string>[] entries) {
  var path = Temporary(".zip");
  using (var archive = new ZipArchive(File.Create(path), ZipArchiveMode.Create)) foreach (var entry in entries) using (var writer = new StreamWriter(archive.CreateEntry(entry.Key).Open())) writer.Write(entry.Value);
  return path;
 }
 static KeyValuePair<string, string> Entry(string name, string text) { return new KeyValuePair<string, string>(name, text); }
 static List<Question> Append(string json, bool cloud = false) { var result = new List<Question>(); Study.Append(Client.Object(json), result, cloud, 0); return result; }

 [Fact]
 public void ImportReadsJsonAndZipEntriesInOrder() {
  var json = Temporary(".json");
  File.WriteAllText(json, "{\"questions\":[{\"question\":\"One\"},{\"question\":\"Two\"}]}");
  Assert.Equal(new[] { "One", "Two" }, Study.Import(json).Select(q => q.Prompt));
  // The text entry is skipped, and the upper-case extension still counts as JSON.
  var zip = Zip(Entry("a.json", "{\"questions\":[{\"question\":\"A\"}]}"), Entry("notes.txt", "not json"), Entry("b.JSON", "{\"xtlist\":[{\"xt_value\":\"B\"}]}"));
  Assert.Equal(new[] { "A", "B" }, Study.Import(zip).Select(q => q.Prompt));
 }

 [Fact]
 public void ImportRejectsFilesWithoutQuestionsAndZipsPastTheSharedBudget() {
  var empty = Temporary(".json");
  File.WriteAllText(empty, "{\"questions\":[]}");
  Assert.Equal("文件中没有可识别的题目", Assert.Throws<InvalidDataException>(() => Study.Import(empty)).Message);
  // Each entry fits 8 MiB alone; together they do not.
  var padded = "{\"questions\":[{\"question\":\"Q\"}]}" + new string(' ', 5 * 1024 * 1024);
  var zip = Zip(Entry("a.json", padded), Entry("b.json", padded));
  Assert.Equal("文件超过允许大小", Assert.Throws<InvalidDataException>(() => Study.Import(zip)).Message);
 }

 [Fact]
 public void SectionsAreOnlyContainers() {
  var result = Append("{\"questions\":[{\"question\":\"outer\"}],\"sections\":[{\"caption\":\"Part\",\"sections\":[{\"questions\":[{\"question\":\"inner\"}]}]},{\"xtlist\":[{\"xt_nr\":\"second\"}]}]}");
  // When sections are present the top-level questions list is not read, so "outer" is missing.
  Assert.Equal(new[] { "inner", "second" }, result.Select(q => q.Prompt));
  // The section caption "Part" does not pass to the question inside, which keeps the default
  // caption.
  Assert.Equal("题目", result[0].Caption);
 }

 [Fact]
 public void NumbersComeFromOrderElseCountObjectRowsOnly() {
  var result = Append("{\"questions\":[\"skip\",{\"question\":\"a\"},{\"question\":\"b\",\"order\":\"7\"},5,{\"question\":\"c\"}]}");
  // The string and the number are not counted: a is the first object row, b takes its order 7, and
  // c is the third object row.
  Assert.Equal(new[] { "1", "7", "3" }, result.Select(q => q.Number));
 }

 [Fact]
 public void OptionsAndAnswersAreRead() {
  var result = Append("{\"questions\":[{\"xxlist\":[{\"xx_mc\":\"A\",\"xx_nr\":\"Sunny\"}],\"answer\":\"A\"},{\"options\":[\"B. Rainy\"],\"answers\":[\"x\",null,\"y\"]},{\"question\":\"none\"}]}");
  // xx_mc and xx_nr are joined as "A. Sunny"; below, null answers are dropped and a row with no
  // answer gets an empty list.
  Assert.Equal(new[] { "A. Sunny" }, result[0].Options);
  Assert.Equal(new[] { "A" }, result[0].Answers);
  Assert.Equal(new[] { "B. Rainy" }, result[1].Options);
  Assert.Equal(new[] { "x", "y" }, result[1].Answers);
  Assert.Empty(result[2].Answers);
 }

 [Fact]
 public void TextIsStrippedOfTagsAnswerMarksAndEntities() {
  var question = Append("{\"caption\":\"<i>Read</i>\",\"source_text\":\"\",\"materials\":[{\"text\":\"<p>M</p>\"},{\"text\":\"M\"}],\"questions\":[{\"question\":\"<b>Hi</b> &amp; ets_th12there\",\"analysis_hint\":\" &lt;b&gt; \"}]}")[0];
  // Tags and the answer mark are removed and &amp; is decoded, giving "Hi & there".
  Assert.Equal("Hi & there", question.Prompt);
  // Entities are decoded after tags are stripped, so an escaped tag survives as literal text,
  // trimmed.
  Assert.Equal("<b>", question.Hint);
  Assert.Equal("Read", question.Caption);
  // The empty source_text gives way to the materials, whose two entries both strip to "M" and
  // appear once.
  Assert.Equal("M", question.Source);
 }

 [Fact]
 public void MediaIsKeptOnlyForCloudAndMatchingPaths() {
  const string picture = "/question-media/picture-000000000001", option = "/question-media/option-00000000000001", audio = "/question-media/audio-0000000000000001";
  var json = "{\"questions\":[{\"images\":[\"" + picture + "\",\"/question-media/short\",\"https://other.example" + picture + "\",\"" + picture + "\"],\"audios\":[\"" + audio + "\"],\"option_items\":[{\"image\":\"" + option + "\"},{\"image\":\"" + picture + "\"}]}]}";
  Assert.Empty(Append(json)[0].Images);
  var question = Append(json, true)[0];
  // The short name and the foreign origin are dropped, the repeated picture is kept once, and
  // option images follow the question's own.
  Assert.Equal(new[] { picture, option }, question.Images);
  Assert.Equal(new[] { audio }, question.Audio);
 }
}
