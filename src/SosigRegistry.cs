/*
 * Holds Sosigs without duplicates or nulls. Add skips null and repeats, and GetAll first prunes
 * destroyed entries, which compare equal to null in Unity.
 */
using System.Collections.Generic;
using FistVR;

namespace ThrowAssist
{
    /// <summary>
    /// Every live Sosig. <see cref="GetAll"/> also prunes any that have been
    /// destroyed.
    /// </summary>
    public static class SosigRegistry
    {
        static readonly List<Sosig> Live = new List<Sosig>();

        public static void Add(Sosig s)
        {
            if (s == null || Live.Contains(s)) return;
            Live.Add(s);
        }

        public static void Remove(Sosig s)
        {
            if (s == null) return;
            Live.Remove(s);
        }

        public static List<Sosig> GetAll()
        {
            for (int i = Live.Count - 1; i >= 0; i--)
                if (Live[i] == null) Live.RemoveAt(i);
            // Hands out the shared list itself, so a caller must not add or remove Sosigs while
            // looping over it.
            return Live;
        }

        public static void Clear()
        {
            Live.Clear();
        }
    }
}
