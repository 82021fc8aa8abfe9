/*
 * Holds a saved prompt with its category, usage statistics and built-in flag, and renders it as a
 * single-line label for display.
 */
using System;
using Rhino.Geometry;
using Rhino;
using Newtonsoft.Json;

namespace BrateLin
{
    public class PromptTemplate
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string PromptText { get; set; }
        public string Category { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime LastUsedAt { get; set; }
        public int UseCount { get; set; }
        public bool IsBuiltIn { get; set; }
        public int Version { get; set; } = 1;

        public override string ToString()
        {
            // Line breaks become spaces so the label stays on one line, and longer prompts keep 47
            // characters plus "...", exactly 50.
            var prompt = (PromptText ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
            if (prompt.Length > 50)
                prompt = prompt.Substring(0, 47) + "...";

            return $"{Name}  —  {prompt}";
        }
    }
}
