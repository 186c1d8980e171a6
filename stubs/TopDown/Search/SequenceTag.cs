// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TopDown.InstrumentData;
using TopDown.Interfaces;
using TopDown.IO;
using TopDown.Legacy.Database;

namespace TopDown.SequenceTag
{
    /// <summary>
    /// A run of residues read from fragments whose consecutive mass differences are residue
    /// masses, lightest fragment first.
    /// </summary>
    public class Tag
    {
        public Tag(string sequenceString, IList<INeutralMassSummary> fragmentsUsed)
        {
            SequenceString = sequenceString;
            FragmentsUsed = fragmentsUsed;
        }

        public string SequenceString { get; }

        public IList<INeutralMassSummary> FragmentsUsed { get; }
    }

    /// <summary>
    /// Reads sequence tags from a target's fragment masses.
    /// </summary>
    public class SequenceTagCompiler
    {
        public Tolerance CompilerTolerance { get; set; }

        public int MaxTags { get; set; }

        /// <summary>
        /// Leave out a fragment that is another fragment less water.
        /// </summary>
        public bool RemoveWaterLosses { get; set; }

        /// <summary>
        /// Fewest fragments a tag is read from (residues + 1).
        /// </summary>
        public int MinimumFragmentsUsed { get; set; }

        /// <summary>
        /// Held only: this stand-in reads single-residue gaps and never dipeptide gaps.
        /// </summary>
        public bool UseOnlySpecialDipeptideGaps { get; set; }

        public MassType FragmentMassType { get; set; }

        /// <summary>
        /// For each fragment no run leads to, the longest run of fragments (sorted by mass) from it
        /// whose neighbours differ by a residue mass of the amino acid provider within
        /// CompilerTolerance; at most MaxTags of them, longest first. A difference that fits
        /// several residues reads as the closest one.
        /// </summary>
        public ICollection<Tag> Compile(Target target, ICoreInformationProvider informationProvider, IAminoAcidProvider aminoAcidProvider)
        {
            double water = informationProvider.GetWaterMass(FragmentMassType);
            List<INeutralMassSummary> fragments = target.Fragments.OrderBy(f => f.Mass).ToList();
            if (RemoveWaterLosses)
                fragments = fragments.Where(f => !fragments.Any(g => Math.Abs(g.Mass - water - f.Mass) <= CompilerTolerance.GetTolerance(g.Mass))).ToList();

            List<IResidue> residues = aminoAcidProvider.GetAminoAcids().ToList();
            // Longest run starting at each fragment, found from the heaviest fragment down.
            var length = new int[fragments.Count];
            var next = new int[fragments.Count];
            var symbol = new char[fragments.Count];
            var hasPrevious = new bool[fragments.Count];
            for (int i = fragments.Count - 1; i >= 0; i--)
            {
                next[i] = -1;
                for (int j = i + 1; j < fragments.Count; j++)
                {
                    double gap = fragments[j].Mass - fragments[i].Mass;
                    IResidue residue = residues.OrderBy(r => Math.Abs(gap - GetMass(r))).FirstOrDefault();
                    if (residue == null || Math.Abs(gap - GetMass(residue)) > CompilerTolerance.GetTolerance(fragments[j].Mass))
                        continue;
                    hasPrevious[j] = true;
                    if (length[j] + 1 > length[i])
                    {
                        length[i] = length[j] + 1;
                        next[i] = j;
                        symbol[i] = residue.Symbol;
                    }
                }
            }

            var tags = new List<Tag>();
            for (int i = 0; i < fragments.Count; i++)
            {
                if (hasPrevious[i] || length[i] + 1 < MinimumFragmentsUsed || length[i] == 0)
                    continue;
                var sequence = new StringBuilder();
                var used = new List<INeutralMassSummary>();
                for (int k = i; k >= 0; k = next[k])
                {
                    used.Add(fragments[k]);
                    if (next[k] >= 0)
                        sequence.Append(symbol[k]);
                }
                tags.Add(new Tag(sequence.ToString(), used));
            }
            return tags.OrderByDescending(t => t.SequenceString.Length).Take(MaxTags).ToList();
        }

        private double GetMass(IResidue residue)
        {
            return FragmentMassType == MassType.Monoisotopic ? residue.MonoisotopicMass : residue.AverageMass;
        }
    }

    /// <summary>
    /// Finds the candidates whose sequence holds the tags, forwards or backwards (I and L alike).
    /// </summary>
    public class SequenceTagSearch
    {
        private readonly IEnumerable<Tag> _tags;
        private readonly ICandidateProteoformProvider _candidateProvider;

        public SequenceTagSearch(IEnumerable<Tag> tags, ICandidateProteoformProvider candidateProvider)
        {
            _tags = tags;
            _candidateProvider = candidateProvider;
        }

        /// <summary>
        /// Least score a hit needs.
        /// </summary>
        public double MinimumScore { get; set; }

        /// <summary>
        /// Fewest residues a tag needs to be searched.
        /// </summary>
        public int MinimumTagSize { get; set; }

        /// <summary>
        /// One hit per candidate holding at least one tag, scored by the residues of its matching
        /// tags, best first. The format string puts the residues the tags cover in braces.
        /// </summary>
        public List<SequenceTagHit> Run()
        {
            List<Tag> tags = _tags.Where(t => t.SequenceString.Length >= Math.Max(1, MinimumTagSize)).ToList();
            var hits = new List<SequenceTagHit>();
            foreach (ICandidateProteoformForwardDecoyPair pair in _candidateProvider.GetCandidateProteoforms())
            {
                IChemicalProteoform proteoform = pair.Forward.Proteoform;
                if (proteoform.Sequence == null)
                    continue;
                string sequence = proteoform.Sequence.Replace('I', 'L');
                var covered = new bool[sequence.Length];
                var matching = new List<Tag>();
                foreach (Tag tag in tags)
                {
                    string forward = tag.SequenceString.Replace('I', 'L');
                    string backward = new string(forward.Reverse().ToArray());
                    bool found = false;
                    foreach (string text in new[] { forward, backward })
                    {
                        for (int start = sequence.IndexOf(text, StringComparison.Ordinal); start >= 0;
                            start = sequence.IndexOf(text, start + 1, StringComparison.Ordinal))
                        {
                            found = true;
                            for (int i = start; i < start + text.Length; i++)
                                covered[i] = true;
                        }
                    }
                    if (found)
                        matching.Add(tag);
                }

                double score = matching.Sum(t => t.SequenceString.Length);
                if (matching.Count == 0 || score < MinimumScore)
                    continue;
                var isoform = proteoform.GetIsoforms().FirstOrDefault();
                hits.Add(new SequenceTagHit
                {
                    Description = isoform?.Description,
                    MatchingGeneId = isoform?.Id ?? 0,
                    MatchingSequence = new LegacySequence(PufConverter.CreateResidStringAssumingResidModifications(proteoform),
                        GetFormat(proteoform.Sequence, covered)),
                    MatchingTags = matching,
                    Score = score,
                });
            }
            return hits.OrderByDescending(h => h.Score).ToList();
        }

        private static string GetFormat(string sequence, bool[] covered)
        {
            var result = new StringBuilder();
            for (int i = 0; i < sequence.Length; i++)
            {
                if (covered[i] && (i == 0 || !covered[i - 1]))
                    result.Append('{');
                result.Append(sequence[i]);
                if (covered[i] && (i == sequence.Length - 1 || !covered[i + 1]))
                    result.Append('}');
            }
            return result.ToString();
        }
    }

    /// <summary>
    /// A candidate found by its sequence tags.
    /// </summary>
    public class SequenceTagHit
    {
        public string Description { get; set; }

        public int MatchingGeneId { get; set; }

        public LegacySequence MatchingSequence { get; set; }

        public ICollection<Tag> MatchingTags { get; set; }

        public double Score { get; set; }
    }
}

namespace TopDown.Legacy.Database
{
    /// <summary>
    /// A sequence as PUF results hold it: the RESID string and a format string.
    /// </summary>
    public class LegacySequence
    {
        public LegacySequence(string resid, string format)
        {
            Resid = resid;
            Format = format;
        }

        public string Resid { get; }

        public string Format { get; }
    }
}
