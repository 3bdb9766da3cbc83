/*
 * Computes a 32-bit FNV-1a hash of a string, mixing in whole UTF-16 chars rather than bytes; null
 * yields 0.
 */
namespace App.Contracts
{
    internal sealed class Fnv1aHasher
    {
        internal static uint ComputeHash(string text)
        {
            uint hash = 0u;
            bool flag = text != null;
            if (flag == true)
            {
                // FNV offset basis, which an empty string returns unchanged.
                hash = 2166136261u;
                int index = 0;
                int i = 0;
                while (i < text.Length)
                {
                    // XOR first, then multiply by the FNV prime; this order is what makes it
                    // FNV-1a.
                    hash = (text[index] ^ hash) * 16777619u;
                    index = ++i;
                }
            }
            return hash;
        }
    }
}
