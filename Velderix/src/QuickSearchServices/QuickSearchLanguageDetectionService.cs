/*
 * Fulfils ILanguageDetectionService by passing every call to the static LangDetection helper.
 */
using QuickSearchCore;
using Velderix.Services;
using System.Threading.Tasks;

namespace Velderix.QuickSearchServices
{
    internal sealed class QuickSearchLanguageDetectionService : ILanguageDetectionService
    {
        public string TextToDetect(string text)
        {
            return LangDetection.TextToDetect(text);
        }

        public bool IsWriterLanguageSupported(string lang)
        {
            return LangDetection.IsWriterLanguageSupported(lang);
        }

        /// <summary>
        /// Lower-cases the detected code, and a null result stays null instead of throwing.
        /// </summary>
        public async Task<string> DetectLanguageAsync(string text)
        {
            var detectResult = await LangDetection.DetectLanguage(text);
            return detectResult?.ToLower();
        }
    }
}
