/*
 * Supplies core reference data by passing almost every lookup to a wrapped
 * ICoreInformationProvider and answering a few modification queries itself from the SQLite core
 * database that SQLiteManagerBase opens. Amino acid lookups go to AminoAcidProvider when it is
 * set, and to the wrapped provider otherwise. GetFixedModifications resolves each row's residue
 * through that same choice, so setting the property also changes the residues of fixed
 * modifications. GetFixedModifications and GetModificationsFromDescription are lazy: each opens
 * its own core connection when enumeration starts and releases it when enumeration ends or the
 * enumerator is disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SQLite;
using TopDown;
using TopDown.Biochemistry;
using TopDown.Chemistry;
using TopDown.Database.MySql;
using TopDown.Interfaces;

namespace ProSightPC.Shared
{
    public class SQLiteFixedModCoreInfoProviderWrapper : SQLiteManagerBase, IProSightExtendedCoreInformationProvider
    {
        /// <summary>
        /// Receives every call that this class does not answer from the core database. It is stored
        /// as given, so a null provider only surfaces as an exception at the first delegated call.
        /// </summary>
        private readonly ICoreInformationProvider _coreInformationProvider;

        /// <summary>
        /// The base constructor takes the core database path from
        /// ProSightUtility.GetCoreDatabaseFilePath. The empty folder argument has no effect here
        /// because this class only opens core connections.
        /// </summary>
        public SQLiteFixedModCoreInfoProviderWrapper(ICoreInformationProvider coreInformationProvider)
            : base("")
        {
            _coreInformationProvider = coreInformationProvider;
        }

        public SQLiteFixedModCoreInfoProviderWrapper(ICoreInformationProvider coreInformationProvider, string coreLocationPath)
            : base("", coreLocationPath)
        {
            _coreInformationProvider = coreInformationProvider;
        }

        /// <summary>
        /// A straight pass-through, as are the other modification, ion type, fragmentation,
        /// cleavage rule, mass and element members. Only the two amino acid methods and the members
        /// from GetFixedModifications onward do anything else.
        /// </summary>
        public IModification GetModification(string modificationSetId, int id)
        {
            return _coreInformationProvider.GetModification(modificationSetId, id);
        }

        public IModification GetModification(IModificationIdentifier modification)
        {
            return _coreInformationProvider.GetModification(modification);
        }

        public IEnumerable<IModification> GetModifications()
        {
            return _coreInformationProvider.GetModifications();
        }

        public IEnumerable<ModificationRole> GetModificationRoles()
        {
            return _coreInformationProvider.GetModificationRoles();
        }

        public IEnumerable<IModification> GetModificationsByRole(ModificationRole role)
        {
            return _coreInformationProvider.GetModificationsByRole(role);
        }

        public IEnumerable<ModificationSet> GetModificationSets()
        {
            return _coreInformationProvider.GetModificationSets();
        }

        public IonType GetIonType(IonPair pair, Terminus terminus)
        {
            return _coreInformationProvider.GetIonType(pair, terminus);
        }

        public IEnumerable<IonType> GetIonTypes()
        {
            return _coreInformationProvider.GetIonTypes();
        }

        public FragmentationMethod GetFragmentationMethod(string id)
        {
            return _coreInformationProvider.GetFragmentationMethod(id);
        }

        public IEnumerable<FragmentationMethod> GetFragmentationMethods()
        {
            return _coreInformationProvider.GetFragmentationMethods();
        }

        public IEnumerable<IonType> GetIonTypesByFragmentationMethodId(string fragmentationMethodId)
        {
            return _coreInformationProvider.GetIonTypesByFragmentationMethodId(fragmentationMethodId);
        }

        public IEnumerable<TopDown.Digestion.CleavageRule> GetCleavageRules()
        {
            return _coreInformationProvider.GetCleavageRules();
        }

        public double GetWaterMass(MassType massType)
        {
            return _coreInformationProvider.GetWaterMass(massType);
        }

        public double GetHydrogenMass(MassType massType)
        {
            return _coreInformationProvider.GetHydrogenMass(massType);
        }

        public double GetProtonMass()
        {
            return _coreInformationProvider.GetProtonMass();
        }

        public double GetElectronMass()
        {
            return _coreInformationProvider.GetElectronMass();
        }

        public double GetNeutronMass()
        {
            return _coreInformationProvider.GetNeutronMass();
        }

        public double GetIsotopeDifferenceMass()
        {
            return _coreInformationProvider.GetIsotopeDifferenceMass();
        }

        /// <summary>
        /// The source is chosen on each call, so assigning AminoAcidProvider later takes effect at
        /// once without rebuilding this object.
        /// </summary>
        public IResidue GetAminoAcid(char symbol)
        {
            return AminoAcidProvider == null
                       ? _coreInformationProvider.GetAminoAcid(symbol)
                       : AminoAcidProvider.GetAminoAcid(symbol);
        }

        public IEnumerable<IResidue> GetAminoAcids()
        {
            return AminoAcidProvider == null
                       ? _coreInformationProvider.GetAminoAcids()
                       : AminoAcidProvider.GetAminoAcids();
        }

        public IElement GetElement(int atomicNumber)
        {
            return _coreInformationProvider.GetElement(atomicNumber);
        }

        public IElement GetElement(string symbol)
        {
            return _coreInformationProvider.GetElement(symbol);
        }

        /// <summary>
        /// Null by default, which keeps amino acids coming from the wrapped provider. Assigning a
        /// provider overrides both amino acid methods and the residues attached to fixed
        /// modifications.
        /// </summary>
        public IAminoAcidProvider AminoAcidProvider { get; set; }

        public IEnumerable<IElement> GetElements()
        {
            return _coreInformationProvider.GetElements();
        }

        /// <summary>
        /// Reads every row of fixed_mod_info into a table first, then yields one FixedModification
        /// per row, with simple_desc passed as the XML tag. The connection stays open until the
        /// caller finishes or abandons the enumeration.
        /// </summary>
        public IEnumerable<FixedModification> GetFixedModifications()
        {
            using (SQLiteConnection coreConnection = GetOpenCoreConnection())
            {
                foreach (DataRow row in GetDataTableFromQuery("SELECT id, pretty_name, amino_acid, monoMass, avgMass, simple_desc FROM fixed_mod_info",coreConnection).Rows)
                {
                    int id = Convert.ToInt32(row["id"]);
                    string prettyName = row["pretty_name"].ToString();
                    // When amino_acid is stored as text, Convert.ToChar needs exactly one
                    // character: "C" works, while an empty or two-letter value throws
                    // FormatException.
                    char aminoAcidSymbol = Convert.ToChar(row["amino_acid"]);
                    double monoMass = Convert.ToDouble(row["monoMass"]);
                    double avgMass = Convert.ToDouble(row["avgMass"]);
                    string xmlTag = row["simple_desc"].ToString();
                    IResidue aminoAcid = GetAminoAcid(aminoAcidSymbol);
                    yield return new FixedModification(xmlTag, prettyName, aminoAcid, monoMass, avgMass);
                }
            }
        }

        /// <summary>
        /// Returns RESID modifications whose type description equals the argument exactly. A null
        /// argument is sent as an empty string, which matches only types with an empty description.
        /// Each match is rebuilt through the wrapped provider, so only the set and id columns are
        /// read here.
        /// </summary>
        public IEnumerable<IModificationIdentifier> GetModificationsFromDescription(string ptmTypeDescription)
        {
            const string query = @"select m.ModificationSetId, m.Id
from ModificationType t
inner join Modification m on m.ModificationTypeId = t.Id
where t.Description = @description and m.ModificationSetId = 'RESID';";

            using (var coreConnection = GetOpenCoreConnection())
            using (var command = GetCommand(coreConnection, query, null, new Dictionary<string, object> { { "@description", ptmTypeDescription ?? "" } }))
            using (var adapter = new SQLiteDataAdapter(command))
            {
                var dataTable = new DataTable();
                // Fill loads all matching rows before the first yield, but the command, the
                // adapter and the connection stay undisposed until enumeration ends.
                adapter.Fill(dataTable);
                foreach (DataRow row in dataTable.Rows)
                {
                    int modificationId = Convert.ToInt32(row["Id"]);
                    string modificationSetId = row["ModificationSetId"].ToString();
                    yield return GetModification(modificationSetId, modificationId);
                }
            }
        }

        /// <summary>
        /// Looks up the type description and color for one RESID id and wraps them in a PtmGroup.
        /// An id with no matching row gives a fallback group named "Unknown" with color "888".
        /// </summary>
        public PtmGroup GetPtmGroupForResid(int residId)
        {
            string ptmGroupName = null;
            string ptmGroupColor = null;
            using (SQLiteConnection coreConnection = GetOpenCoreConnection())
            {
                var command = new SQLiteCommand(@"select t.description, t.color from Modification m
inner join ModificationType t on t.id = m.ModificationTypeId
where m.id = @resid and m.ModificationSetId = 'RESID';",coreConnection);
                command.Parameters.AddWithValue("@resid", residId);
                // The command and its reader are disposed before the connection is closed below.
                using (command)
                using (SQLiteDataReader reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // If several rows match, the loop keeps the last one. A NULL description or
                    // color makes the string cast throw InvalidCastException.
                    ptmGroupName = (string)reader["description"];
                    ptmGroupColor = (string)reader["color"];
                }
                coreConnection.Close();
            }
            return ptmGroupName == null ? new PtmGroup("Unknown", "888") : new PtmGroup(ptmGroupName, ptmGroupColor);
        }

        public Tuple<string, string> GetInternalNameDescriptionFromModification(IModificationIdentifier modification)
        {
            // Resolves the identifier through the wrapped provider and pairs the type name with
            // the type description, in that order.
            IModification fullModification = GetModification(modification);
            return Tuple.Create(fullModification.ModificationTypeName, fullModification.ModificationTypeDescription);
        }
    }
}
