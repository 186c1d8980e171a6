// Stand-in for the outside library TopDown, written from its callers in src/.
using System.Collections.Generic;
using System.Linq;

namespace TopDown.InstrumentData
{
    /// <summary>
    /// One thing to identify: its spectra, and the precursor (MS1) and fragment (MS2 and up)
    /// neutral masses seen in them.
    /// </summary>
    public class Target
    {
        private readonly List<Spectrum> _spectra = new List<Spectrum>();

        public int Id { get; set; }

        public string Comment { get; set; }

        public List<INeutralMassSummary> Precursors { get; } = new List<INeutralMassSummary>();

        public List<INeutralMassSummary> Fragments { get; } = new List<INeutralMassSummary>();

        /// <summary>
        /// Adds the mass as seen in the spectrum: a precursor for level 1, else a fragment.
        /// </summary>
        public void CreateAndAddMapping(Spectrum spectrum, INeutralMassSummary neutralMass)
        {
            if (!_spectra.Contains(spectrum))
                _spectra.Add(spectrum);
            (spectrum.MsLevel == 1 ? Precursors : Fragments).Add(neutralMass);
        }

        public IEnumerable<Spectrum> GetSpectraByLevel(int msLevel)
        {
            return _spectra.Where(s => s.MsLevel == msLevel);
        }
    }

    /// <summary>
    /// A spectrum of an MS level; fragment spectra name their fragmentation method ("CID", "ECD" ...).
    /// </summary>
    public class Spectrum
    {
        public Spectrum(int msLevel)
        {
            MsLevel = msLevel;
        }

        public int MsLevel { get; }

        public string FragmentationMethodId { get; set; }
    }

    /// <summary>
    /// The spectrum a charge state was observed in.
    /// </summary>
    public class SpectrumSummary
    {
    }

    /// <summary>
    /// A neutral mass as searches read it.
    /// </summary>
    public interface INeutralMassSummary
    {
        int Id { get; }

        double Mass { get; }

        MassType MassType { get; }
    }

    /// <summary>
    /// A neutral (deconvolved) mass with the charge states it was seen as.
    /// </summary>
    public class NeutralMass : INeutralMassSummary
    {
        public int Id { get; set; }

        public double Mass { get; set; }

        public MassType MassType { get; set; }

        public double Intensity { get; set; }

        public List<ChargeStateObservation> ChargeStateObservations { get; } = new List<ChargeStateObservation>();

        public ChargeStateObservation CreateAndAddChargeStateObservation(SpectrumSummary spectrum)
        {
            var result = new ChargeStateObservation(spectrum);
            ChargeStateObservations.Add(result);
            return result;
        }
    }

    /// <summary>
    /// One charge state of a neutral mass in a spectrum: its m/z and intensity.
    /// </summary>
    public class ChargeStateObservation
    {
        public ChargeStateObservation(SpectrumSummary spectrum)
        {
            Spectrum = spectrum;
        }

        public SpectrumSummary Spectrum { get; }

        public double Mz { get; set; }

        public double Intensity { get; set; }
    }
}
