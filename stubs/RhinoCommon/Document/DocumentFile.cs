// Stand-in for Rhino's RhinoCommon: the stand-in's own plain JSON file form of a document.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Rhino.Geometry;

namespace Rhino
{
    /// <summary>
    /// Writes and reads a document as JSON: settings, layers, user text, block definitions and objects. Geometry is
    /// kept field by field, so whatever a geometry object holds comes back as it was.
    /// </summary>
    internal static class DocumentFile
    {
        private const string Format = "RhinoCommon stand-in document";

        private static readonly JsonSerializer s_fields = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new FieldContractResolver(),
            TypeNameHandling = TypeNameHandling.Auto,
            PreserveReferencesHandling = PreserveReferencesHandling.Objects,
            ReferenceLoopHandling = ReferenceLoopHandling.Serialize,
        });

        public static string Write(RhinoDoc doc, FileWriteOptions options)
        {
            bool selectedOnly = options?.WriteSelectedObjectsOnly ?? false;
            var root = new JObject
            {
                ["format"] = Format,
                ["version"] = 1,
                ["modelUnitSystem"] = doc.ModelUnitSystem.ToString(),
                ["modelAbsoluteTolerance"] = doc.ModelAbsoluteTolerance,
                ["modelAngleToleranceRadians"] = doc.ModelAngleToleranceRadians,
                ["currentLayerIndex"] = doc.Layers.CurrentLayerIndex,
                ["layers"] = new JArray(doc.Layers.GetList(false).Select(WriteLayer)),
                ["strings"] = new JArray(Enumerable.Range(0, doc.Strings.Count)
                    .Select(i => new JObject { ["key"] = doc.Strings.GetKey(i), ["value"] = doc.Strings.GetValue(i) })),
                ["instanceDefinitions"] = new JArray(doc.InstanceDefinitions.GetList(false).Select(d => new JObject
                {
                    ["index"] = d.Index,
                    ["id"] = d.Id.ToString(),
                    ["name"] = d.Name,
                    ["description"] = d.Description,
                    ["deleted"] = d.IsDeleted,
                    ["objects"] = new JArray(d.GetObjects().Select(o => WriteObject(doc, o))),
                })),
                ["objects"] = new JArray(doc.Objects.GetObjectList(new ObjectEnumeratorSettings { HiddenObjects = true, SelectedObjectsFilter = selectedOnly })
                    .Select(o => WriteObject(doc, o))),
            };
            return root.ToString(Formatting.Indented);
        }

        public static void Read(RhinoDoc doc, string json)
        {
            JObject root = JObject.Parse(json);
            if ((string)root["format"] != Format) throw new FormatException("Not a document written by the RhinoCommon stand-in.");

            if (Enum.TryParse((string)root["modelUnitSystem"], out UnitSystem units)) doc.ModelUnitSystem = units;
            doc.ModelAbsoluteTolerance = (double?)root["modelAbsoluteTolerance"] ?? doc.ModelAbsoluteTolerance;
            doc.ModelAngleToleranceRadians = (double?)root["modelAngleToleranceRadians"] ?? doc.ModelAngleToleranceRadians;

            foreach (JObject item in root["layers"] ?? new JArray())
            {
                var layer = new Layer
                {
                    Id = Guid.Parse((string)item["id"]),
                    Name = (string)item["name"],
                    Color = ColorTranslator.FromHtml((string)item["color"] ?? "#000000"),
                    ParentLayerId = Guid.TryParse((string)item["parentId"], out Guid parent) ? parent : Guid.Empty,
                    IsVisible = (bool?)item["visible"] ?? true,
                    IsLocked = (bool?)item["locked"] ?? false,
                    IsExpanded = (bool?)item["expanded"] ?? true,
                };
                doc.Layers.AddRestored(layer, (bool?)item["deleted"] ?? false);
            }
            doc.Layers.SetCurrentRestored((int?)root["currentLayerIndex"] ?? 0);

            foreach (JObject item in root["strings"] ?? new JArray())
                doc.Strings.SetString((string)item["key"], (string)item["value"]);

            foreach (JObject item in root["instanceDefinitions"] ?? new JArray())
            {
                var definition = new InstanceDefinition(doc, doc.InstanceDefinitions.Count, Guid.Parse((string)item["id"]),
                    (string)item["name"], (string)item["description"]) { IsDeleted = (bool?)item["deleted"] ?? false };
                var objects = (item["objects"] ?? new JArray()).Select(o => ReadObject(doc, (JObject)o)).Where(o => o != null).ToList();
                definition.SetObjects(doc, objects.Select(o => o.Geometry), objects.Select(o => o.Attributes));
                doc.InstanceDefinitions.AddRestored(definition);
            }

            foreach (JObject item in root["objects"] ?? new JArray())
            {
                RhinoObject obj = ReadObject(doc, item);
                if (obj != null && doc.Objects.FindId(obj.Id) == null) doc.Objects.AddRestored(obj);
            }
        }

        private static JObject WriteLayer(Layer layer)
        {
            return new JObject
            {
                ["index"] = layer.Index,
                ["id"] = layer.Id.ToString(),
                ["name"] = layer.Name,
                ["fullPath"] = layer.FullPath,
                ["parentId"] = layer.ParentLayerId == Guid.Empty ? null : layer.ParentLayerId.ToString(),
                ["color"] = ColorTranslator.ToHtml(layer.Color),
                ["visible"] = layer.IsVisible,
                ["locked"] = layer.IsLocked,
                ["expanded"] = layer.IsExpanded,
                ["deleted"] = layer.IsDeleted,
            };
        }

        private static JObject WriteObject(RhinoDoc doc, RhinoObject obj)
        {
            ObjectAttributes a = obj.Attributes;
            var item = new JObject
            {
                ["id"] = obj.Id.ToString(),
                ["type"] = obj.ObjectType.ToString(),
                ["layerIndex"] = a.LayerIndex,
                ["layer"] = doc.Layers.FindIndex(a.LayerIndex)?.FullPath,
                ["name"] = a.Name,
                ["colorSource"] = a.ColorSource.ToString(),
                ["color"] = ColorTranslator.ToHtml(a.ObjectColor),
                ["mode"] = a.Mode.ToString(),
                ["userStrings"] = new JObject(a.GetUserStrings().AllKeys.Select(k => new JProperty(k, a.GetUserString(k)))),
            };
            if (obj is InstanceObject instance)
            {
                item["instanceDefinitionId"] = ((InstanceReferenceGeometry)obj.Geometry).ParentIdefId.ToString();
                item["xform"] = ToJson(instance.InstanceXform, typeof(Transform));
                return item;
            }
            try
            {
                item["userDictionary"] = ToJson(a.UserDictionary, a.UserDictionary?.GetType() ?? typeof(object));
                item["geometry"] = ToJson(obj.Geometry, typeof(GeometryBase));
            }
            catch (Exception ex) when (ex is JsonException || ex is TargetInvocationException || ex is InvalidOperationException)
            {
                item["geometryError"] = ex.Message;
            }
            return item;
        }

        private static RhinoObject ReadObject(RhinoDoc doc, JObject item)
        {
            var attributes = new ObjectAttributes
            {
                ObjectId = Guid.Parse((string)item["id"]),
                LayerIndex = (int?)item["layerIndex"] ?? 0,
                Name = (string)item["name"],
                ObjectColor = ColorTranslator.FromHtml((string)item["color"] ?? "#000000"),
                ColorSource = Enum.TryParse((string)item["colorSource"], out ObjectColorSource source) ? source : ObjectColorSource.ColorFromLayer,
                Mode = Enum.TryParse((string)item["mode"], out ObjectMode mode) ? mode : ObjectMode.Normal,
            };
            foreach (JProperty p in (item["userStrings"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>())
                attributes.SetUserString(p.Name, (string)p.Value);

            GeometryBase geometry;
            if (item["instanceDefinitionId"] != null)
            {
                geometry = new InstanceReferenceGeometry(doc, Guid.Parse((string)item["instanceDefinitionId"]), item["xform"].ToObject<Transform>(s_fields));
            }
            else
            {
                if (item["geometry"] == null) return null;
                if (item["userDictionary"] != null)
                {
                    using (JsonReader reader = item["userDictionary"].CreateReader()) s_fields.Populate(reader, attributes.UserDictionary);
                }
                geometry = (GeometryBase)item["geometry"].ToObject(typeof(GeometryBase), s_fields);
            }
            return ObjectTable.CreateObject(doc, geometry, attributes);
        }

        private static JToken ToJson(object value, Type declaredType)
        {
            using (var writer = new JTokenWriter())
            {
                s_fields.Serialize(writer, value, declaredType);
                return writer.Token;
            }
        }

        /// <summary>Serializes the stand-in's own types by their fields (public or not), and makes them without running constructors.</summary>
        private sealed class FieldContractResolver : DefaultContractResolver
        {
            private static bool IsStandIn(Type type) => type.Assembly == typeof(DocumentFile).Assembly && !type.IsEnum && !type.IsPrimitive;

            protected override JsonContract CreateContract(Type objectType)
            {
                return IsStandIn(objectType) ? CreateObjectContract(objectType) : base.CreateContract(objectType);
            }

            protected override JsonObjectContract CreateObjectContract(Type objectType)
            {
                JsonObjectContract contract = base.CreateObjectContract(objectType);
                if (IsStandIn(objectType))
                {
                    contract.Converter = null;
                    contract.OverrideCreator = null;
                    contract.CreatorParameters.Clear();
                    contract.DefaultCreator = () => FormatterServices.GetUninitializedObject(objectType);
                    contract.DefaultCreatorNonPublic = false;
                    if (objectType.IsValueType) contract.IsReference = false;
                }
                return contract;
            }

            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                if (!IsStandIn(type)) return base.CreateProperties(type, memberSerialization);
                var properties = new List<JsonProperty>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (typeof(Delegate).IsAssignableFrom(field.FieldType) || field.FieldType == typeof(RhinoDoc) || typeof(Type).IsAssignableFrom(field.FieldType))
                            continue;
                        string plain = field.Name.StartsWith("<") ? field.Name.Substring(1, field.Name.IndexOf('>') - 1) : field.Name;
                        string name = properties.Any(p => p.PropertyName == plain) ? t.Name + "." + plain : plain;
                        properties.Add(new JsonProperty
                        {
                            PropertyName = name,
                            UnderlyingName = field.Name,
                            PropertyType = field.FieldType,
                            DeclaringType = t,
                            ValueProvider = new ReflectionValueProvider(field),
                            Readable = true,
                            Writable = true,
                        });
                    }
                }
                return properties;
            }
        }
    }
}
