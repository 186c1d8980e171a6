// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Globalization;
using TopDown.Biochemistry;
using TopDown.Interfaces;
using TopDown.Results;

namespace TopDown.Tools
{
    public static class Utility
    {
        /// <summary>
        /// The value converted to T, or the default when it is null or DBNull.
        /// </summary>
        public static T GetSafe<T>(this object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }

            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Sum of the residue masses plus one water, monoisotopic and average. Throws on a symbol
        /// the provider does not know.
        /// </summary>
        public static MassPair GetUnmodifiedSequenceMass(string sequence, ICoreInformationProvider infoProvider)
        {
            double mono = infoProvider.GetWaterMass(MassType.Monoisotopic);
            double average = infoProvider.GetWaterMass(MassType.Average);
            foreach (char symbol in sequence)
            {
                IResidue residue = GetResidue(symbol, infoProvider);
                mono += residue.MonoisotopicMass;
                average += residue.AverageMass;
            }

            return new MassPair(mono, average);
        }

        internal static IResidue GetResidue(char symbol, IAminoAcidProvider provider)
        {
            return provider.GetAminoAcid(symbol) ?? throw new FormatException("Unknown residue '" + symbol + "'.");
        }
    }

    public static class RandomUtility
    {
        private static readonly Random Random = new Random();

        /// <summary>
        /// The same characters in a random order (Fisher-Yates).
        /// </summary>
        public static string Shuffle(string text)
        {
            char[] characters = text.ToCharArray();
            lock (Random)
            {
                for (int i = characters.Length - 1; i > 0; i--)
                {
                    int j = Random.Next(i + 1);
                    char swap = characters[i];
                    characters[i] = characters[j];
                    characters[j] = swap;
                }
            }

            return new string(characters);
        }
    }

    public static class LegacyUtility
    {
        /// <summary>
        /// Parses a RESID string such as "MAC(37)DE": residue letters, "(N)" the RESID modification
        /// N on the residue before it, "[x]" a mass shift of x Da on the residue before it. Residues,
        /// modifications and water come from the provider. The N-terminal flag is accepted, but an
        /// N-terminal modification stays on its residue, which gives the same masses.
        /// </summary>
        public static ChemicalProteoform CreateProteoformFromResidString(int id, string residString,
            ICoreInformationProvider infoProvider, bool translateNTerminalModification)
        {
            var residues = new System.Text.StringBuilder();
            var modifications = new List<IndexedModification>();
            var shifts = new Dictionary<int, MassPair>();
            double mono = infoProvider.GetWaterMass(MassType.Monoisotopic);
            double average = infoProvider.GetWaterMass(MassType.Average);
            for (int i = 0; i < residString.Length; i++)
            {
                char c = residString[i];
                if (c != '(' && c != '[')
                {
                    IResidue residue = Utility.GetResidue(c, infoProvider);
                    residues.Append(c);
                    mono += residue.MonoisotopicMass;
                    average += residue.AverageMass;
                    continue;
                }

                int end = residString.IndexOf(c == '(' ? ')' : ']', i);
                if (residues.Length == 0 || end < 0)
                {
                    throw new FormatException("Not a RESID string: " + residString);
                }

                string content = residString.Substring(i + 1, end - i - 1);
                i = end;
                if (c == '(')
                {
                    IModification modification = infoProvider.GetModification("RESID", int.Parse(content, CultureInfo.InvariantCulture))
                        ?? throw new FormatException("Unknown RESID modification " + content + ".");
                    modifications.Add(new IndexedModification(residues.Length - 1, modification));
                    mono += modification.MonoisotopicMass;
                    average += modification.AverageMass;
                }
                else
                {
                    double shift = double.Parse(content, CultureInfo.InvariantCulture);
                    shifts.TryGetValue(residues.Length - 1, out MassPair previous);
                    shifts[residues.Length - 1] = new MassPair(shift + (previous?.MonoisotopicMass ?? 0), shift + (previous?.AverageMass ?? 0));
                    mono += shift;
                    average += shift;
                }
            }

            return new ChemicalProteoform(id, residues.ToString(), modifications, shifts, new MassPair(mono, average));
        }

        public static CandidateProteoform CreateCandidateProteoformFromResidString(int id, string residString,
            ICoreInformationProvider infoProvider, bool translateNTerminalModification)
        {
            return CandidateProteoform.Create(
                CreateProteoformFromResidString(id, residString, infoProvider, translateNTerminalModification), infoProvider);
        }
    }
}
