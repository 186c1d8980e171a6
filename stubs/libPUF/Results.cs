// Stand-in for the outside library libPUF, written from its callers in src/.
using System.Collections;
using System.Collections.Generic;

namespace libPUF
{
    /// <summary>
    /// The results of a search: one hit list per intact mass, a colour legend and a warning.
    /// </summary>
    public class Results
    {
        public List<HitList> HitLists { get; } = new List<HitList>();

        public string Legend { get; set; } = "";

        public string Warning { get; set; } = "";

        public bool hasResults
        {
            get { return HitLists.Count > 0; }
        }
    }

    /// <summary>
    /// The hits found for one intact mass.
    /// </summary>
    public class HitList
    {
        public HitList(int intactID)
        {
            IntactID = intactID;
        }

        public int IntactID { get; }

        public List<IHit> Hits { get; } = new List<IHit>();

        public int HitCount
        {
            get { return Hits.Count; }
        }

        public void Add(IHit hit)
        {
            Hits.Add(hit);
        }
    }

    /// <summary>
    /// A hit of any kind.
    /// </summary>
    public interface IHit
    {
        string Description { get; }
    }

    /// <summary>
    /// A hit of a fragment-matching search, with its scores and matching fragments.
    /// </summary>
    public class StandardHit : IHit
    {
        public StandardHit(int id, string description)
        {
            ID = id;
            Description = description;
        }

        public int ID { get; }
        public string Description { get; }
        public int MatchingGeneID { get; set; }
        public int ProteinForm { get; set; }
        public string BasicSeq { get; set; }
        public bool SignalP { get; set; }
        public bool Propep { get; set; }
        public int SequenceLength { get; set; }
        public double TheoreticalMass { get; set; }
        public double MassDifferenceDA { get; set; }
        public double MassDifferencePPM { get; set; }
        public Sequence MatchingSequence { get; set; }
        public Score Score { get; set; }
        public MatchingMassList MatchingFragmentList { get; set; }
    }

    /// <summary>
    /// A hit of a sequence-tag search, with its score and the tags it matched.
    /// </summary>
    public class SequenceTagHit : IHit
    {
        public SequenceTagHit(int id, string description)
        {
            ID = id;
            Description = description;
        }

        public int ID { get; }
        public string Description { get; }
        public double MatchingGeneID { get; set; }
        public double Score { get; set; }
        public Sequence MatchingSequence { get; set; }
        public ArrayList MatchingTags { get; set; }
    }

    /// <summary>
    /// Named scores of a hit; a name not set answers double.NaN.
    /// </summary>
    public class Score
    {
        private readonly Dictionary<string, double> _values = new Dictionary<string, double>();

        public double this[string name]
        {
            get
            {
                double value;
                return _values.TryGetValue(name, out value) ? value : double.NaN;
            }
            set { _values[name] = value; }
        }

        public IEnumerable<string> Keys
        {
            get { return _values.Keys; }
        }
    }

    /// <summary>
    /// The theoretical fragments a hit matched, with the number of ions in all and per ion type
    /// (Attributes, keyed "B-Ions", "Zdot-Ions" ...).
    /// </summary>
    public class MatchingMassList : IEnumerable
    {
        private readonly List<MatchingMass> _masses = new List<MatchingMass>();

        public int TotalIons { get; set; }

        public Dictionary<string, int> Attributes { get; } = new Dictionary<string, int>();

        /// <summary>
        /// Makes sure the ion type has a count in Attributes (0 to start) when counted is true.
        /// </summary>
        public void InitIonsTypeHash(string ionType, bool counted)
        {
            if (counted && !Attributes.ContainsKey(ionType + "-Ions"))
            {
                Attributes.Add(ionType + "-Ions", 0);
            }
        }

        /// <summary>
        /// Adds a fragment; the caller keeps the counts.
        /// </summary>
        public void Add(MatchingMass matchingMass)
        {
            _masses.Add(matchingMass);
        }

        /// <summary>
        /// Adds a fragment of the given ion type ("B", "Zdot" ...) and counts it.
        /// </summary>
        public void Add(MatchingMass matchingMass, string ionType)
        {
            _masses.Add(matchingMass);
            TotalIons++;
            int count;
            Attributes.TryGetValue(ionType + "-Ions", out count);
            Attributes[ionType + "-Ions"] = count + 1;
        }

        public IEnumerator GetEnumerator()
        {
            return _masses.GetEnumerator();
        }
    }

    /// <summary>
    /// A theoretical fragment, such as "B12", and the observed masses that matched it.
    /// </summary>
    public class MatchingMass
    {
        public MatchingMass()
        {
        }

        public MatchingMass(string name, double theoreticalMass)
        {
            Name = name;
            TheoreticalMass = theoreticalMass;
        }

        public string Name { get; set; }

        public double TheoreticalMass { get; set; }

        public List<Match> Matches { get; } = new List<Match>();
    }

    /// <summary>
    /// An observed fragment (by id) matching a theoretical one, and the mass difference.
    /// </summary>
    public class Match
    {
        public Match()
        {
        }

        public Match(int id, double massDifferenceDA, double massDifferencePPM)
        {
            ID = id;
            MassDifferenceDA = massDifferenceDA;
            MassDifferencePPM = massDifferencePPM;
        }

        public int ID { get; set; }

        public double MassDifferenceDA { get; set; }

        public double MassDifferencePPM { get; set; }

        public bool DeltaM { get; set; }
    }

    /// <summary>
    /// A sequence tag and the fragments (1-based, space separated) it was read from.
    /// </summary>
    public class Tag
    {
        public string TagName { get; set; }

        public string FragmentsUsed { get; set; }
    }

    public class TagList : IEnumerable<Tag>
    {
        private readonly List<Tag> _tags = new List<Tag>();

        public void Add(Tag tag)
        {
            _tags.Add(tag);
        }

        public IEnumerator<Tag> GetEnumerator()
        {
            return _tags.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _tags.GetEnumerator();
        }
    }
}
