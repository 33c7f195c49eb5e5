// Stands in for Basler pylon .NET (Basler.Pylon): the camera's named parameters and their values.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Basler.Pylon
{
    public class Name<T>
    {
        public readonly string Value;
        internal Name(string name) { Value = name; }
    }

    // An enumeration parameter's name; its string fields are the values the camera accepts.
    public class EnumName : Name<string>
    {
        internal EnumName(string name) : base(name) { }
        internal IEnumerable<string> Entries => GetType().GetFields().Where(f => f.FieldType == typeof(string)).Select(f => (string)f.GetValue(this));
    }

    public class Parameter<T>
    {
        T value;
        readonly T min, max;
        readonly Func<T, bool> valid;
        Func<T> read;
        Action<T> write;

        internal Parameter(T value, T min, T max, Func<T, bool> valid)
        {
            this.value = value; this.min = min; this.max = max; this.valid = valid;
        }

        internal Parameter<T> Link(Func<T> read, Action<T> write) { this.read = read; this.write = write; return this; }

        /// <summary>
        /// Both are always true in this stub, whereas pylon reports readability and writability
        /// from the parameter's current access mode on the camera.
        /// </summary>
        public bool IsReadable => true;
        public bool IsWritable => true;
        public T GetValue() => read != null ? read() : value;
        public T GetMinimum() => min;
        public T GetMaximum() => max;
        public bool CanSetValue(T v) => valid(v);
        public void SetToMaximum() => SetValue(max);

        public void SetValue(T v)
        {
            if (!TrySetValue(v)) throw new ArgumentOutOfRangeException(nameof(v), v, "Value not accepted by the parameter.");
        }

        public bool TrySetValue(T v)
        {
            if (!valid(v)) return false;
            if (write != null) write(v); else value = v;
            return true;
        }
    }

    // Numeric parameters are the camera's own (Camera adds them); a switch or enumeration not added starts off / at its first value.
    public class ParameterCollection
    {
        readonly Dictionary<string, object> items = new Dictionary<string, object>();

        Parameter<T> Get<T>(Name<T> name, Func<Parameter<T>> create)
        {
            if (!items.TryGetValue(name.Value, out object p))
                items[name.Value] = p = create?.Invoke() ?? throw new InvalidOperationException("The camera has no parameter " + name.Value + ".");
            return (Parameter<T>)p;
        }

        internal Parameter<T> Add<T>(Name<T> name, T value, T min, T max) where T : IComparable<T>
            => (Parameter<T>)(items[name.Value] = new Parameter<T>(value, min, max, v => v.CompareTo(min) >= 0 && v.CompareTo(max) <= 0));

        internal Parameter<string> Add(Name<string> name, string value)
            => (Parameter<string>)(items[name.Value] = NewString(name, value));

        static Parameter<string> NewString(Name<string> name, string value)
        {
            var entries = (name as EnumName)?.Entries.ToList();
            return new Parameter<string>(value, null, null, v => entries == null || entries.Contains(v));
        }

        public Parameter<double> this[Name<double> name] => Get(name, null);
        public Parameter<long> this[Name<long> name] => Get(name, null);
        public Parameter<bool> this[Name<bool> name] => Get(name, () => new Parameter<bool>(false, false, true, v => true));
        public Parameter<string> this[Name<string> name] => Get(name, () => NewString(name, (name as EnumName)?.Entries.First() ?? ""));
    }
}
