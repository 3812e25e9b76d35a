/*
 * Path helpers: one strips trailing slashes, and the other finds an unused file name by putting a
 * counter before the extension.
 */
using System.IO;

namespace BasicUtils
{
    public class FileSystemUtils
    {
        public static string formatPath(string path)
        {
            return path.TrimEnd('\\', '/');
        }

        public static void incrementName(ref string path)
        {
            int tacka = path.LastIndexOf('.');
            // A dot at or before the last separator belongs to a folder, or there is no dot (-1 <=
            // -1). In both cases the counter goes at the end, so "a.txt" becomes "a(1).txt" and
            // "d.x\f" becomes "d.x\f(1)".
            if (tacka <= path.LastIndexOfAny(new char[] { '\\', '/' }))
            {
                tacka = path.Length;
            }
            string osnova = path.Substring(0, tacka);
            string ekstenzija = path.Substring(tacka);
            string novoIme;
            int broj = 0;
            do
            {
                broj++;
                novoIme = osnova + "(" + broj + ")" + ekstenzija;
            }
            while (File.Exists(novoIme));
            path = novoIme;
        }
    }
}
