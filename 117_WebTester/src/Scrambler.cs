/*
 * Reorders a string's characters reversibly. Scramble reverses the whole range, then recursively
 * scrambles each half. Unscramble undoes this by first restoring both halves, then reversing.
 */
namespace Web_Tester
{
    public class Scrambler
    {
        public static string Scramble(string text)
        {
            char[] scrambled = text.ToCharArray();
            // An empty string gives end -1, so the recursion returns at once; "abcd" becomes
            // "cdab".
            _Scramble(ref scrambled, 0, scrambled.Length - 1);
            return new string(scrambled);
        }

        private static void _Scramble(ref char[] text, int start, int end)
        {
            if (start >= end)
                return;

            for (int left = start, right = end; left < right; left++, right--)
            {
                char temp = text[left];
                text[left] = text[right];
                text[right] = temp;
            }
            // The split point matches _Unscramble's, so each step is undone on identical ranges.
            _Scramble(ref text, start, start + (end - start) / 2);
            _Scramble(ref text, start + (end - start) / 2 + 1, end);
        }

        public static string Unscramble(string text)
        {
            char[] scrambled = text.ToCharArray();
            _Unscramble(ref scrambled, 0, scrambled.Length - 1);
            return new string(scrambled);
        }

        private static void _Unscramble(ref char[] text, int start, int end)
        {
            if (start >= end)
                return;

            _Unscramble(ref text, start, start + (end - start) / 2);
            _Unscramble(ref text, start + (end - start) / 2 + 1, end);

            // Reversal is its own inverse, so doing it last undoes the first step of _Scramble.
            for (int left = start, right = end; left < right; left++, right--)
            {
                char temp = text[left];
                text[left] = text[right];
                text[right] = temp;
            }
        }
    }
}
