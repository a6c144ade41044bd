/*
 * TextToDetect trims a selection, rejects it when it has too few letters and caps its length.
 * DetectLanguage runs Detect on the thread pool. Detect first counts letters per Unicode block and
 * takes the block with the highest count. Cyrillic is then split into Ukrainian or Russian, and
 * other non-Latin scripts give their code directly. Latin text is scored per language from
 * common-word hits and peculiar letters. IsWriterLanguageSupported separately checks a code
 * against the correction languages, so "nl" or "pl" can be detected yet not be supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Velderix.Services
{
   /// <summary>
   /// Guesses the language of a selection: by its script, and for Latin script by the most
   /// common words and the letters peculiar to each language.
   /// </summary>
   public static class LangDetection
   {
      private const int MinLetters = 10;
      private const int MaxLength = 300;

      /// <summary>
      /// The languages the writer (correction) supports.
      /// </summary>
      private static readonly string[] WriterLanguages = { "en", "de", "fr", "es", "it", "pt" };

      private static readonly Dictionary<string, string[]> CommonWords = new Dictionary<string, string[]>
      {
         { "en", new[] { "the", "and", "is", "are", "of", "to", "in", "that", "it", "with", "for", "this", "was", "you", "not" } },
         { "de", new[] { "der", "die", "das", "und", "ist", "nicht", "ich", "mit", "ein", "eine", "zu", "den", "von", "auf", "sie" } },
         { "fr", new[] { "le", "la", "les", "et", "est", "des", "une", "un", "pas", "que", "je", "vous", "pour", "dans", "avec" } },
         { "es", new[] { "el", "la", "los", "las", "y", "es", "que", "de", "un", "una", "por", "para", "con", "no", "está" } },
         { "it", new[] { "il", "lo", "gli", "le", "e", "è", "che", "di", "un", "una", "per", "non", "sono", "con", "della" } },
         { "pt", new[] { "o", "os", "as", "e", "é", "que", "de", "um", "uma", "para", "com", "não", "está", "você", "do" } },
         { "nl", new[] { "de", "het", "een", "en", "is", "van", "niet", "dat", "ik", "je", "met", "op", "zijn", "voor", "te" } },
         { "pl", new[] { "i", "w", "nie", "się", "na", "jest", "że", "to", "z", "do", "jak", "co", "ale", "tak", "jestem" } }
      };

      private static readonly Dictionary<string, string> PeculiarLetters = new Dictionary<string, string>
      {
         { "de", "äöüß" }, { "fr", "êèàùœç" }, { "es", "ñ¿¡" }, { "pt", "ãõç" }, { "pl", "ąęłśżźń" }
      };

      /// <summary>
      /// The start of the text, which the detection looks at; null when the text has too few
      /// letters to tell.
      /// </summary>
      public static string TextToDetect(string text)
      {
         // A null text becomes empty, which fails the letter count and gives null.
         var trimmed = text?.Trim() ?? "";
         if (trimmed.Count(char.IsLetter) < MinLetters)
         {
            return null;
         }
         // The cap counts characters, not letters: a 500-character selection keeps its first 300,
         // spaces and punctuation included.
         return trimmed.Length > MaxLength ? trimmed.Substring(0, MaxLength) : trimmed;
      }

      public static bool IsWriterLanguageSupported(string lang)
      {
         // The code is lowered first, so "EN" or "De" also count as supported.
         return lang != null && WriterLanguages.Contains(lang.ToLowerInvariant());
      }

      /// <summary>
      /// The ISO 639-1 code of the text's language, or null when it can't be told.
      /// </summary>
      public static Task<string> DetectLanguage(string text)
      {
         return Task.Run(() => Detect(text ?? ""));
      }

      private static string Detect(string text)
      {
         var letters = text.Where(char.IsLetter).ToList();
         // Both bounds are inclusive and compare UTF-16 code units.
         int Count(char from, char to) => letters.Count(c => c >= from && c <= to);

         // Kana is tripled so that Japanese, which mixes kana with kanji, beats zh. For example,
         // 10 kana (30) win over 25 kanji. The "latin" entry counts every letter below U+0250.
         var scripts = new Dictionary<string, int>
         {
            { "ja", Count('\u3040', '\u30FF') * 3 },
            { "ko", Count('\uAC00', '\uD7AF') },
            { "zh", Count('\u4E00', '\u9FFF') },
            { "ru", Count('\u0400', '\u04FF') },
            { "el", Count('\u0370', '\u03FF') },
            { "he", Count('\u0590', '\u05FF') },
            { "ar", Count('\u0600', '\u06FF') },
            { "th", Count('\u0E00', '\u0E7F') },
            { "latin", letters.Count(c => c < '\u0250') }
         };
         var script = scripts.OrderByDescending(x => x.Value).First();
         // A text with no letters at all gives null.
         if (script.Value == 0)
         {
            return null;
         }
         if (script.Key == "ru")
         {
            // Any of і ї є ґ, in either case, makes Cyrillic text Ukrainian.
            return text.IndexOfAny("іїєґІЇЄҐ".ToCharArray()) >= 0 ? "uk" : "ru";
         }
         if (script.Key != "latin")
         {
            return script.Key;
         }

         // Only letter runs count as words, so "don't" splits into "don" and "t".
         var words = Regex.Matches(text.ToLowerInvariant(), @"\p{L}+").Cast<Match>().Select(m => m.Value).ToList();
         var lower = text.ToLowerInvariant();
         // Each common-word hit scores 2 and each peculiar letter scores 1. For example, "die
         // Straße ist" gives de 2·2+1 = 5. A shared word such as "de" scores for es, pt and nl
         // alike. ç scores for both fr and pt.
         var best = CommonWords
            .Select(language => new
            {
               language.Key,
               Score = words.Count(w => language.Value.Contains(w)) * 2 +
                     (PeculiarLetters.TryGetValue(language.Key, out var peculiar) ? lower.Count(c => peculiar.IndexOf(c) >= 0) : 0)
            })
            .OrderByDescending(x => x.Score)
            .First();
         // A score of 0 means no word or letter matched any language.
         return best.Score > 0 ? best.Key : null;
      }
   }
}
