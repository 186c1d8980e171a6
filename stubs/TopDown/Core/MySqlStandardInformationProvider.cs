// Stand-in for the outside library TopDown, written from its callers in src/.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using MySql.Data.MySqlClient;
using TopDown.Biochemistry;
using TopDown.Chemistry;
using TopDown.Database.MySql;
using TopDown.Digestion;
using TopDown.Interfaces;

namespace TopDown.Database.MySql
{
    /// <summary>
    /// A PTM group: the description and display colour of a modification type.
    /// </summary>
    public class PtmGroup
    {
        public PtmGroup(string name, string color)
        {
            Name = name;
            Color = color;
        }

        public string Name { get; }

        public string Color { get; }

        public override bool Equals(object obj)
        {
            return obj is PtmGroup other && other.Name == Name && other.Color == Color;
        }

        public override int GetHashCode()
        {
            return (Name ?? "").GetHashCode() ^ (Color ?? "").GetHashCode();
        }
    }
}

namespace TopDown
{
    /// <summary>
    /// Core information: modifications, their types (PTM groups) and fixed modifications read from
    /// the MariaDB database DB_index; residues, elements, ion types, fragmentation methods and
    /// cleavage rules are reference data held here. The database is read by FillAllArrays, or on the
    /// first call that needs it.
    /// </summary>
    public class MySqlStandardInformationProvider : ICoreInformationProvider
    {
        private static readonly Element[] Elements =
        {
            new Element("H", 1, 1.00782503207, 1.00794),
            new Element("C", 6, 12.0, 12.0107),
            new Element("N", 7, 14.0030740048, 14.0067),
            new Element("O", 8, 15.99491461956, 15.9994),
            new Element("P", 15, 30.97376163, 30.973762),
            new Element("S", 16, 31.97207100, 32.065)
        };

        /// <summary>
        /// The standard residues, from their compositions as counts of C, H, N, O, S.
        /// </summary>
        private static readonly AminoAcid[] AminoAcids =
        {
            CreateAminoAcid('A', 3, 5, 1, 1, 0), CreateAminoAcid('R', 6, 12, 4, 1, 0),
            CreateAminoAcid('N', 4, 6, 2, 2, 0), CreateAminoAcid('D', 4, 5, 1, 3, 0),
            CreateAminoAcid('C', 3, 5, 1, 1, 1), CreateAminoAcid('E', 5, 7, 1, 3, 0),
            CreateAminoAcid('Q', 5, 8, 2, 2, 0), CreateAminoAcid('G', 2, 3, 1, 1, 0),
            CreateAminoAcid('H', 6, 7, 3, 1, 0), CreateAminoAcid('I', 6, 11, 1, 1, 0),
            CreateAminoAcid('L', 6, 11, 1, 1, 0), CreateAminoAcid('K', 6, 12, 2, 1, 0),
            CreateAminoAcid('M', 5, 9, 1, 1, 1), CreateAminoAcid('F', 9, 9, 1, 1, 0),
            CreateAminoAcid('P', 5, 7, 1, 1, 0), CreateAminoAcid('S', 3, 5, 1, 2, 0),
            CreateAminoAcid('T', 4, 7, 1, 2, 0), CreateAminoAcid('W', 11, 10, 2, 1, 0),
            CreateAminoAcid('Y', 9, 9, 1, 2, 0), CreateAminoAcid('V', 5, 9, 1, 1, 0)
        };

        /// <summary>
        /// Mass shifts from the residue sum to the neutral fragment, as counts of C, H, N, O:
        /// a = -CO, b = 0, c = +NH3, x = +CO2, y = +H2O, z• = +O -N.
        /// </summary>
        private static readonly IonType[] IonTypes =
        {
            CreateIonType('A', IonPair.R, Terminus.N, -1, 0, 0, -1),
            CreateIonType('B', IonPair.P, Terminus.N, 0, 0, 0, 0),
            CreateIonType('C', IonPair.Q, Terminus.N, 0, 3, 1, 0),
            CreateIonType('X', IonPair.R, Terminus.C, 1, 0, 0, 2),
            CreateIonType('Y', IonPair.P, Terminus.C, 0, 2, 0, 1),
            CreateIonType('Z', IonPair.Q, Terminus.C, 0, 0, -1, 1)
        };

        /// <summary>
        /// The ion pairs of each method; CZ, ETD2 and CID2 follow the ion pairs libPUF files give
        /// them (CZ, BCYZ, ABCXYZ).
        /// </summary>
        private static readonly FragmentationMethod[] FragmentationMethods =
        {
            new FragmentationMethod("CID", IonPair.P), new FragmentationMethod("HCD", IonPair.P),
            new FragmentationMethod("IRMPD", IonPair.P), new FragmentationMethod("ECD", IonPair.Q),
            new FragmentationMethod("ETD", IonPair.Q), new FragmentationMethod("EThcD", IonPair.P, IonPair.Q),
            new FragmentationMethod("UVPD", IonPair.P, IonPair.Q, IonPair.R), new FragmentationMethod("CZ", IonPair.Q),
            new FragmentationMethod("ETD2", IonPair.P, IonPair.Q), new FragmentationMethod("CID2", IonPair.P, IonPair.Q, IonPair.R)
        };

        private static readonly CleavageRule[] CleavageRules =
        {
            new CleavageRule("Trypsin", "KR", Terminus.C, "P"),
            new CleavageRule("Lys-C", "K", Terminus.C, ""),
            new CleavageRule("Glu-C", "E", Terminus.C, ""),
            new CleavageRule("Asp-N", "D", Terminus.N, "")
        };

        private readonly string _connectionString;
        private Dictionary<Tuple<string, int>, IModification> _modifications;
        private Dictionary<int, PtmGroup> _ptmGroups;
        private List<ModificationRole> _roles;
        private List<FixedModification> _fixedModifications;

        public MySqlStandardInformationProvider(string userName, string password, string serverName)
        {
            _connectionString = new MySqlConnectionStringBuilder
            {
                Server = serverName,
                UserID = userName,
                Password = password,
                Database = "DB_index",
                SslMode = MySqlSslMode.Disabled
            }.ConnectionString;
        }

        /// <summary>
        /// Reads the RESID modifications with their types, the PTM types and the fixed
        /// modifications from DB_index. Fixed modifications take their residues from GetAminoAcid.
        /// </summary>
        public void FillAllArrays()
        {
            DataTable modifications = Query(@"SELECT p.id, p.name, p.monoMass, p.avgMass, t.description, t.color, t.simple_desc
FROM ptm_info p LEFT JOIN ptm_type t ON t.id = p.ptm_type");
            DataTable types = Query("SELECT description, simple_desc FROM ptm_type ORDER BY id");
            DataTable fixedModifications = Query("SELECT pretty_name, amino_acid, monoMass, avgMass, simple_desc FROM fixed_mod_info ORDER BY id");

            _modifications = new Dictionary<Tuple<string, int>, IModification>();
            _ptmGroups = new Dictionary<int, PtmGroup>();
            foreach (DataRow row in modifications.Rows)
            {
                int id = Convert.ToInt32(row["id"]);
                _modifications[Tuple.Create("RESID", id)] = new Modification
                {
                    ModificationSetId = "RESID",
                    ModificationId = id,
                    Name = row["name"].ToString(),
                    MonoisotopicMass = Convert.ToDouble(row["monoMass"]),
                    AverageMass = Convert.ToDouble(row["avgMass"]),
                    ModificationTypeName = row["simple_desc"] as string,
                    ModificationTypeDescription = row["description"] as string
                };
                if (row["description"] is string description)
                {
                    _ptmGroups[id] = new PtmGroup(description, row["color"].ToString());
                }
            }

            _roles = types.Rows.Cast<DataRow>()
                .Select(r => new ModificationRole(r["simple_desc"].ToString(), r["description"].ToString())).ToList();
            _fixedModifications = fixedModifications.Rows.Cast<DataRow>()
                .Select(r => new FixedModification(r["simple_desc"].ToString(), r["pretty_name"].ToString(),
                    GetAminoAcid(Convert.ToChar(r["amino_acid"])), Convert.ToDouble(r["monoMass"]), Convert.ToDouble(r["avgMass"])))
                .ToList();
        }

        public virtual IModification GetModification(string modificationSetId, int id)
        {
            EnsureFilled();
            return _modifications.TryGetValue(Tuple.Create(modificationSetId, id), out IModification modification) ? modification : null;
        }

        public IModification GetModification(IModificationIdentifier modification)
        {
            return GetModification(modification.ModificationSetId, modification.ModificationId);
        }

        public IEnumerable<IModification> GetModifications()
        {
            EnsureFilled();
            return _modifications.Values;
        }

        /// <summary>
        /// The PTM types of DB_index.
        /// </summary>
        public IEnumerable<ModificationRole> GetModificationRoles()
        {
            EnsureFilled();
            return _roles;
        }

        public IEnumerable<IModification> GetModificationsByRole(ModificationRole role)
        {
            return GetModifications().Where(m => m.ModificationTypeName == role.Name);
        }

        public IEnumerable<ModificationSet> GetModificationSets()
        {
            return GetModifications().Select(m => m.ModificationSetId).Distinct().Select(id => new ModificationSet { Id = id });
        }

        public IEnumerable<FixedModification> GetFixedModifications()
        {
            EnsureFilled();
            return _fixedModifications;
        }

        /// <summary>
        /// The RESID modifications whose type has this description.
        /// </summary>
        public IEnumerable<IModificationIdentifier> GetModificationsFromDescription(string typeDescription)
        {
            return GetModifications().Where(m => m.ModificationSetId == "RESID" && m.ModificationTypeDescription == typeDescription).ToList();
        }

        /// <summary>
        /// The internal name and the description of the modification's type.
        /// </summary>
        public Tuple<string, string> GetInternalNameDescriptionFromModification(IModificationIdentifier modification)
        {
            IModification full = GetModification(modification);
            return Tuple.Create(full.ModificationTypeName, full.ModificationTypeDescription);
        }

        /// <summary>
        /// The PTM group of the RESID modification, or null when it has none.
        /// </summary>
        public PtmGroup GetPtmGroupForResid(int residId)
        {
            EnsureFilled();
            return _ptmGroups.TryGetValue(residId, out PtmGroup group) ? group : null;
        }

        public virtual IResidue GetAminoAcid(char symbol)
        {
            return AminoAcids.FirstOrDefault(a => a.Symbol == symbol);
        }

        public virtual IEnumerable<IResidue> GetAminoAcids()
        {
            return AminoAcids;
        }

        public IElement GetElement(int atomicNumber)
        {
            return Elements.FirstOrDefault(e => e.AtomicNumber == atomicNumber);
        }

        public IElement GetElement(string symbol)
        {
            return Elements.FirstOrDefault(e => e.Symbol == symbol);
        }

        public IEnumerable<IElement> GetElements()
        {
            return Elements;
        }

        public IonType GetIonType(IonPair pair, Terminus terminus)
        {
            return IonTypes.FirstOrDefault(t => t.IonPair == pair && t.Terminus == terminus);
        }

        public IEnumerable<IonType> GetIonTypes()
        {
            return IonTypes;
        }

        public FragmentationMethod GetFragmentationMethod(string id)
        {
            return FragmentationMethods.FirstOrDefault(f => f.Id == id);
        }

        public IEnumerable<FragmentationMethod> GetFragmentationMethods()
        {
            return FragmentationMethods;
        }

        /// <summary>
        /// The ion types of the method's ion pairs; none for an unknown method.
        /// </summary>
        public IEnumerable<IonType> GetIonTypesByFragmentationMethodId(string fragmentationMethodId)
        {
            FragmentationMethod method = GetFragmentationMethod(fragmentationMethodId);
            return method == null ? new IonType[0] : IonTypes.Where(t => method.IonPairs.Contains(t.IonPair)).ToArray();
        }

        public IEnumerable<CleavageRule> GetCleavageRules()
        {
            return CleavageRules;
        }

        public double GetWaterMass(MassType massType)
        {
            return 2 * GetHydrogenMass(massType) + Mass("O", massType);
        }

        public double GetHydrogenMass(MassType massType)
        {
            return Mass("H", massType);
        }

        public double GetProtonMass()
        {
            return 1.00727646688;
        }

        public double GetElectronMass()
        {
            return 0.00054857990946;
        }

        public double GetNeutronMass()
        {
            return 1.00866491588;
        }

        /// <summary>
        /// The mass difference between 13C and 12C.
        /// </summary>
        public double GetIsotopeDifferenceMass()
        {
            return 1.0033548378;
        }

        private static double Mass(string element, MassType massType)
        {
            Element e = Elements.First(x => x.Symbol == element);
            return massType == MassType.Monoisotopic ? e.MonoisotopicMass : e.AverageMass;
        }

        private static double Mass(MassType massType, int c, int h, int n, int o, int s)
        {
            return c * Mass("C", massType) + h * Mass("H", massType) + n * Mass("N", massType) + o * Mass("O", massType) + s * Mass("S", massType);
        }

        private static AminoAcid CreateAminoAcid(char symbol, int c, int h, int n, int o, int s)
        {
            return new AminoAcid(symbol, Mass(MassType.Monoisotopic, c, h, n, o, s), Mass(MassType.Average, c, h, n, o, s));
        }

        private static IonType CreateIonType(char symbol, IonPair pair, Terminus terminus, int c, int h, int n, int o)
        {
            return new IonType(symbol, pair, terminus, Mass(MassType.Monoisotopic, c, h, n, o, 0), Mass(MassType.Average, c, h, n, o, 0));
        }

        private void EnsureFilled()
        {
            if (_modifications == null)
            {
                FillAllArrays();
            }
        }

        private DataTable Query(string sql)
        {
            using (var adapter = new MySqlDataAdapter(sql, _connectionString))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }
    }
}
