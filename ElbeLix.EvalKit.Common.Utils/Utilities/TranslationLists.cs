/*
 * Shared static lists of TranslationModel entries. Each list holds a single English entry, and
 * each entry stores only the culture name "en". The lists are public mutable fields, so a change
 * made by one caller is seen by every other caller.
 */
using System.Collections.Generic;
using System.Globalization;
using ElbeLix.EvalKit.Presentation.Common.Models;

namespace ElbeLix.EvalKit.Common.Utils.Utilities
{
    public static class TranslationLists
    {
        /// <summary>
        /// Static field initializers run in declaration order. These culture fields must stay above
        /// the lists; otherwise each list would read a null culture and store a null CultureName.
        /// </summary>
        private static CultureInfo _englishCulture = new CultureInfo("en");
        private static CultureInfo _germanCulture = new CultureInfo("de");

        /// <summary>
        /// The Culture setter keeps only the name, so reading an entry's Culture later creates a
        /// new CultureInfo instance each time.
        /// </summary>
        public static List<TranslationModel> Emitter = new List<TranslationModel>()
        {
            new TranslationModel()
            {
                Culture = _englishCulture,
                Translation = "Emitter",
            },
        };

        public static List<TranslationModel> Detector = new List<TranslationModel>()
        {
            new TranslationModel()
            {
                Culture = _englishCulture,
                Translation = "Detector",
            }
        };

        public static List<TranslationModel> Channel1 = new List<TranslationModel>()
        {
            new TranslationModel()
            {
                Culture = _englishCulture,
                Translation = "Channel1",
            },
        };

        public static List<TranslationModel> Channel2 = new List<TranslationModel>()
        {
            new TranslationModel()
            {
                Culture = _englishCulture,
                Translation = "Channel2",
            }
        };

        public static List<TranslationModel> Channel3 = new List<TranslationModel>()
        {
            new TranslationModel()
            {
                Culture = _englishCulture,
                Translation = "Channel3",
            },
        };

        public static List<TranslationModel> Channel4 = new List<TranslationModel>()
        {
            new TranslationModel()
            {
                Culture = _englishCulture,
                Translation = "Channel4",
            }
        };

        public static List<TranslationModel> PTC = new List<TranslationModel>()
        {
            new TranslationModel()
            {
                Culture = _englishCulture,
                Translation = "PTC",
            }
        };
    }
}
