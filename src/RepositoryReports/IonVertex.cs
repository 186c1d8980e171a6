using System;
using System.Collections.Generic;

namespace RepositoryReports
{
    /// <summary>
    /// A class representing the data for a single ion.
    /// </summary>
    public sealed class IonVertex
    {
        /// <summary>
        /// The IonType of this ion.
        /// </summary>
        private IonType type;
        /// <summary>
        /// The IonType of this ion.
        /// </summary>
        public IonType Type { get { return type; } }

        /// <summary>
        /// The ion name.
        /// </summary>
        private string name;
        /// <summary>
        /// The ion name.
        /// </summary>
        public string Name { get { return name; } }

        /// <summary>
        /// The ion mass.
        /// </summary>
        private double mass;
        /// <summary>
        /// The ion mass.
        /// </summary>
        public double Mass { get { return mass; } }

        /// <summary>
        /// The list of hits that this ion is present in.
        /// </summary>
        private List<long> hits;
        /// <summary>
        /// The list of hits that this ion is present in.
        /// </summary>
        public List<long> Hits { get { return hits; } }

        /// <summary>
        /// Default constructor.
        /// </summary>
        public IonVertex()
        {
            // Mass 0 and an empty name are placeholders; this constructor does not check the type
            // against a graph.
            this.type = IonType.BIon;
            this.name = "";
            this.mass = 0;
            this.hits = new List<long>();
        }

        /// <summary>
        /// Constructor with type, name, mass, and no hits.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="mass"></param>
        public IonVertex(IonType type, string name, double mass)
        {
            this.type = type;
            this.name = name;
            this.mass = mass;
            this.hits = new List<long>();
        }

        /// <summary>
        /// Constructor with type, name, mass, and a single hit in this ion.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="mass"></param>
        /// <param name="hit"></param>
        public IonVertex(IonType type, string name, double mass, long hit)
        {
            this.type = type;
            this.name = name;
            this.mass = mass;
            this.hits = new List<long>();
            this.hits.Add(hit);
        }

        /// <summary>
        /// Constructor with type, name, mass, and the original list of hits this ion is present in.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="mass"></param>
        /// <param name="hits"></param>
        public IonVertex(IonType type, string name, double mass, List<long> hits)
        {
            this.type = type;
            this.name = name;
            this.mass = mass;
            // Keeps the caller's list rather than copying it, so later AddHit calls change that
            // list too.
            this.hits = hits;
        }

        /// <summary>
        /// Add a new hit to this ion's set of hits it's present in.
        /// </summary>
        /// <param name="hit"></param>
        public void AddHit(long hit)
        {
            this.hits.Add(hit);
        }

        /// <summary>
        /// Add more than one new hit to this ion's set of hits it's 
        /// present in.
        /// </summary>
        /// <param name="hits"></param>
        public void AddHits(IEnumerable<long> hits)
        {
            // Duplicate hit IDs are not removed; each repeat later counts as another shared ion.
            this.hits.AddRange(hits);
        }
    }
}
