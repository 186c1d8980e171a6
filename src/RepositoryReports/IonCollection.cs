using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Specialized;
using QuikGraph.Algorithms;
using QuikGraph;

namespace RepositoryReports
{
    /// <summary>
    /// A class containing ions of all different types, and also lists the edges that represent the possible matchings between ions.
    /// </summary>
    public sealed class IonCollection
    {
        /// <summary>
        /// The dictionary of A ions to their name,mass keys.
        /// </summary>
        private OrderedDictionary aIons;
        
        /// <summary>
        /// The dictionary of X ions to their name,mass keys.
        /// </summary>
        private OrderedDictionary xIons;

        /// <summary>
        /// The dictionary of B ions to their name,mass keys.
        /// </summary>
        private OrderedDictionary bIons;

        /// <summary>
        /// The dictionary of Y ions to their name,mass keys.
        /// </summary>
        private OrderedDictionary yIons;

        /// <summary>
        /// The dictionary of C ions to their name,mass keys.
        /// </summary>
        private OrderedDictionary cIons;


        /// <summary>
        /// The dictionary of Z ions to their name,mass keys.
        /// </summary>
        private OrderedDictionary zIons;


        /// <summary>
        /// The graph showing all A ions that can match with each other based on mass.
        /// </summary>
        private UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>> aGraph;

        /// <summary>
        /// The graph showing all X ions that can match with each other based on mass.
        /// </summary>
        private UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>> xGraph;
        
        /// <summary>
        /// The graph showing all B ions that can match with each other based on mass.
        /// </summary>
        private UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>> bGraph;

        /// <summary>
        /// The graph showing all Y ions that can match with each other based on mass.
        /// </summary>
        private UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>> yGraph;
        
        /// <summary>
        /// The graph showing all C ions that can match with each other based on mass.
        /// </summary>
        private UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>> cGraph;

        /// <summary>
        /// The graph showing all Z ions that can match with each other based on mass.
        /// </summary>
        private UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>> zGraph;

        /// <summary>
        /// Creates a new IonCollection.
        /// </summary>
        public IonCollection()
        {
            this.aIons = new OrderedDictionary();
            this.xIons = new OrderedDictionary();
            this.bIons = new OrderedDictionary();
            this.yIons = new OrderedDictionary();
            this.cIons = new OrderedDictionary();
            this.zIons = new OrderedDictionary();

            this.aGraph = new UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>>();
            this.xGraph = new UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>>();
            this.bGraph = new UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>>();
            this.yGraph = new UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>>();
            this.cGraph = new UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>>();
            this.zGraph = new UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>>();
        }

        /// <summary>
        /// Get an enumerator over all the B/Y/C/Z ions.
        /// </summary>
        /// <returns>An enumerator over all the B/Y/C/Z ions.</returns>
        public IEnumerable<IonVertex> GetIons()
        {
            foreach (IonVertex vert in this.bIons.Values)
            {
                yield return vert;
            }

            foreach (IonVertex vert in this.yIons.Values)
            {
                yield return vert;
            }

            foreach (IonVertex vert in this.cIons.Values)
            {
                yield return vert;
            }

            foreach (IonVertex vert in this.zIons.Values)
            {
                yield return vert;
            }
        }

        /// <summary>
        /// Informs the IonCollection of a new IonVertex, as well as of a hit this ion is present in.
        /// Adds it in its properly sorted place in the IonCollection. However, this data structure
        /// is not finalized, and so the graph object is not created. Use DrawEdges and GetGraph
        /// after the IonCollection is finalized.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="mass"></param>
        /// <param name="hit"></param>
        public void AddVertex(IonType type, string name, double mass, long hit)
        {
            // Ions are the same only if name and mass are exactly equal; for example "b5,512.3"
            // and "b5,512.30001" are different keys.
            string NameMass = name + "," + mass;
            // All six types follow one pattern: reuse the existing vertex for a known key, or
            // create it and add it to that type's graph.
            switch (type)
            {
                case IonType.AIon:
                    if (this.aIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.aIons[NameMass])).AddHit(hit);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hit);
                        this.aIons[NameMass] = ion;
                        this.aGraph.AddVertex(ion);
                    }
                    break;
                case IonType.XIon:
                    if (this.xIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.xIons[NameMass])).AddHit(hit);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hit);
                        this.xIons[NameMass] = ion;
                        this.xGraph.AddVertex(ion);
                    }
                    break;
                case IonType.BIon:
                    if (this.bIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.bIons[NameMass])).AddHit(hit);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hit);
                        this.bIons[NameMass] = ion;
                        this.bGraph.AddVertex(ion);
                    }
                    break;
                case IonType.YIon:
                    if (this.yIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.yIons[NameMass])).AddHit(hit);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hit);
                        this.yIons[NameMass] = ion;
                        this.yGraph.AddVertex(ion);
                    }
                    break;
                case IonType.CIon:
                    if (this.cIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.cIons[NameMass])).AddHit(hit);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hit);
                        this.cIons[NameMass] = ion;
                        this.cGraph.AddVertex(ion);
                    }
                    break;
                case IonType.ZIon:
                    if (this.zIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.zIons[NameMass])).AddHit(hit);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hit);
                        this.zIons[NameMass] = ion;
                        this.zGraph.AddVertex(ion);
                    }
                    break;
                default:
                    // IonType values other than the six handled here are rejected.
                    throw new Exception("Unsupported ion type.");
            }
        }

        /// <summary>
        /// Informs the IonCollection of a new IonVertex, as well as a list of hits this ion is present
        /// in. Adds it in its properly sorted place in the IonCollection. However, this data structure
        /// is not finalized, and so the graph object is not created. Use DrawEdges and GetGraph
        /// after the IonCollection is finalized.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <param name="mass"></param>
        /// <param name="hits"></param>
        public void AddVertex(IonType type, string name, double mass, List<long> hits)
        {
            // Same key rule as the single-hit overload, so both overloads can add to the same
            // vertex.
            string NameMass = name + "," + mass;
            switch (type)
            {
                case IonType.AIon:
                    if (this.aIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.aIons[NameMass])).AddHits(hits);
                    }
                    else
                    {
                        // The new vertex keeps the passed list, so during Condense several
                        // vertices may end up sharing one hits list.
                        IonVertex ion = new IonVertex(type, name, mass, hits);
                        this.aIons[NameMass] = ion;
                        this.aGraph.AddVertex(ion);
                    }
                    break;
                case IonType.XIon:
                    if (this.xIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.xIons[NameMass])).AddHits(hits);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hits);
                        this.xIons[NameMass] = ion;
                        this.xGraph.AddVertex(ion);
                    }
                    break;
                case IonType.BIon:
                    if (this.bIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.bIons[NameMass])).AddHits(hits);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hits);
                        this.bIons[NameMass] = ion;
                        this.bGraph.AddVertex(ion);
                    }
                    break;
                case IonType.YIon:
                    if (this.yIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.yIons[NameMass])).AddHits(hits);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hits);
                        this.yIons[NameMass] = ion;
                        this.yGraph.AddVertex(ion);
                    }
                    break;
                case IonType.CIon:
                    if (this.cIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.cIons[NameMass])).AddHits(hits);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hits);
                        this.cIons[NameMass] = ion;
                        this.cGraph.AddVertex(ion);
                    }
                    break;
                case IonType.ZIon:
                    if (this.zIons.Contains(NameMass))
                    {
                        ((IonVertex)(this.zIons[NameMass])).AddHits(hits);
                    }
                    else
                    {
                        IonVertex ion = new IonVertex(type, name, mass, hits);
                        this.zIons[NameMass] = ion;
                        this.zGraph.AddVertex(ion);
                    }
                    break;
                default:
                    throw new Exception("Unsupported ion type.");
            }
        }

        /// <summary>
        /// Account for the different types of ions by drawing all edges in the respective graphs at once.
        /// </summary>
        /// <param name="massDiff"></param>
        public void DrawEdges(double massDiff)
        {
            // Each ion type is compared only with ions of its own type.
            DrawEdges(this.aIons, this.aGraph, massDiff);
            DrawEdges(this.xIons, this.xGraph, massDiff);
            DrawEdges(this.bIons, this.bGraph, massDiff);
            DrawEdges(this.yIons, this.yGraph, massDiff);
            DrawEdges(this.cIons, this.cGraph, massDiff);
            DrawEdges(this.zIons, this.zGraph, massDiff);
        }

        /// <summary>
        /// General method for drawing the edges of a vertex set.
        /// </summary>
        private void DrawEdges(OrderedDictionary ions, UndirectedGraph<IonVertex, SUndirectedEdge<IonVertex>> graph, double massDiff)
        {
            // Only neighbours next to each other in insertion order are compared, so edges are
            // found only if the entries were added in mass order; ions that are not next to each
            // other are never linked directly.
            for (int i = 0; i < ions.Count - 1; i++)
            {
                if (Match(((IonVertex)ions[i]), (IonVertex)ions[i + 1], massDiff))
                {
                    graph.AddEdge(new SUndirectedEdge<IonVertex>((IonVertex)ions[i], (IonVertex)ions[i + 1]));
                }
            }
        }

        /// <summary>
        /// Check if two ions match each other, by checking the ppm between them (must be less than the given massDiff).
        /// </summary>
        /// <param name="ion1"></param>
        /// <param name="ion2"></param>
        /// <param name="massDiff"></param>
        /// <returns></returns>
        private bool Match(IonVertex ion1, IonVertex ion2, double massDiff)
        {
            // A relative tolerance in ppm, taken from the lower mass: with massDiff 10 and masses
            // 1000.000 and 1000.009, 9000 < 10000 gives a match.
            return (1000000 * (Math.Abs(ion1.Mass - ion2.Mass)) < (massDiff * Math.Min(ion1.Mass, ion2.Mass)));
        }

        /// <summary>
        /// Use the Disjoint Set algorithm to collapse each ion-type graph, defined to be ions too close together,
        /// and then create a new IonCollection from the collapsed graphs.
        /// </summary>
        /// <returns></returns>
        public IonCollection Condense()
        {
            IonCollection newCollection = new IonCollection();

            //use Disjoint Set algorithm to remove ions that are too close together

            //For A-ions:
            var vertexSets = aGraph.ComputeDisjointSet();
            // Every vertex is added again under its set representative's name and mass, so the
            // hits of one connected group build up in one vertex.
            foreach (var ion in this.aGraph.Vertices)
            {
                IonVertex rep = vertexSets.FindSet(ion);
                // The same hit can appear twice in a representative's list when two grouped ions
                // came from the same hit.
                newCollection.AddVertex(rep.Type, rep.Name, rep.Mass, ion.Hits);
            }
            //For X-ions:
            vertexSets = xGraph.ComputeDisjointSet();
            foreach (var ion in this.xGraph.Vertices)
            {
                IonVertex rep = vertexSets.FindSet(ion);
                newCollection.AddVertex(rep.Type, rep.Name, rep.Mass, ion.Hits);
            }
            //For B-ions:
            vertexSets = bGraph.ComputeDisjointSet();
            foreach (var ion in this.bGraph.Vertices)
            {
                IonVertex rep = vertexSets.FindSet(ion);
                newCollection.AddVertex(rep.Type, rep.Name, rep.Mass, ion.Hits);
            }
            //For Y-ions:
            vertexSets = yGraph.ComputeDisjointSet();
            foreach (var ion in this.yGraph.Vertices)
            {
                IonVertex rep = vertexSets.FindSet(ion);
                newCollection.AddVertex(rep.Type, rep.Name, rep.Mass, ion.Hits);
            }
            //For C-ions:
            vertexSets = cGraph.ComputeDisjointSet();
            foreach (var ion in this.cGraph.Vertices)
            {
                IonVertex rep = vertexSets.FindSet(ion);
                newCollection.AddVertex(rep.Type, rep.Name, rep.Mass, ion.Hits);
            }
            //For Z-ions:
            vertexSets = zGraph.ComputeDisjointSet();
            foreach (var ion in this.zGraph.Vertices)
            {
                IonVertex rep = vertexSets.FindSet(ion);
                newCollection.AddVertex(rep.Type, rep.Name, rep.Mass, ion.Hits);
            }

            // The new collection has no edges; GetIons still lists only B, Y, C and Z ions, so A
            // and X ions never link hits.
            return newCollection;
        }
    }
}
