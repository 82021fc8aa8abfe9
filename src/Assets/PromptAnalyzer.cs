/*
 * Counts how many successful prompts in a history contain each comma-separated phrase, and returns
 * those reaching a threshold, most frequent first.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrateLin
{
    public static class PromptAnalyzer
    {
        // Extracts comma-separated phrases from successfully generated prompts
        // Returns the most common phrases across history
        public static List<KeyValuePair<string, int>> GetFrequentPhrases(IEnumerable<ResultHistoryItem> history, int minOccurrences = 3)
        {
            // Case-insensitive keys merge "Brick Wall" and "brick wall", and the casing seen first
            // becomes the returned key.
            var phraseCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            foreach (var item in history)
            {
                // Items with errors are skipped, so only successful generations count.
                if (string.IsNullOrWhiteSpace(item.Prompt) || item.HasError) continue;

                var phrases = item.Prompt.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                // A phrase repeated within one prompt counts once, so each count is the number of
                // prompts that contain it.
                var uniqueInPrompt = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                foreach (var p in phrases)
                {
                    var trimmed = p.Trim();
                    if (trimmed.Length < 4) continue; // Skip short words
                    if (trimmed.Contains("[") && trimmed.Contains("]")) continue; // Skip preset styles
                    if (uniqueInPrompt.Add(trimmed))
                    {
                        if (phraseCounts.ContainsKey(trimmed))
                            phraseCounts[trimmed]++;
                        else
                            phraseCounts[trimmed] = 1;
                    }
                }
            }

            // With the default threshold of 3, a phrase found in two prompts is dropped, and one
            // found in five comes before one found in three.
            return phraseCounts.Where(kv => kv.Value >= minOccurrences).OrderByDescending(kv => kv.Value).ToList();
        }
    }
}
