/*
 * Counts phrases over four prompts: 'Night' appears in three despite case, and 'glass facade' in
 * two although the first prompt repeats it. The failed prompt adds nothing, and the most frequent
 * phrase comes first.
 */
using System.Linq;
using Xunit;

namespace BrateLin.Tests
{
    public class PromptAnalyzerTests
    {
        [Fact]
        public void CountsEachPhraseOncePerSuccessfulPrompt()
        {
            var history = new[]
            {
                new ResultHistoryItem { Prompt = "glass facade, Night, glass facade, red" },
                new ResultHistoryItem { Prompt = "night, glass facade, [cinematic]" },
                new ResultHistoryItem { Prompt = "night, [cinematic], red" },
                new ResultHistoryItem { Prompt = "Glass facade, night", ErrorMessage = "failed" }
            };

            var phrases = PromptAnalyzer.GetFrequentPhrases(history, minOccurrences: 2);
            Assert.Equal(new[] { ("Night", 3), ("glass facade", 2) }, phrases.Select(p => (p.Key, p.Value)));
            // With the default threshold only Night remains.
            Assert.Equal("Night", Assert.Single(PromptAnalyzer.GetFrequentPhrases(history)).Key);
        }
    }
}
