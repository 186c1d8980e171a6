// Stand-in for the outside library libPUF, written from its callers in src/.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;

namespace libPUF
{
    /// <summary>
    /// A set of experiments saved together as one PUF file.
    /// </summary>
    public class DataSet
    {
        private readonly List<Experiment> _experiments = new List<Experiment>();

        public void AddExperiment(Experiment experiment)
        {
            _experiments.Add(experiment);
        }

        /// <summary>
        /// Writes the experiments as plain XML. Every public property of the experiment tree is
        /// written: plain values as attributes (null text as ""), objects as child elements named
        /// by the property, list items as elements named by their class. Name-value collections
        /// and matching fragments are sorted, so equal experiments give equal files.
        /// </summary>
        public void SavePuf(string path)
        {
            var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
            using (XmlWriter writer = XmlWriter.Create(path, settings))
            {
                writer.WriteStartElement("puf");
                foreach (Experiment experiment in _experiments)
                {
                    writer.WriteStartElement("Experiment");
                    writer.WriteAttributeString("ID", Format(experiment.ID));
                    writer.WriteAttributeString("Source", Format(experiment.Source));
                    writer.WriteAttributeString("Comment", Format(experiment.Comment));
                    WriteObject(writer, "InstrumentData", experiment.InstrumentData);
                    WriteObject(writer, "Searches", experiment.Searches);
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
        }

        private static void WriteObject(XmlWriter writer, string name, object value)
        {
            if (value == null)
            {
                return;
            }

            writer.WriteStartElement(name);
            var score = value as Score;
            if (score != null)
            {
                WriteEntries(writer, score.Keys.Select(k => new DictionaryEntry(k, score[k])));
                writer.WriteEndElement();
                return;
            }

            // Only properties declared by this library: a List's Capacity and such are left out.
            var properties = value.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetIndexParameters().Length == 0 && p.DeclaringType.Assembly == typeof(DataSet).Assembly)
                .OrderBy(p => p.Name, StringComparer.Ordinal)
                .ToList();
            foreach (PropertyInfo property in properties.Where(p => IsPlain(p.PropertyType)))
            {
                writer.WriteAttributeString(property.Name, Format(property.GetValue(value)));
            }
            foreach (PropertyInfo property in properties.Where(p => !IsPlain(p.PropertyType)))
            {
                WriteObject(writer, property.Name, property.GetValue(value));
            }

            if (value is IDictionary)
            {
                // IDictionary's own enumerator gives DictionaryEntry, a generic dictionary's does not.
                var entries = new List<DictionaryEntry>();
                foreach (DictionaryEntry entry in (IDictionary)value)
                {
                    entries.Add(entry);
                }
                WriteEntries(writer, entries);
            }
            else if (value is ModificationList)
            {
                WriteEntries(writer, ((ModificationList)value).Cast<DictionaryEntry>());
            }
            else if (value is IEnumerable)
            {
                IEnumerable<object> items = ((IEnumerable)value).Cast<object>().Where(i => i != null);
                if (value is MatchingMassList)
                {
                    items = items.OrderBy(i => ((MatchingMass)i).Name, StringComparer.Ordinal)
                        .ThenBy(i => ((MatchingMass)i).TheoreticalMass);
                }
                foreach (object item in items)
                {
                    if (IsPlain(item.GetType()))
                    {
                        writer.WriteStartElement("item");
                        writer.WriteAttributeString("value", Format(item));
                        writer.WriteEndElement();
                    }
                    else
                    {
                        WriteObject(writer, item.GetType().Name, item);
                    }
                }
            }
            writer.WriteEndElement();
        }

        private static void WriteEntries(XmlWriter writer, IEnumerable<DictionaryEntry> entries)
        {
            foreach (DictionaryEntry entry in entries.OrderBy(e => Format(e.Key), StringComparer.Ordinal))
            {
                writer.WriteStartElement("entry");
                writer.WriteAttributeString("key", Format(entry.Key));
                writer.WriteAttributeString("value", Format(entry.Value));
                writer.WriteEndElement();
            }
        }

        private static bool IsPlain(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal);
        }

        private static string Format(object value)
        {
            if (value is double)
            {
                return ((double)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is float)
            {
                return ((float)value).ToString("R", CultureInfo.InvariantCulture);
            }
            if (value is MassUnit)
            {
                // The unit has several names; write one for each.
                return (MassUnit)value == MassUnit.Da ? "Da" : "ppm";
            }
            if (value is bool)
            {
                return XmlConvert.ToString((bool)value);
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
