// Stand-in for the outside library libPUF, written from its callers in src/.
using System.Collections.Generic;

namespace libPUF
{
    /// <summary>
    /// One MS/MS experiment: its source, instrument data and the searches run on it.
    /// </summary>
    public class Experiment
    {
        public Experiment()
        {
        }

        public Experiment(uint id, string comment)
        {
            ID = id;
            Comment = comment;
        }

        public long ID { get; set; }

        public string Source { get; set; }

        public string Comment { get; set; }

        public InstrumentData InstrumentData { get; set; } = new InstrumentData();

        public List<Search> Searches { get; } = new List<Search>();

        /// <summary>
        /// The intact masses of the instrument data.
        /// </summary>
        public List<MassNode> Intacts
        {
            get { return InstrumentData.Intacts; }
        }

        /// <summary>
        /// The fragment masses of the instrument data.
        /// </summary>
        public List<MassNode> Fragments
        {
            get { return InstrumentData.Fragments; }
        }
    }

    /// <summary>
    /// Fragmentation method, ion pair and the observed intact and fragment masses.
    /// </summary>
    public class InstrumentData
    {
        public FragmentationMethod FragmentationMethod { get; set; }

        public IonPair IonPair { get; set; } = new IonPair();

        public List<MassNode> Intacts { get; } = new List<MassNode>();

        public List<MassNode> Fragments { get; } = new List<MassNode>();

        /// <summary>
        /// Adds an intact mass, numbering it from 1 in order of addition.
        /// </summary>
        public void addIntact(MassNode massNode)
        {
            massNode.ID = Intacts.Count + 1;
            Intacts.Add(massNode);
        }

        /// <summary>
        /// Adds a fragment mass, numbering it from 1 in order of addition.
        /// </summary>
        public void addFragment(MassNode massNode)
        {
            massNode.ID = Fragments.Count + 1;
            Fragments.Add(massNode);
        }
    }

    /// <summary>
    /// The ion types looked for, named by their letters, such as "BY" or "CZ".
    /// </summary>
    public class IonPair
    {
        public IonPair()
        {
        }

        public IonPair(string name)
        {
            Name = name;
        }

        public string Name { get; set; }
    }

    /// <summary>
    /// One observed mass with its m/z values and intensity.
    /// </summary>
    public class MassNode
    {
        public MassNode()
        {
        }

        public MassNode(double monoisotopicMZ, double averageMZ, double monoisotopicMass, double averageMass, double intensity)
        {
            MonoisotopicMZ = monoisotopicMZ;
            AverageMZ = averageMZ;
            MonoisotopicMass = monoisotopicMass;
            AverageMass = averageMass;
            Intensity = intensity;
        }

        public int ID { get; set; }

        public double MonoisotopicMZ { get; set; }

        public double AverageMZ { get; set; }

        public double MonoisotopicMass { get; set; }

        public double AverageMass { get; set; }

        public double Intensity { get; set; }
    }
}
