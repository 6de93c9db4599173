/*
 * Matches text against a glob-style pattern: * for any run of characters, ? for one character,
 * bracket classes with single characters and ranges, and backslash escapes. The public entry
 * points turn strings into char arrays and all end in MatchAt, which walks both arrays, looping
 * over simple tokens and recursing at each *. The whole text must be consumed for a match. Case
 * folding applies only to literal characters, not to bracket classes.
 */
namespace Asn1Codec 
{
    using System;

    internal sealed class WildcardMatcher
    {
        /// <summary>
        /// Case-sensitive; a null text or pattern throws NullReferenceException from ToCharArray.
        /// </summary>
        public static bool IsMatch(string text, string pattern)
        {
            return IsMatch(text.ToCharArray(), 0, pattern.ToCharArray(), 0);
        }
        
        /// <summary>
        /// Folding is applied only when ignoreCase is true; with false this behaves like IsMatch.
        /// </summary>
        public static bool IsMatchIgnoreCase(string text, string pattern, bool ignoreCase)
        {
            return MatchAt(text.ToCharArray(), 0, pattern.ToCharArray(), 0, ignoreCase);
        }
        
        public static bool IsMatch(char[] text, int textPos, char[] pattern, int patternPos)
        {
            return MatchAt(text, textPos, pattern, patternPos, false);
        }
        
        public static bool MatchAt(char[] text, int textPos, char[] pattern, int patternPos, bool ignoreCase)
        {
            while (true)
            {
                char rangeEnd;
                char expected;
                char actual;
                // Pattern exhausted: a match only if the text is exhausted too, so text "ab"
                // against pattern "a" fails.
                bool check = !(pattern.Length == patternPos);
                if (!check)
                {
                    return text.Length == textPos;
                }
                
                // Text exhausted: only a * can still match empty text, so every other token fails
                // here; this also guards each text read below.
                check = text.Length != textPos || pattern[patternPos] == '*';
                if (!check)
                {
                    return false;
                }
                
                check = !(pattern[patternPos] == '*');
                if (!check)
                {
                    // A trailing * matches whatever text is left. Otherwise the rest of the
                    // pattern is tried at each text position up to the end, e.g. "a*c" on "abbc"
                    // tries "bbc", "bc", then "c" and succeeds.
                    patternPos++;
                    check = !(pattern.Length == patternPos);
                    if (!check)
                    {
                        return true;
                    }
                    
                    while (true)
                    {
                        check = !MatchAt(text, textPos, pattern, patternPos, ignoreCase);
                        if (!check)
                        {
                            return true;
                        }
                        
                        // Once the attempt at the end of the text has failed, no shorter remainder
                        // is left to try.
                        check = !(text.Length == textPos);
                        if (!check)
                        {
                            return false;
                        }
                        
                        textPos++;
                    }
                }
                
                check = !(pattern[patternPos] == '?');
                if (!check)
                {
                    // ? takes any one character; the check above ensures one is left.
                    patternPos++;
                    textPos++;
                    continue;
                }
                
                check = !(pattern[patternPos] == '[');
                if (!check)
                {
                    // Scans class members until one matches the current character; reaching ']' or
                    // the end of the pattern without a hit fails the whole match, so "[]" never
                    // matches.
                    patternPos++;
                    while (true)
                    {
                        check = !(pattern.Length == patternPos) && pattern[patternPos] != ']';
                        if (!check)
                        {
                            return false;
                        }
                        
                        // Exact member match, compared without case folding even when ignoreCase
                        // is true.
                        check = pattern[patternPos] == text[textPos];
                        if (check)
                        {
                            break;
                        }
                        
                        // x-y is a range; its end character must exist, so "[a-" fails.
                        check = pattern.Length > patternPos + 1 && pattern[patternPos + 1] == '-';
                        if (check)
                        {
                            check = pattern.Length > patternPos + 2;
                            if (!check)
                            {
                                return false;
                            }
                            
                            rangeEnd = pattern[patternPos + 2];
                            // Inside the range from low to high: "[a-c]" on 'b' fails both halves
                            // of this test, so the class matches.
                            check = pattern[patternPos] > text[textPos] || rangeEnd < text[textPos];
                            if (!check)
                            {
                                break;
                            }
                            
                            // A reversed range also matches: "[c-a]" on 'b' has 'c' >= 'b' >= 'a'.
                            // "[a-c]" on 'd' passes both tests, skips the range and moves on to
                            // the next member.
                            check = pattern[patternPos] < text[textPos] || rangeEnd > text[textPos];
                            if (!check)
                            {
                                break;
                            }
                            
                            // Skips the '-' and the range end; the increment below steps past them
                            // to the next member.
                            patternPos += 2;
                        }
                        
                        patternPos++;
                    }
                    
                    // After a hit, skips the rest of the class up to ']'. If the pattern ends
                    // first, the step back offsets the increment below so patternPos stops at the
                    // pattern length.
                    while (true)
                    {
                        check = !(pattern.Length == patternPos);
                        if (!check)
                        {
                            patternPos--;
                            break;
                        }
                        
                        check = pattern[patternPos] != ']';
                        if (!check)
                        {
                            break;
                        }
                        
                        patternPos++;
                    }
                    
                    // Moves past ']' and consumes the one text character the class matched.
                    patternPos++;
                    textPos++;
                    continue;
                }
                
                check = !(pattern[patternPos] == '\\');
                if (!check)
                {
                    // A backslash makes the next pattern character literal, so "\*" matches only
                    // '*'; a backslash at the end of the pattern fails.
                    patternPos++;
                    check = !(pattern.Length == patternPos);
                    if (!check)
                    {
                        return false;
                    }
                }
                
                expected = pattern[patternPos];
                actual = text[textPos];
                check = !ignoreCase;
                if (!check)
                {
                    // Both sides are upper-cased with the invariant culture, so 'A' matches 'a'
                    // regardless of the current culture.
                    expected = char.ToUpper(expected, System.Globalization.CultureInfo.InvariantCulture);
                    actual = char.ToUpper(actual, System.Globalization.CultureInfo.InvariantCulture);
                }
                
                check = expected == actual;
                if (!check)
                {
                    return false;
                }
                
                patternPos++;
                textPos++;
            }
        }
    }
}
