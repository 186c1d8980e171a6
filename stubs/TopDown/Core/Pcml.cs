// Stand-in for the outside library TopDown, written from its callers in src/.
// The PCML document classes, with just the members PcmlGenerator fills, for XmlSerializer.
using System.Xml.Serialization;

namespace TopDown.IO.Pcml
{
    [XmlRoot("pcsDataSet")]
    public class pcsDataSet10
    {
        [XmlAttribute]
        public int version { get; set; }

        public pcsDataSetMetadata metadata { get; set; }

        [XmlArrayItem("experiment")]
        public pcsDataSetExperiment[] experimentList { get; set; }
    }

    public class pcsDataSetMetadata
    {
        public pcsDataSetMetadataContact contact { get; set; }

        public pcsDataSetMetadataInstrument instrument { get; set; }

        public pcsDataSetMetadataSampleProcessing sampleProcessing { get; set; }

        [XmlArrayItem("modificationSource")]
        public pcsDataSetMetadataModificationSource[] modificationSourceList { get; set; }
    }

    public class pcsDataSetMetadataContact
    {
    }

    public class pcsDataSetMetadataInstrument
    {
        public string manufacturer { get; set; }

        public string model { get; set; }

        public toleranceType precursorTolerance { get; set; }

        public toleranceType fragmentTolerance { get; set; }

        public toleranceType constantcalibrationOffset { get; set; }
    }

    public class toleranceType
    {
        [XmlAttribute]
        public double value { get; set; }

        [XmlAttribute]
        public toleranceTypeType type { get; set; }
    }

    public enum toleranceTypeType
    {
        AMU,
        PPM
    }

    public enum massType
    {
        monoisotopic,
        average
    }

    public class pcsDataSetMetadataSampleProcessing
    {
        [XmlArrayItem("fixedModification")]
        public pcsDataSetMetadataSampleProcessingFixedModification[] fixedModificationList { get; set; }
    }

    public class pcsDataSetMetadataSampleProcessingFixedModification
    {
    }

    public class pcsDataSetMetadataModificationSource
    {
        [XmlAttribute]
        public string id { get; set; }

        [XmlAttribute]
        public string url { get; set; }
    }

    public class pcsDataSetExperiment
    {
        [XmlAttribute]
        public int id { get; set; }

        public pcsDataSetExperimentHypothesis hypothesis { get; set; }

        public pcsDataSetExperimentObservations observations { get; set; }
    }

    public class pcsDataSetExperimentHypothesis
    {
        public pcsDataSetExperimentHypothesisSequence sequence { get; set; }

        [XmlArrayItem("modification")]
        public pcsDataSetExperimentHypothesisModification[] modificationList { get; set; }

        [XmlArrayItem("customModification")]
        public pcsDataSetExperimentHypothesisCustomModification[] customModificationList { get; set; }
    }

    public class pcsDataSetExperimentHypothesisSequence
    {
        [XmlAttribute]
        public string UniProtID { get; set; }

        [XmlAttribute]
        public string name { get; set; }

        [XmlText]
        public string Value { get; set; }
    }

    public class pcsDataSetExperimentHypothesisModification
    {
        [XmlAttribute]
        public string modificationSourceID { get; set; }

        [XmlAttribute]
        public int modificationID { get; set; }

        [XmlAttribute]
        public int locationIndex { get; set; }
    }

    public class pcsDataSetExperimentHypothesisCustomModification
    {
        [XmlAttribute]
        public double mass { get; set; }

        [XmlAttribute]
        public int locationIndex { get; set; }
    }

    public class pcsDataSetExperimentObservations
    {
        public pcsDataSetExperimentObservationsPrecursor precursor { get; set; }

        public pcsDataSetExperimentObservationsFragmentList fragmentList { get; set; }
    }

    public class pcsDataSetExperimentObservationsPrecursor
    {
        [XmlAttribute]
        public double mass { get; set; }

        [XmlAttribute]
        public massType type { get; set; }

        [XmlAttribute]
        public int charge { get; set; }
    }

    public class pcsDataSetExperimentObservationsFragmentList
    {
        [XmlAttribute]
        public string fragmentationMethod { get; set; }

        [XmlAttribute]
        public massType type { get; set; }

        [XmlAttribute]
        public int charge { get; set; }

        [XmlAttribute]
        public pcsDataSetExperimentObservationsFragmentListIntensityScale intensityScale { get; set; }

        [XmlElement("fragment")]
        public pcsDataSetExperimentObservationsFragmentListFragment[] fragment { get; set; }
    }

    public enum pcsDataSetExperimentObservationsFragmentListIntensityScale
    {
        Percentage
    }

    public class pcsDataSetExperimentObservationsFragmentListFragment
    {
        [XmlAttribute]
        public uint id { get; set; }

        [XmlAttribute]
        public double mass { get; set; }

        [XmlAttribute]
        public double intensity { get; set; }
    }
}
