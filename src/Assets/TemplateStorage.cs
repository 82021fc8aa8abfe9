using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace BrateLin
{
    /// <summary>
    /// Saved prompt templates, kept in ApplicationData/BrateLin/templates.json.
    /// </summary>
    public static class TemplateStorage
    {
        /// <summary>
        /// The same folder and file name are checked by the Disk &amp; Storage section of
        /// BackendDebuggerDialog.
        /// </summary>
        private static readonly string StoragePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BrateLin",
            "templates.json");

        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings
        {
            Formatting = Formatting.Indented,
            NullValueHandling = NullValueHandling.Ignore,
            DateFormatHandling = DateFormatHandling.IsoDateFormat,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        };

        public static List<PromptTemplate> Load()
        {
            if (!File.Exists(StoragePath))
                return new List<PromptTemplate>();

            var json = File.ReadAllText(StoragePath, Encoding.UTF8);
            // A missing file gives an empty list, and so does a file holding only JSON null, so
            // callers never get null.
            return JsonConvert.DeserializeObject<List<PromptTemplate>>(json, JsonSettings) ?? new List<PromptTemplate>();
        }

        public static void AddOrUpdate(PromptTemplate template)
        {
            // Every change reads the whole list from disk and writes all of it back.
            var templates = Load();
            // Only the first entry with a matching Id is replaced, so any later duplicate stays as
            // it is.
            var index = templates.FindIndex(t => t.Id == template.Id);
            if (index >= 0)
                templates[index] = template;
            else
                templates.Add(template);
            Save(templates);
        }

        public static void RecordUse(PromptTemplate template)
        {
            // This changes the caller's object before it is saved, using local time rather than
            // UTC.
            template.LastUsedAt = DateTime.Now;
            template.UseCount++;
            AddOrUpdate(template);
        }

        public static void Delete(string id)
        {
            var templates = Load();
            templates.RemoveAll(t => t.Id == id);
            Save(templates);
        }

        private static void Save(List<PromptTemplate> templates)
        {
            // The folder is created only on save; Load never creates it.
            Directory.CreateDirectory(Path.GetDirectoryName(StoragePath));
            File.WriteAllText(StoragePath, JsonConvert.SerializeObject(templates, JsonSettings), Encoding.UTF8);
        }
    }
}
