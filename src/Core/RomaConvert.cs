/*
 * Converts text between romaji and hiragana with no tables or state, using only a fixed chain of
 * whole-string Replace calls in each direction. Each call rewrites every match in the current
 * string, so order decides the result: longer or special sequences must run before the shorter
 * patterns that would split them. Kana written by one step is never matched by later Latin
 * patterns, but steps that emit a Latin letter hand it on to later rules. Characters no rule
 * covers pass through unchanged, and the two methods are not exact inverses of each other.
 */
using System;

namespace Yukarinette.Distribution.Plugin.Core
{
    /// <summary>
    /// Holds only static methods and has no modifier, so it is internal to its assembly.
    /// </summary>
    class RomaConvert
    {
        /* 変換処理 */
        public static string RomaToHira(string Original)
        {
            // Lowercasing with the current culture makes every later pattern match regardless of
            // case; a null argument throws here, and an empty string comes back empty.
            Original = Original.ToLower();
            Original = Original.Replace("ing", "いんぐ");
            Original = Original.Replace("ka", "か");
            Original = Original.Replace("ki", "き");
            Original = Original.Replace("ku", "く");
            Original = Original.Replace("ke", "け");
            Original = Original.Replace("ko", "こ");
            Original = Original.Replace("sa", "さ");
            Original = Original.Replace("si", "し");
            // "shi" contains no "si", so the two lines do not compete; any "sh" left over after
            // this is taken by the next rule.
            Original = Original.Replace("shi", "し");
            Original = Original.Replace("su", "す");
            Original = Original.Replace("sh", "っしゅ");
            Original = Original.Replace("se", "せ");
            Original = Original.Replace("so", "そ");
            Original = Original.Replace("the", "ざ");
            Original = Original.Replace("tt", "っt");
            Original = Original.Replace("tc", "っc");
            // Runs before the ta and ti rules so that a "ty" pair is not read as t plus a leftover
            // y.
            Original = Original.Replace("ty", "てぃー");
            Original = Original.Replace("ta", "た");
            Original = Original.Replace("ti", "ち");
            Original = Original.Replace("ci", "ち");
            Original = Original.Replace("chi", "ち");
            Original = Original.Replace("ch", "っく");
            Original = Original.Replace("tu", "つ");
            Original = Original.Replace("ter", "たー");
            Original = Original.Replace("tor", "とぁー");
            Original = Original.Replace("te", "て");
            Original = Original.Replace("to", "と");
            Original = Original.Replace("na", "な");
            Original = Original.Replace("ni", "に");
            Original = Original.Replace("nu", "ぬ");
            Original = Original.Replace("ne", "ね");
            Original = Original.Replace("no", "の");
            Original = Original.Replace("ha", "は");
            Original = Original.Replace("hi", "ひ");
            Original = Original.Replace("hu", "ふ");
            Original = Original.Replace("he", "へ");
            Original = Original.Replace("ho", "ほ");
            Original = Original.Replace("ma", "ま");
            Original = Original.Replace("mi", "み");
            Original = Original.Replace("mu", "む");
            Original = Original.Replace("me", "め");
            Original = Original.Replace("mo", "も");
            Original = Original.Replace("ya", "や");
            Original = Original.Replace("yi", "い");
            Original = Original.Replace("yu", "ゆ");
            Original = Original.Replace("ye", "え");
            Original = Original.Replace("yo", "よ");
            Original = Original.Replace("wa", "わ");
            // Must come before the "wi" rule below, which would otherwise leave a lone t.
            Original = Original.Replace("twi", "つい");
            Original = Original.Replace("wi", "い");
            Original = Original.Replace("wu", "う");
            Original = Original.Replace("we", "え");
            Original = Original.Replace("wo", "を");
            Original = Original.Replace("ga", "が");
            Original = Original.Replace("gi", "ぎ");
            Original = Original.Replace("gu", "ぐ");
            Original = Original.Replace("ge", "げ");
            Original = Original.Replace("go", "ご");
            Original = Original.Replace("za", "ざ");
            Original = Original.Replace("zi", "じ");
            Original = Original.Replace("zu", "ず");
            Original = Original.Replace("ze", "ぜ");
            Original = Original.Replace("zo", "ぞ");
            Original = Original.Replace("da", "だ");
            Original = Original.Replace("di", "でぃ");
            Original = Original.Replace("du", "どぅ");
            Original = Original.Replace("de", "で");
            Original = Original.Replace("do", "ど");
            Original = Original.Replace("ba", "ば");
            Original = Original.Replace("bi", "び");
            Original = Original.Replace("bu", "ぶ");
            Original = Original.Replace("be", "べ");
            Original = Original.Replace("bo", "ぼ");
            Original = Original.Replace("pa", "ぱ");
            Original = Original.Replace("pi", "ぴ");
            Original = Original.Replace("pu", "ぷ");
            Original = Original.Replace("per", "ぱー");
            Original = Original.Replace("pe", "ぺ");
            Original = Original.Replace("po", "ぽ");
            Original = Original.Replace("fa", "ふぁ");
            Original = Original.Replace("fi", "ふぃ");
            Original = Original.Replace("fu", "ふ");
            Original = Original.Replace("fe", "ふぇ");
            Original = Original.Replace("fo", "ふぉ");
            Original = Original.Replace("la", "ら");
            Original = Original.Replace("li", "り");
            Original = Original.Replace("lu", "る");
            Original = Original.Replace("le", "れ");
            Original = Original.Replace("lo", "ろ");
            Original = Original.Replace("ra", "ら");
            Original = Original.Replace("ri", "り");
            Original = Original.Replace("ru", "る");
            Original = Original.Replace("re", "れ");
            Original = Original.Replace("ro", "ろ");
            // Runs after every r-row syllable, so only an r followed directly by y remains to
            // match.
            Original = Original.Replace("ry", "りー");
            Original = Original.Replace("xa", "ざ");
            Original = Original.Replace("xi", "しぃ");
            Original = Original.Replace("xu", "すぅ");
            Original = Original.Replace("xe", "ぜ");
            Original = Original.Replace("xo", "ぞ");
            Original = Original.Replace("cha", "ちゃ");
            Original = Original.Replace("chi", "ち");
            Original = Original.Replace("chu", "ちゅ");
            Original = Original.Replace("che", "ちぇ");
            Original = Original.Replace("cho", "ちょ");
            Original = Original.Replace("ch", "ち");
            Original = Original.Replace("sha", "しゃ");
            Original = Original.Replace("shi", "し");
            Original = Original.Replace("shu", "しゅ");
            Original = Original.Replace("she", "しぇ");
            Original = Original.Replace("sho", "しょ");
            Original = Original.Replace("ca", "か");
            Original = Original.Replace("ci", "し");
            Original = Original.Replace("cu", "く");
            Original = Original.Replace("ce", "せ");
            Original = Original.Replace("co", "こ");
            Original = Original.Replace("va", "ば");
            Original = Original.Replace("vi", "び");
            Original = Original.Replace("vu", "ぶ");
            Original = Original.Replace("ve", "べ");
            Original = Original.Replace("vo", "ぼ");
            Original = Original.Replace("nn", "ん");
            Original = Original.Replace("n", "ん");
            Original = Original.Replace("ll", "l");
            // Runs before the lone d and e rules so a final "ed" becomes one kana instead of "え"
            // plus "ど".
            Original = Original.Replace("ed", "ど");
            Original = Original.Replace("d", "ど");
            // From here on, consonants left unpaired map to fixed kana, and h, r and y become the
            // long-vowel mark ー.
            Original = Original.Replace("m", "む");
            Original = Original.Replace("b", "ぶ");
            Original = Original.Replace("s", "す");
            Original = Original.Replace("h", "ー");
            Original = Original.Replace("d", "ど");
            Original = Original.Replace("t", "と");
            Original = Original.Replace("k", "く");
            Original = Original.Replace("c", "く");
            Original = Original.Replace("l", "る");
            Original = Original.Replace("x", "くす");
            Original = Original.Replace("q", "きゅ");
            Original = Original.Replace("r", "ー");
            Original = Original.Replace("y", "ー");
            // Underscores are removed outright rather than converted.
            Original = Original.Replace("_", "");
            Original = Original.Replace("w", "わら");
            Original = Original.Replace("8", "ぱち");
            // Bare vowels are converted last, after every rule that pairs them with a consonant;
            // spaces, punctuation, existing kana and other characters no rule covers are left as
            // they are.
            Original = Original.Replace("a", "あ");
            Original = Original.Replace("i", "い");
            Original = Original.Replace("u", "う");
            Original = Original.Replace("e", "え");
            Original = Original.Replace("o", "お");

            return Original;
        }

        /// <summary>
        /// Works the other way, from hiragana to romaji, with the same ordered Replace chain, so
        /// multi-kana sequences must run before their first kana alone.
        /// </summary>
        public static string HiraToRoma(string Original)
        {
            // This only affects Latin letters already in the input; a null argument throws here.
            Original = Original.ToLower();
            Original = Original.Replace("か", "ka");
            Original = Original.Replace("き", "ki");
            Original = Original.Replace("く", "ku");
            Original = Original.Replace("け", "ke");
            Original = Original.Replace("こ", "ko");
            Original = Original.Replace("さ", "sa");
            Original = Original.Replace("す", "su");
            Original = Original.Replace("しゅ", "shu");
            Original = Original.Replace("せ", "se");
            Original = Original.Replace("そ", "so");
            Original = Original.Replace("ざ", "za");
            Original = Original.Replace("てぃ", "ty");
            // "たー" has to be matched before "た" so the long-vowel mark is absorbed into "ter"; a ー
            // that no such pair covers stays in the output.
            Original = Original.Replace("たー", "ter");
            Original = Original.Replace("た", "ta");
            // つ becomes "tsu", while RomaToHira reads only "tu" as つ.
            Original = Original.Replace("つ", "tsu");
            Original = Original.Replace("とぁ", "tor");
            Original = Original.Replace("て", "te");
            Original = Original.Replace("と", "to");
            Original = Original.Replace("な", "na");
            Original = Original.Replace("に", "ni");
            Original = Original.Replace("ぬ", "nu");
            Original = Original.Replace("ね", "ne");
            Original = Original.Replace("の", "no");
            Original = Original.Replace("は", "ha");
            Original = Original.Replace("ひ", "hi");
            Original = Original.Replace("へ", "he");
            Original = Original.Replace("ほ", "ho");
            Original = Original.Replace("ま", "ma");
            Original = Original.Replace("み", "mi");
            Original = Original.Replace("む", "mu");
            Original = Original.Replace("め", "me");
            Original = Original.Replace("も", "mo");
            Original = Original.Replace("や", "ya");
            Original = Original.Replace("yi", "い");
            Original = Original.Replace("ゆ", "yu");
            Original = Original.Replace("ye", "え");
            Original = Original.Replace("よ", "yo");
            Original = Original.Replace("わ", "wa");
            Original = Original.Replace("つぃ", "twi");
            Original = Original.Replace("うぃ", "wi");
            Original = Original.Replace("を", "wo");
            Original = Original.Replace("が", "ga");
            Original = Original.Replace("ぎ", "gi");
            Original = Original.Replace("ぐ", "gu");
            Original = Original.Replace("げ", "ge");
            Original = Original.Replace("ご", "go");
            Original = Original.Replace("ざ", "za");
            Original = Original.Replace("じ", "zi");
            Original = Original.Replace("ず", "zu");
            Original = Original.Replace("ぜ", "ze");
            Original = Original.Replace("ぞ", "zo");
            Original = Original.Replace("だ", "da");
            Original = Original.Replace("でぃ", "di");
            Original = Original.Replace("どぅ", "du");
            Original = Original.Replace("で", "de");
            Original = Original.Replace("ど", "do");
            Original = Original.Replace("ば", "ba");
            Original = Original.Replace("び", "bi");
            Original = Original.Replace("ぶ", "bu");
            Original = Original.Replace("べ", "be");
            Original = Original.Replace("ぼ", "bo");
            // Matched before "ぱ" so the long-vowel mark is absorbed into "per".
            Original = Original.Replace("ぱー", "per");
            Original = Original.Replace("ぱ", "pa");
            Original = Original.Replace("ぴ", "pi");
            Original = Original.Replace("ぷ", "pu");
            Original = Original.Replace("ぺ", "pe");
            Original = Original.Replace("ぽ", "po");
            Original = Original.Replace("ふぁ", "fa");
            Original = Original.Replace("ふぃ", "fi");
            Original = Original.Replace("ふぇ", "fe");
            Original = Original.Replace("ふぉ", "fo");
            Original = Original.Replace("ふ", "hu");
            Original = Original.Replace("ふ", "fu");
            // Runs before "り" so the pair gives "ly".
            Original = Original.Replace("りー", "ly");
            Original = Original.Replace("ら", "la");
            Original = Original.Replace("り", "li");
            Original = Original.Replace("る", "lu");
            Original = Original.Replace("れ", "le");
            Original = Original.Replace("ろ", "lo");
            Original = Original.Replace("しぃ", "sy");
            Original = Original.Replace("すぅ", "suh");
            Original = Original.Replace("ぜ", "xe");
            Original = Original.Replace("ぞ", "xo");
            Original = Original.Replace("ちゃ", "cha");
            Original = Original.Replace("ちゅ", "chu");
            Original = Original.Replace("ちぇ", "che");
            Original = Original.Replace("ちょ", "cho");
            Original = Original.Replace("ち", "chi");
            Original = Original.Replace("しゃ", "sha");
            Original = Original.Replace("しゅ", "shu");
            Original = Original.Replace("しぇ", "she");
            Original = Original.Replace("しょ", "sho");
            Original = Original.Replace("し", "shi");
            Original = Original.Replace("ば", "va");
            Original = Original.Replace("び", "vi");
            Original = Original.Replace("ぶ", "vu");
            Original = Original.Replace("べ", "ve");
            Original = Original.Replace("ぼ", "vo");
            // ん always becomes "nn", even before an n syllable; "こんにちわ" passes through "koんniちwa"
            // and "koんnichiwa" to "konnnichiwa".
            Original = Original.Replace("ん", "nn");
            Original = Original.Replace("ll", "l");
            Original = Original.Replace("ど", "ed");
            // Vowels run last; small っ and any kana or symbol not listed above pass through
            // unchanged.
            Original = Original.Replace("あ", "a");
            Original = Original.Replace("い", "i");
            Original = Original.Replace("う", "u");
            Original = Original.Replace("え", "e");
            Original = Original.Replace("お", "o");

            return Original;
        }
    }
}
