/*
 * The form model read from JSON with Newtonsoft.Json. A Form holds typed layout items, functions
 * and a DataModule of datasets. Each dataset has a header of field definitions and records made of
 * name and value pairs. ContainerItemConverter picks each item's subclass from its "Type"
 * property. Function tests simple field=value expressions against a record.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace FENDANIA.DataModel
{
    public class Form
    {
        public string PFID { get; set; }
        public string Caption { get; set; }
        public bool ProcessDataOnInsert { get; set; }
        public List<ContainerItem> Items { get; set; } = new List<ContainerItem>();
        public List<Function> Functions { get; set; } = new List<Function>();
        public DataModule DataModule { get; set; } = new DataModule();
    }

    public class DataModule
    {
        public List<Dataset> Datasets { get; set; } = new List<Dataset>();
    }

    public class Dataset
    {
        public string DSPFID { get; set; }
        public int RecordCount { get; set; }
        public DatasetHeader Header { get; set; } = new DatasetHeader();
        public List<Record> Records { get; set; } = new List<Record>();
    }

    public class DatasetHeader
    {
        public int ReadOnly { get; set; }
        public int Insert { get; set; }
        public int SaveMode { get; set; }
        public List<FieldDef> FieldDefs { get; set; } = new List<FieldDef>();
    }

    public enum FieldType
    {
        Edit,
        Enum,
        Set,
        Picture,
        Date,
        Time,
        DateShort
    }

    public class FieldDef
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public FieldType Type { get; set; }
        public int Hidden { get; set; }
        public string Values { get; set; }
        public string DisplayValues { get; set; }
    }

    public class FieldValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Record
    {
        public int Update { get; set; }
        public int Delete { get; set; }
        public List<FieldValue> FieldValues { get; set; } = new List<FieldValue>();

        /// <summary>
        /// Linear search by exact name, matching the first entry. Reading a missing field gives
        /// null; writing one appends a new FieldValue, otherwise the match is updated.
        /// </summary>
        public string this[string name]
        {
            get
            {
                return FieldValues.Find(v => v.Name == name)?.Value;
            }
            set
            {
                var fieldValue = FieldValues.Find(v => v.Name == name);
                if (fieldValue == null)
                {
                    FieldValues.Add(new FieldValue { Name = name, Value = value });
                }
                else
                {
                    fieldValue.Value = value;
                }
            }
        }
    }

    [JsonConverter(typeof(ContainerItemConverter))]
    public class ContainerItem
    {
        /// <summary>
        /// A getter-only value taken from the runtime class name, such as "Edit". Serialization
        /// writes it, and the converter reads it back to choose the class, so a clone made by
        /// round-tripping through JSON keeps subclasses.
        /// </summary>
        public string Type => GetType().Name;
        public string DSPFID { get; set; }
        public string FieldName { get; set; }
        public string Action { get; set; }
        public string Caption { get; set; }
    }

    public class Edit : ContainerItem
    {
        public string FontColor { get; set; }
    }

    public class Memo : ContainerItem
    {
    }

    public class Image : ContainerItem
    {
    }

    public class Grid : ContainerItem
    {
    }

    public class Button : ContainerItem
    {
        public string PFPFID { get; set; }
    }

    public class ContainerItemConverter : JsonConverter
    {
        /// <summary>
        /// With CanWrite false, Newtonsoft writes items with its default serializer, and WriteJson
        /// is not called.
        /// </summary>
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType) => typeof(ContainerItem).IsAssignableFrom(objectType);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var item = JObject.Load(reader);
            // The "Type" value is appended to this class's namespace and resolved in the same
            // assembly; with throwOnError true, an unknown name throws instead of returning null.
            var type = typeof(ContainerItem).Assembly.GetType(typeof(ContainerItem).Namespace + "." + (string)item["Type"], true);
            var result = (ContainerItem)Activator.CreateInstance(type);
            // Populate fills the instance already created, so the converter is not entered again
            // for this object; Type has no setter and is fixed by the chosen class.
            serializer.Populate(item.CreateReader(), result);
            return result;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }

    public class Function
    {
        public string PFPFID { get; set; }
        public string DSPFID { get; set; }
        public int FunctionType { get; set; }
        public int SpecFunctionType { get; set; }
        public string EnableExpr { get; set; }
        public string VisibleExpr { get; set; }
        public string MasterIdField { get; set; }
        public string FunctionColorHex { get; set; }
        public string Icon { get; set; }

        /// <summary>
        /// A function counts as available only when its PFPFID is non-empty.
        /// </summary>
        public bool IsAvailable()
        {
            return !string.IsNullOrEmpty(PFPFID);
        }

        public bool IsFunctionEnabledForRecord(Record record)
        {
            return Evaluate(EnableExpr, record);
        }

        public bool IsFunctionVisibleForRecord(Record record)
        {
            return Evaluate(VisibleExpr, record);
        }

        public string GetRecordMasterId(Record record)
        {
            return record[MasterIdField];
        }

        /// <summary>
        /// An empty expression or a null record yields true. Otherwise the text splits at the first
        /// '=' and both sides are trimmed, so "Status = Open" tests the Status field for exactly
        /// "Open". Expressions without '=' and fields that are absent yield false.
        /// </summary>
        private static bool Evaluate(string expression, Record record)
        {
            if (string.IsNullOrEmpty(expression) || record == null)
            {
                return true;
            }
            var parts = expression.Split(new[] { '=' }, 2);
            return parts.Length == 2 && record[parts[0].Trim()] == parts[1].Trim();
        }
    }
}
