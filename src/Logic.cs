/*
 * Cleans up text read from images and sizes images before they are read. CleanJa removes the
 * spaces that reading puts around characters of the JA class, brackets, punctuation and digits,
 * then repairs digit groups and long-vowel dashes. Join cleans every line, drops empty ones, and
 * joins them with newlines or into one line. Scale gives the factor used to enlarge an image.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace BravoRia
{
    /// <summary>文字を読み取ったあとの整形（日本語の空白除去・句読点）と、画像の拡大率。</summary>
    public static class Logic
    {
        private const string JA = @"[\u3000-\u30FF\u3400-\u9FFF\uF900-\uFAFF\uFF01-\uFF60\uFF61-\uFF9F]";

        /// <summary>文字の間に付いた空白を消す。桁区切りとカタカナの長音記号も整える。</summary>
        public static string CleanJa(string line)
        {
            string s = line ?? "";
            // OCRは1文字ずつ読むので、漢字とひらがなの間にも単語の区切りの空白が入る
            for (int i = 0; i < 2; i++)
                s = Regex.Replace(s, "(" + JA + ")[ \t]+(" + JA + ")", "$1$2");
            s = Regex.Replace(s, "(" + JA + @")[ \t]+([、。，．,.!?\uFF01？)\]）」』])", "$1$2");
            s = Regex.Replace(s, @"([（「『(\[])[ \t]+(" + JA + ")", "$1$2");
            s = Regex.Replace(s, @"(\d)[ \t]+(" + JA + ")", "$1$2");
            s = Regex.Replace(s, "(" + JA + @")[ \t]+(\()(?=" + JA + ")", "$1$2");
            s = Regex.Replace(s, @"\([ \t]+", "(");
            s = Regex.Replace(s, @"[ \t]+\)", ")");
            s = Regex.Replace(s, @"\)[ \t]+(" + JA + ")", ")$1");
            // Exactly three digits must follow, so "1 , 600" becomes "1,600" and "12,3456" is left
            // unchanged.
            s = Regex.Replace(s, @"(\d)[ \t]*[\u2032',，][ \t]*(\d{3})(?!\d)", "$1,$2");   // 1′600 → 1,600
            // The lookahead does not use up the next character, so a chain of dashed characters is
            // fixed in one pass. The next statement handles a dash at the end of the line.
            s = Regex.Replace(s, @"([\u30A1-\u30FA])[ \t]*[\-－一ｰ―‐][ \t]*(?=[\u30A1-\u30FA])", "$1ー");
            s = Regex.Replace(s, @"([\u30A1-\u30FA])[ \t]*[\-－一ｰ―‐]$", "$1ー");
            return s.Trim();
        }

        private static bool IsJaC(char c) { return Regex.IsMatch(c.ToString(), JA); }

        /// <summary>読み取った行を1つにつなぐ。日本語の文字どうしで続く行は空白を入れずに直に続ける。</summary>
        public static string Join(IList<string> lines, bool oneLine)
        {
            List<string> cleaned = new List<string>();
            foreach (string l in lines)
            {
                string c = CleanJa(l);
                // Empty lines are dropped, which keeps next[0] below valid.
                if (c.Length > 0) cleaned.Add(c);
            }
            if (!oneLine) return String.Join(Environment.NewLine, cleaned);

            StringBuilder sb = new StringBuilder();
            foreach (string next in cleaned)
            {
                if (sb.Length > 0)
                {
                    char last = sb[sb.Length - 1], first = next[0];
                    // Two JA characters are joined directly. A trailing hyphen is removed with no
                    // space added, so "co-" and "op" give "coop". Anything else gets one space.
                    if (IsJaC(last) && IsJaC(first)) { /* 続ける */ }
                    else if (last != '-') sb.Append(' ');
                    if (last == '-') sb.Length -= 1;   // 行末のハイフンは前後の文字に直に繋げる
                }
                sb.Append(next);
            }
            return sb.ToString();
        }

        /// <summary>Windowsの文字読み取りは小さすぎる文字を読めないので、読む前に画像を拡大する。</summary>
        public static float Scale(int w, int h, int maxDim)
        {
            // The default is 2. If that overshoots maxDim, the factor is cut to fit but never
            // below 1. A longest side under 120 overrides both, with a factor of at most 3. With
            // maxDim 2000, a longest side of 1500 gives 1.33 and one of 100 gives 3.
            float s = 2f;
            if (Math.Max(w, h) * s > maxDim)
                s = Math.Max(1f, (float)maxDim / Math.Max(w, h));      // 上限に合わせて縮小
            if (Math.Max(w, h) < 120)
                s = Math.Min(3f, (float)maxDim / Math.Max(w, h));      // とても小さい場合のみ拡大
            return s;
        }
    }
}
