// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using TopDown.Biochemistry;
using TopDown.Interfaces;

namespace TopDown.IO
{
    /// <summary>
    /// Writes proteoforms and their matching fragments as PUF sequence strings.
    /// </summary>
    public static class PufConverter
    {
        /// <summary>
        /// The residues, each followed by "(id)" for every modification on it, taken as a RESID id
        /// whatever its set, and "[shift]" for a mass shift, e.g. "MAC(37)DE".
        /// </summary>
        public static string CreateResidStringAssumingResidModifications(IChemicalProteoform proteoform)
        {
            var shifts = (proteoform as ChemicalProteoform)?.CustomModifications;
            var result = new StringBuilder();
            for (int i = 0; i < proteoform.Sequence.Length; i++)
            {
                result.Append(proteoform.Sequence[i]);
                foreach (IIndexedModification modification in proteoform.Modifications.Where(m => m.Index == i))
                    result.Append('(').Append(modification.ModificationId).Append(')');
                if (shifts != null && shifts.TryGetValue(i, out MassPair shift))
                    result.Append('[').Append(shift.MonoisotopicMass.ToString("R", CultureInfo.InvariantCulture)).Append(']');
            }
            return result.ToString();
        }

        /// <summary>
        /// Marks the cleavages of the named fragments ("B12": after residue 12; "Y7": before the last
        /// 7 residues). Format is the RESID string with ">" after a residue where an N-terminal
        /// fragment ends and "&lt;" where a C-terminal one starts after it. Display has one token
        /// "F@CCCR!" per residue R: F = 0, 1 (N-terminal cleavage after it), 2 (C-terminal) or 3
        /// (both), CCC = the colour of its modification, "f84" for a mass shift, "fc1" for an
        /// unmodified cysteine, else "000".
        /// </summary>
        public static FormatDisplayStrings GetFormatDisplayStrings(string resid, IEnumerable<string> fragmentNames,
            IDictionary<int, string> modificationIdColorMap)
        {
            var residues = new List<char>();
            var annotations = new List<string>();
            for (int i = 0; i < resid.Length; i++)
            {
                char c = resid[i];
                if (c == '(' || c == '[')
                {
                    int end = resid.IndexOf(c == '(' ? ')' : ']', i);
                    if (residues.Count == 0 || end < 0)
                        throw new FormatException("Not a RESID string: " + resid);
                    annotations[residues.Count - 1] += resid.Substring(i, end - i + 1);
                    i = end;
                }
                else
                {
                    residues.Add(c);
                    annotations.Add("");
                }
            }

            var cleavages = new int[residues.Count];
            foreach (string name in fragmentNames)
            {
                int length = int.Parse(name.Substring(1), CultureInfo.InvariantCulture);
                bool nTerminal = "ABC".IndexOf(char.ToUpperInvariant(name[0])) >= 0;
                int after = nTerminal ? length - 1 : residues.Count - length - 1;
                if (after >= 0 && after < residues.Count)
                    cleavages[after] |= nTerminal ? 1 : 2;
            }

            var format = new StringBuilder();
            var display = new StringBuilder();
            for (int i = 0; i < residues.Count; i++)
            {
                format.Append(residues[i]).Append(annotations[i]);
                if ((cleavages[i] & 1) != 0)
                    format.Append('>');
                if ((cleavages[i] & 2) != 0)
                    format.Append('<');
                display.Append(cleavages[i]).Append('@').Append(GetColor(residues[i], annotations[i], modificationIdColorMap))
                    .Append(residues[i]).Append('!');
            }
            return new FormatDisplayStrings(format.ToString(), display.ToString());
        }

        private static string GetColor(char residue, string annotation, IDictionary<int, string> modificationIdColorMap)
        {
            if (annotation.StartsWith("(", StringComparison.Ordinal))
            {
                int id = int.Parse(annotation.Substring(1, annotation.IndexOf(')') - 1), CultureInfo.InvariantCulture);
                if (modificationIdColorMap.TryGetValue(id, out string color))
                    return color;
            }
            if (annotation.Contains("["))
                return "f84";
            return residue == 'C' ? "fc1" : "000";
        }
    }

    /// <summary>
    /// The format and display strings of a PUF sequence.
    /// </summary>
    public class FormatDisplayStrings
    {
        public FormatDisplayStrings(string format, string display)
        {
            Format = format;
            Display = display;
        }

        public string Format { get; }

        public string Display { get; }
    }
}
