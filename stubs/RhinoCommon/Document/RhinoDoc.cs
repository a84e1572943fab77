// Stand-in for Rhino's RhinoCommon: the document, its lifetime events and model units.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc : IDisposable
    {
        private static readonly List<RhinoDoc> s_documents = new List<RhinoDoc>();
        private static uint s_nextSerialNumber = 1;
        private UnitSystem m_modelUnitSystem = UnitSystem.Millimeters;
        private bool m_closed;

        private RhinoDoc(string path)
        {
            lock (s_documents)
            {
                RuntimeSerialNumber = s_nextSerialNumber++;
                s_documents.Add(this);
            }

            Path = path;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            InstanceDefinitions = new InstanceDefinitionTable(this);
            Strings = new StringTable(this);
            Views = new ViewTable(this);
            NamedViews = new NamedViewTable(this);
        }

        public static event EventHandler<DocumentOpenEventArgs> BeginOpenDocument;
        public static event EventHandler<DocumentOpenEventArgs> EndOpenDocument;
        public static event EventHandler<DocumentEventArgs> NewDocument;
        public static event EventHandler<DocumentEventArgs> CloseDocument;
        public static event EventHandler<UnitsChangedWithScalingEventArgs> UnitsChangedWithScaling;
        public static event EventHandler<LayerTableEventArgs> LayerTableEvent;
        public static event EventHandler<RhinoReplaceObjectEventArgs> ReplaceRhinoObject;

        public static RhinoDoc ActiveDoc { get; set; }

        public uint RuntimeSerialNumber { get; }
        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public StringTable Strings { get; }
        public ViewTable Views { get; }
        public NamedViewTable NamedViews { get; }

        /// <summary>Full path of the document's file; null until it has been opened from or written to a file.</summary>
        public string Path { get; private set; }

        /// <summary>File name of the document, without folder; empty when the document has no file.</summary>
        public string Name => string.IsNullOrEmpty(Path) ? string.Empty : System.IO.Path.GetFileName(Path);

        public bool Modified { get; set; }
        public double ModelAbsoluteTolerance { get; set; } = 0.001;
        public double ModelAngleToleranceRadians { get; set; } = Math.PI / 180.0;

        /// <summary>Changes the units without scaling, as Rhino's setter does.</summary>
        public UnitSystem ModelUnitSystem
        {
            get => m_modelUnitSystem;
            set
            {
                if (m_modelUnitSystem == value) return;
                m_modelUnitSystem = value;
                Modified = true;
            }
        }

        /// <summary>
        /// Creates a new untitled document, makes it active and raises NewDocument. A template written by
        /// <see cref="WriteFile"/> gives its content; otherwise the document holds one "Default" layer.
        /// </summary>
        public static RhinoDoc Create(string modelTemplateFileName)
        {
            var doc = new RhinoDoc(null);
            if (!string.IsNullOrWhiteSpace(modelTemplateFileName) && System.IO.File.Exists(modelTemplateFileName))
                DocumentFile.Read(doc, System.IO.File.ReadAllText(modelTemplateFileName));
            if (doc.Layers.Count == 0)
                doc.Layers.Add("Default", System.Drawing.Color.Black);
            doc.Modified = false;
            ActiveDoc = doc;
            NewDocument?.Invoke(null, new DocumentEventArgs(doc));
            return doc;
        }

        /// <summary>
        /// Opens a document written by <see cref="WriteFile"/> in place of the active one, as Rhino's Open command does:
        /// the active document is closed, then BeginOpenDocument and EndOpenDocument are raised for the new one.
        /// </summary>
        public static RhinoDoc Open(string filePath, out bool wasAlreadyOpen)
        {
            string fullPath = System.IO.Path.GetFullPath(filePath);
            RhinoDoc open;
            lock (s_documents)
            {
                open = s_documents.FirstOrDefault(d => string.Equals(d.Path, fullPath, StringComparison.OrdinalIgnoreCase));
            }

            wasAlreadyOpen = open != null;
            if (open != null)
            {
                ActiveDoc = open;
                return open;
            }

            string json = System.IO.File.ReadAllText(fullPath);
            ActiveDoc?.Dispose();
            var doc = new RhinoDoc(fullPath);
            ActiveDoc = doc;
            var args = new DocumentOpenEventArgs(doc, fullPath);
            BeginOpenDocument?.Invoke(null, args);
            DocumentFile.Read(doc, json);
            doc.Modified = false;
            EndOpenDocument?.Invoke(null, args);
            return doc;
        }

        public static RhinoDoc FromRuntimeSerialNumber(uint serialNumber)
        {
            lock (s_documents)
            {
                return s_documents.FirstOrDefault(d => d.RuntimeSerialNumber == serialNumber);
            }
        }

        /// <summary>Writes the document in the stand-in's own JSON form; the path becomes the document's path.</summary>
        public bool WriteFile(string path, FileWriteOptions options)
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            try
            {
                string fullPath = System.IO.Path.GetFullPath(path);
                string folder = System.IO.Path.GetDirectoryName(fullPath);
                if (!string.IsNullOrEmpty(folder)) System.IO.Directory.CreateDirectory(folder);
                System.IO.File.WriteAllText(fullPath, DocumentFile.Write(this, options));
                if (options == null || options.UpdateDocumentPath)
                {
                    Path = fullPath;
                    Modified = false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Sets new model units; with <paramref name="scale"/> every object is scaled and UnitsChangedWithScaling is raised.</summary>
        public void AdjustModelUnitSystem(UnitSystem newUnitSystem, bool scale)
        {
            UnitSystem old = m_modelUnitSystem;
            if (old == newUnitSystem) return;
            double factor = UnitSystemScale.Scale(old, newUnitSystem);
            m_modelUnitSystem = newUnitSystem;
            Modified = true;
            if (!scale || factor == 1.0) return;

            ModelAbsoluteTolerance *= factor;
            Transform xform = Transform.Scale(Plane.WorldXY, factor, factor, factor);
            Transform inverse = Transform.Scale(Plane.WorldXY, 1.0 / factor, 1.0 / factor, 1.0 / factor);
            UnitsChangedWithScaling?.Invoke(null, new UnitsChangedWithScalingEventArgs(this, factor));
            InstanceDefinitions.ScaleAll(xform, inverse);
            Objects.ScaleAll(xform, inverse);
        }

        /// <summary>Closes the document: raises CloseDocument, then forgets it.</summary>
        public void Dispose()
        {
            if (m_closed) return;
            m_closed = true;
            CloseDocument?.Invoke(null, new DocumentEventArgs(this));
            lock (s_documents)
            {
                s_documents.Remove(this);
                if (ActiveDoc == this) ActiveDoc = s_documents.LastOrDefault();
            }
        }

        internal void RaiseLayerTableEvent(LayerTableEventArgs args)
        {
            Modified = true;
            LayerTableEvent?.Invoke(Layers, args);
        }

        internal void RaiseReplaceRhinoObject(RhinoReplaceObjectEventArgs args)
        {
            ReplaceRhinoObject?.Invoke(Objects, args);
        }

        public override string ToString() => string.IsNullOrEmpty(Path) ? "Untitled" : Name;
    }

    public class DocumentEventArgs : EventArgs
    {
        public DocumentEventArgs(RhinoDoc document)
        {
            Document = document;
        }

        public RhinoDoc Document { get; }
    }

    public class DocumentOpenEventArgs : DocumentEventArgs
    {
        public DocumentOpenEventArgs(RhinoDoc document, string fileName) : base(document)
        {
            FileName = fileName;
        }

        public string FileName { get; }
    }

    public class UnitsChangedWithScalingEventArgs : DocumentEventArgs
    {
        public UnitsChangedWithScalingEventArgs(RhinoDoc document, double scale) : base(document)
        {
            ScaleFactor = scale;
        }

        public double ScaleFactor { get; }
    }

    public enum UnitSystem
    {
        None = 0,
        Angstroms = 12,
        Nanometers = 13,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Decimeters = 14,
        Meters = 4,
        Dekameters = 15,
        Hectometers = 16,
        Kilometers = 5,
        Megameters = 17,
        Gigameters = 18,
        Microinches = 6,
        Mils = 7,
        Inches = 8,
        Feet = 9,
        Yards = 19,
        Miles = 10,
        PrinterPoints = 20,
        PrinterPicas = 21,
        NauticalMiles = 22,
        AstronomicalUnits = 23,
        LightYears = 24,
        Parsecs = 25,
        CustomUnits = 11,
        Unset = 255
    }

    /// <summary>Length of one unit of each unit system, in meters.</summary>
    internal static class UnitSystemScale
    {
        public static double MetersPer(UnitSystem units)
        {
            switch (units)
            {
                case UnitSystem.Angstroms: return 1e-10;
                case UnitSystem.Nanometers: return 1e-9;
                case UnitSystem.Microns: return 1e-6;
                case UnitSystem.Millimeters: return 1e-3;
                case UnitSystem.Centimeters: return 1e-2;
                case UnitSystem.Decimeters: return 1e-1;
                case UnitSystem.Meters: return 1.0;
                case UnitSystem.Dekameters: return 10.0;
                case UnitSystem.Hectometers: return 100.0;
                case UnitSystem.Kilometers: return 1000.0;
                case UnitSystem.Megameters: return 1e6;
                case UnitSystem.Gigameters: return 1e9;
                case UnitSystem.Microinches: return 2.54e-8;
                case UnitSystem.Mils: return 2.54e-5;
                case UnitSystem.Inches: return 0.0254;
                case UnitSystem.Feet: return 0.3048;
                case UnitSystem.Yards: return 0.9144;
                case UnitSystem.Miles: return 1609.344;
                case UnitSystem.PrinterPoints: return 0.0254 / 72.0;
                case UnitSystem.PrinterPicas: return 0.0254 / 6.0;
                case UnitSystem.NauticalMiles: return 1852.0;
                case UnitSystem.AstronomicalUnits: return 1.495978707e11;
                case UnitSystem.LightYears: return 9.4607304725808e15;
                case UnitSystem.Parsecs: return 3.08567758149137e16;
                default: return 1.0;
            }
        }

        /// <summary>Factor that turns a length in <paramref name="from"/> units into <paramref name="to"/> units; 1 when either has no scale.</summary>
        public static double Scale(UnitSystem from, UnitSystem to)
        {
            bool unscaled(UnitSystem u) => u == UnitSystem.None || u == UnitSystem.CustomUnits || u == UnitSystem.Unset;
            if (from == to || unscaled(from) || unscaled(to)) return 1.0;
            return MetersPer(from) / MetersPer(to);
        }
    }
}
