/*
 * Writes and reads the JSON files under the BrateLin app data folder directly. Each test covers
 * one of ResultHistoryStorage, EditorSessionStore and TemplateStorage. The corrupt-file cases
 * expect a JSON exception rather than an empty result, and most tests delete the file they wrote
 * so later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace BrateLin.Tests
{
    // History, editor sessions and templates as the panel, the editor server and the template strip keep them.
    public class StorageTests
    {
        private static readonly string BrateLinDir = Path.Combine(TestHost.AppData, "BrateLin");
        private static readonly string HistoryFile = Path.Combine(BrateLinDir, "history", "history.json");

        [Fact]
        public void HistoryKeepsItemsNewestFirstWithTheirImages()
        {
            var image = TestHost.Png(2, 2, System.Drawing.Color.Green);
            var older = new ResultHistoryItem { Timestamp = DateTime.Now.AddMinutes(-1), Prompt = "older", ErrorMessage = "failed" };
            var newer = new ResultHistoryItem { Timestamp = DateTime.Now, Prompt = "newer", ImageData = image, MimeType = "image/jpeg", IsStarred = true };

            // Saved oldest first and loaded newest first by timestamp. The image returns byte for
            // byte, stored in a file whose extension follows the mime type: .jpg for image/jpeg.
            ResultHistoryStorage.SaveAll(new[] { older, newer });
            var loaded = ResultHistoryStorage.Load();

            Assert.Equal(new[] { "newer", "older" }, loaded.Select(i => i.Prompt));
            Assert.Equal(image, loaded[0].ImageData);
            Assert.True(loaded[0].IsStarred);
            Assert.EndsWith(".jpg", loaded[0].PersistedImagePath);
            // HasError follows from ErrorMessage being set.
            Assert.True(loaded[1].HasError);
        }

        [Fact]
        public void HistoryReadsTheLegacyArrayAndReportsACorruptFile()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HistoryFile));
            // A bare JSON array is still read as a history list.
            File.WriteAllText(HistoryFile, "[{\"id\":\"a\",\"timestamp\":\"2025-01-02T03:04:05\",\"prompt\":\"legacy\"}]");
            Assert.Equal("legacy", Assert.Single(ResultHistoryStorage.Load()).Prompt);

            File.WriteAllText(HistoryFile, "{ not json");
            // A corrupt file makes Load throw instead of yielding empty history. The file is then
            // removed so later loads start clean.
            Assert.ThrowsAny<JsonException>(() => ResultHistoryStorage.Load());
            File.Delete(HistoryFile);
        }

        [Fact]
        public void EditorSessionsSurviveAReloadAndClear()
        {
            var session = new EditorSession { Id = "s1", Prompt = "p", UpdatedAtTicks = 1 };
            session.Checkpoints.Add(new EditorCheckpoint { Id = "c1", ImageBase64 = "AAAA", Source = "history" });
            // Add writes through to the file, which the test then reads directly.
            EditorSessionStore.Add(session);

            // Another writer adds a session to the file; a lookup that misses reads the file again.
            var file = Path.Combine(BrateLinDir, "history", "editor-sessions.json");
            var onDisk = JsonConvert.DeserializeObject<List<EditorSession>>(File.ReadAllText(file));
            Assert.Equal("c1", onDisk.Single(s => s.Id == "s1").Checkpoints.Single().Id);
            onDisk.Add(new EditorSession { Id = "s2", Checkpoints = { new EditorCheckpoint { Id = "c2" } } });
            File.WriteAllText(file, JsonConvert.SerializeObject(onDisk));
            // s2 exists only on disk, so this Get has to go back to the file.
            Assert.Equal("c2", EditorSessionStore.Get("s2").Checkpoints.Single().Id);

            EditorSessionStore.Clear();
            // After Clear, neither listing nor lookup finds the old sessions.
            Assert.Empty(EditorSessionStore.GetAll());
            Assert.Null(EditorSessionStore.Get("s1"));

            // An unreadable file is reported, not taken for an empty store.
            File.WriteAllText(file, "[{\"sessionId\":\"s3\"");
            // A truncated array makes GetAll throw. The file is then deleted so later tests don't
            // read it.
            Assert.ThrowsAny<JsonException>(() => EditorSessionStore.GetAll());
            File.Delete(file);
        }

        [Fact]
        public void TemplatesAreSavedPickedRenamedAndDeleted()
        {
            // Starting with no templates file makes the final single-entry check exact.
            File.Delete(Path.Combine(BrateLinDir, "templates.json"));
            var now = DateTime.Now;
            var first = new PromptTemplate { Id = "a", Name = "Dusk", PromptText = "golden hour", LastUsedAt = now.AddHours(-2) };
            TemplateStorage.AddOrUpdate(first);
            TemplateStorage.AddOrUpdate(new PromptTemplate { Id = "b", Name = "Snow", PromptText = "winter", LastUsedAt = now.AddHours(-1) });

            // RecordUse raises UseCount from 0 to 1 and refreshes LastUsedAt. That puts 'a', last
            // used two hours ago, ahead of 'b', last used one hour ago.
            TemplateStorage.RecordUse(first);
            var picked = TemplateStorage.Load().OrderByDescending(t => t.LastUsedAt).First();
            Assert.Equal(("a", 1), (picked.Id, picked.UseCount));

            picked.Name = "Evening";
            // AddOrUpdate with an existing Id replaces that entry. After 'b' is deleted, one
            // template remains with the new name, the old text and the use count.
            TemplateStorage.AddOrUpdate(picked);
            TemplateStorage.Delete("b");

            var saved = Assert.Single(JArray.Parse(File.ReadAllText(Path.Combine(BrateLinDir, "templates.json"))));
            Assert.Equal(("Evening", "golden hour", 1), ((string)saved["name"], (string)saved["promptText"], (int)saved["useCount"]));

            // A file that can't be read is left as it is, not replaced by the new template alone.
            File.WriteAllText(Path.Combine(BrateLinDir, "templates.json"), "[{\"id\":\"a\"");
            // The throw comes from reading the existing list, and the next assert shows nothing
            // was written.
            Assert.ThrowsAny<JsonException>(() => TemplateStorage.AddOrUpdate(new PromptTemplate { Id = "c", Name = "Fog" }));
            Assert.Equal("[{\"id\":\"a\"", File.ReadAllText(Path.Combine(BrateLinDir, "templates.json")));
            File.Delete(Path.Combine(BrateLinDir, "templates.json"));
        }
    }
}
