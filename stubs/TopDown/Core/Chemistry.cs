// Stand-in for the outside library TopDown, written from its callers in src/.
using TopDown.Interfaces;

namespace TopDown.Chemistry
{
    public class AminoAcid : IResidue
    {
        public AminoAcid(char symbol, double monoisotopicMass, double averageMass)
        {
            Symbol = symbol;
            MonoisotopicMass = monoisotopicMass;
            AverageMass = averageMass;
        }

        public char Symbol { get; }

        public double MonoisotopicMass { get; }

        public double AverageMass { get; }
    }

    public class Element : IElement
    {
        public Element(string symbol, int atomicNumber, double monoisotopicMass, double averageMass)
        {
            Symbol = symbol;
            AtomicNumber = atomicNumber;
            MonoisotopicMass = monoisotopicMass;
            AverageMass = averageMass;
        }

        public string Symbol { get; }

        public int AtomicNumber { get; }

        public double MonoisotopicMass { get; }

        public double AverageMass { get; }
    }
}
