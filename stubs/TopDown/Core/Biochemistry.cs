// Stand-in for the outside library TopDown, written from its callers in src/.
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TopDown.Chemistry;
using TopDown.Database;
using TopDown.Interfaces;
using TopDown.IO;

namespace TopDown.Biochemistry
{
    /// <summary>
    /// Names a modification by its set (for example "RESID") and its id within that set.
    /// </summary>
    public interface IModificationIdentifier
    {
        string ModificationSetId { get; }

        int ModificationId { get; }
    }

    public class ModificationIdentifier : IModificationIdentifier
    {
        public ModificationIdentifier(string modificationSetId, int modificationId)
        {
            ModificationSetId = modificationSetId;
            ModificationId = modificationId;
        }

        public string ModificationSetId { get; }

        public int ModificationId { get; }
    }

    public enum ModificationSource
    {
        Resid,
        PsiMod,
        UnImod
    }

    public class ModificationSet
    {
        public string Id { get; set; }

        public string ModificationUrl { get; set; }
    }

    /// <summary>
    /// A kind of modification (PTM type): internal name and description.
    /// </summary>
    public class ModificationRole
    {
        public ModificationRole(string name, string description)
        {
            Name = name;
            Description = description;
        }

        public string Name { get; }

        public string Description { get; }
    }

    public class Modification : IModification
    {
        public string ModificationSetId { get; set; }

        public int ModificationId { get; set; }

        public string Name { get; set; }

        public string ModificationTypeName { get; set; }

        public string ModificationTypeDescription { get; set; }

        public double MonoisotopicMass { get; set; }

        public double AverageMass { get; set; }

        /// <summary>
        /// A modification of the set from a PSI-MOD term: its id, name and mass differences.
        /// </summary>
        public static Modification CreateFromPsiModTerm(ModificationSet modificationSet, PsiModTerm term)
        {
            return new Modification
            {
                ModificationSetId = modificationSet.Id,
                ModificationId = term.Id,
                Name = term.Name,
                MonoisotopicMass = term.DiffMono,
                AverageMass = term.DiffAvg
            };
        }
    }

    /// <summary>
    /// A modification applied to every residue of one kind. Id is its short tag, Name its display name.
    /// </summary>
    public class FixedModification
    {
        public FixedModification(string id, string name, IResidue target, double monoisotopicMass, double averageMass)
        {
            Id = id;
            Name = name;
            Target = target;
            MonoisotopicMass = monoisotopicMass;
            AverageMass = averageMass;
        }

        public string Id { get; }

        public string Name { get; }

        public IResidue Target { get; }

        public double MonoisotopicMass { get; }

        public double AverageMass { get; }
    }

    /// <summary>
    /// The residues of another provider, each with the masses of its fixed modifications added.
    /// </summary>
    public class FixedModAminoAcidProvider : IAminoAcidProvider
    {
        private readonly List<FixedModification> _fixedModifications;
        private readonly Dictionary<char, IResidue> _residues;

        public FixedModAminoAcidProvider(IEnumerable<FixedModification> fixedModifications, IAminoAcidProvider aminoAcidProvider)
        {
            _fixedModifications = fixedModifications.ToList();
            _residues = aminoAcidProvider.GetAminoAcids().ToDictionary(r => r.Symbol, r =>
            {
                var mods = _fixedModifications.Where(f => f.Target.Symbol == r.Symbol).ToList();
                return mods.Count == 0 ? r : new AminoAcid(r.Symbol,
                    r.MonoisotopicMass + mods.Sum(f => f.MonoisotopicMass), r.AverageMass + mods.Sum(f => f.AverageMass));
            });
        }

        public IEnumerable<FixedModification> GetFixedModifications()
        {
            return _fixedModifications;
        }

        public IResidue GetAminoAcid(char symbol)
        {
            return _residues.TryGetValue(symbol, out IResidue residue) ? residue : null;
        }

        public IEnumerable<IResidue> GetAminoAcids()
        {
            return _residues.Values;
        }
    }

    /// <summary>
    /// A residue carrying a catalogued modification.
    /// </summary>
    public class ModifiedAminoAcid : IResidue
    {
        private readonly IResidue _residue;

        public ModifiedAminoAcid(IResidue residue, IModification modification)
        {
            _residue = residue;
            Modification = modification;
        }

        public IModification Modification { get; }

        public char Symbol => _residue.Symbol;

        public double MonoisotopicMass => _residue.MonoisotopicMass + Modification.MonoisotopicMass;

        public double AverageMass => _residue.AverageMass + Modification.AverageMass;
    }

    /// <summary>
    /// A residue carrying an uncatalogued mass shift.
    /// </summary>
    public class CustomModifiedAminoAcid : IResidue
    {
        private readonly IResidue _residue;
        private readonly MassPair _shift;

        public CustomModifiedAminoAcid(IResidue residue, MassPair shift)
        {
            _residue = residue;
            _shift = shift;
        }

        public char Symbol => _residue.Symbol;

        public double MonoisotopicMass => _residue.MonoisotopicMass + _shift.MonoisotopicMass;

        public double AverageMass => _residue.AverageMass + _shift.AverageMass;

        /// <summary>
        /// The mass of the residue without the shift.
        /// </summary>
        public double GetBaseMass(MassType massType)
        {
            return massType == MassType.Monoisotopic ? _residue.MonoisotopicMass : _residue.AverageMass;
        }
    }

    public class IndexedModification : IIndexedModification
    {
        public IndexedModification(int index, IModification modification)
        {
            Index = index;
            Modification = modification;
        }

        public int Index { get; }

        public IModification Modification { get; }

        public string ModificationSetId => Modification.ModificationSetId;

        public int ModificationId => Modification.ModificationId;
    }

    /// <summary>
    /// A proteoform as residue letters, catalogued modifications and uncatalogued mass shifts by
    /// residue index, with its masses.
    /// </summary>
    public class ChemicalProteoform : IChemicalProteoform
    {
        private readonly List<ProteinIsoform> _isoforms = new List<ProteinIsoform>();
        private readonly MassPair _mass;

        public ChemicalProteoform(int id, string sequence, IList<IndexedModification> modifications,
            IDictionary<int, MassPair> customModifications, MassPair mass)
        {
            Id = id;
            Sequence = sequence;
            IndexedModifications = modifications;
            CustomModifications = customModifications;
            _mass = mass;
        }

        public int Id { get; }

        public string Sequence { get; set; }

        public IList<IndexedModification> IndexedModifications { get; }

        public IDictionary<int, MassPair> CustomModifications { get; }

        public IEnumerable<IIndexedModification> Modifications => IndexedModifications;

        public double GetMass(MassType massType)
        {
            return massType == MassType.Monoisotopic ? _mass.MonoisotopicMass : _mass.AverageMass;
        }

        public IEnumerable<ProteinIsoform> GetIsoforms()
        {
            return _isoforms;
        }

        /// <summary>
        /// Also sets whether the proteoform holds the isoform's N and C termini; an isoform without
        /// sequence, or one the proteoform is not found in, holds neither.
        /// </summary>
        public void AddIsoform(ProteinIsoform isoform, int? startIndex = null)
        {
            string isoformResidues = isoform.Sequence == null ? null : Regex.Replace(isoform.Sequence, @"\(\d+\)|\[[^\]]*\]", "");
            int start = startIndex ?? (isoformResidues == null || Sequence == null ? -1 : isoformResidues.IndexOf(Sequence, System.StringComparison.Ordinal));
            isoform.ContainsNTerminus = start == 0;
            isoform.ContainsCTerminus = start >= 0 && isoformResidues != null && Sequence != null
                && start + Sequence.Length == isoformResidues.Length;
            _isoforms.Add(isoform);
        }
    }
}
