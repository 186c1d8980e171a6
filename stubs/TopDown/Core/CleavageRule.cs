// Stand-in for the outside library TopDown, written from its callers in src/.
namespace TopDown.Digestion
{
    /// <summary>
    /// Where a protease cuts: on the given side (C: after, N: before) of any of the residues,
    /// unless the neighbour on the other side of the cut is one of the blocking residues.
    /// </summary>
    public class CleavageRule
    {
        public CleavageRule(string name, string residues, Terminus side, string blockingResidues)
        {
            Name = name;
            Residues = residues;
            Side = side;
            BlockingResidues = blockingResidues;
        }

        public string Name { get; }

        public string Residues { get; }

        public Terminus Side { get; }

        public string BlockingResidues { get; }
    }
}
