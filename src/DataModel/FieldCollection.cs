using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Connect.Core.DataModel
{
    /// <summary>
    /// Aggregation of <see cref="Field"/>s.
    /// </summary>
    public class FieldCollection : IEnumerable
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public FieldCollection(IDataModel dataModel)
        {
            this._dataModel = dataModel;

            // Names become dictionary keys, so a duplicate or null variable name makes the
            // constructor throw.
            foreach (DataModelVariable variable in dataModel.Variables)
            {
                _data.Add(variable.Name, new Field(variable));
            }
        }

        private Dictionary<string, Field> _data = new Dictionary<string, Field>();
        private IDataModel _dataModel;

        /// <summary>
        /// Returns the number of Fields.
        /// </summary>
        public int Count
        {
            get
            {
                return _data.Count;
            }
        }

        /// <summary>
        /// Specialized assignment of values to this collection. Also available using <see cref="this"/>
        /// access.
        /// </summary>
        public void SetAll(IDictionary variables)
        {
            foreach (string key in variables.Keys)
            {
                // A "UID" key is skipped without error, so it may appear in the input even though
                // the model has no such variable.
                if (key != "UID")
                {
                    DataModelVariable mappedVariable = _dataModel.Variables.FirstOrDefault(v => v.Name == key);

                    //include those fields only, that can be found in the data model
                    if (mappedVariable == null)
                    {
                        throw new DataModelException("Variable '" + key + "' not found in data model");
                    }

                    // Every value is stored as its string form, whatever the variable type, and
                    // that sets Dirty. Numbers are written with the invariant format that the mapper
                    // reads; a null value becomes an empty string.
                    this[key].Value = Convert.ToString(variables[key], NumberFormatInfo.InvariantInfo);
                }
            }
        }

        /// <summary>
        /// Return all fields.
        /// </summary>
        public IEnumerable GetAll()
        {
            return _data.Values;
        }

        /// <summary>
        /// Indexed access.
        /// </summary>
        public Field this[string variableName]
        {
            get
            {
                // The data model is checked first so an unknown name gives a DataModelException
                // instead of a KeyNotFoundException; a variable added to the model after
                // construction passes this check but still fails on the lookup below.
                if (!_dataModel.Variables.Any(v => v.Name == variableName))
                {
                    throw new DataModelException("No variable '" + variableName + "' found.");
                }

                return _data[variableName];
            }
        }

        /// <summary>
        /// Does this field collection contain a <paramref name="variableName"/>?
        /// </summary>
        public bool Contains(string variableName)
        {
            return _data.ContainsKey(variableName);
        }

        /// <summary>
        /// Get an aggregation of all value fields.
        /// </summary>
        public ICollection Values
        {
            get
            {
                List<object> values = new List<object>();

                // Values come in dictionary enumeration order, the same order as Names.
                foreach (Field field in this)
                {
                    values.Add(field.Value);
                }

                return values;
            }
        }

        /// <summary>
        /// Get the contained field names.
        /// </summary>
        public ICollection Names
        {
            get
            {
                return _data.Keys;
            }
        }

        /// <summary>
        /// Iterate over all fields.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return _data.Values.GetEnumerator();
        }

        /// <summary>
        /// Set dirty flag on all contained filelds (for testing).
        /// </summary>
        public void SetDirtyFlags(bool dirty)
        {
            foreach (string key in _data.Keys)
            {
                _data[key].Dirty = dirty;
            }
        }

        /// <summary>
        /// Iterate over all fields with dirty flag set (for testing).
        /// </summary>
        public ICollection GetDirtyFields()
        {
            List<Field> dirtyFields = new List<Field>();

            foreach (string key in _data.Keys)
            {
                Field currentField = _data[key];
                if (currentField.Dirty)
                {
                    dirtyFields.Add(currentField);
                }
            }

            return dirtyFields;
        }

        public ICollection GetWriteableFields()
        {
            List<Field> writeableFields = new List<Field>();

            foreach (string key in _data.Keys)
            {
                Field currentField = _data[key];
                if (currentField.DataModelVariable.CanWrite)
                {
                    writeableFields.Add(currentField);
                }
            }

            return writeableFields;
        }

        /// <summary>
        /// List the names and values of all fields.
        /// </summary>
        public override string ToString()
        {
            string content = string.Empty;

            foreach (string name in this.Names)
            {
                content += "[Key='" + name + "', Value='" + this[name].Value + "']\n";
            }

            // Trims the final newline of the listing.
            return base.ToString() + "\nContent:\n" + (content.Length >= 1 ? content.Substring(0, content.Length - 1) : content);
        }

        public object Clone()
        {
            // Each Field is copied with its value and Dirty flag, so changing the clone leaves this
            // collection as it is.
            FieldCollection clone = new FieldCollection(this._dataModel)
            {
                _data = this._data.ToDictionary(d => d.Key, d => new Field(d.Value.DataModelVariable) { Value = d.Value.Value, Dirty = d.Value.Dirty })
            };

            return clone;
        }
    }
}
