// Stand-in for Unity Localization's persistent variables (UnityEngine.Localization.SmartFormat.PersistentVariables): value holders a Smart String reads by name.
using System;
using SmartFormat.Core.Extensions;

namespace UnityEngine.Localization.SmartFormat.PersistentVariables
{
    /// <summary>A value a Smart String placeholder can read.</summary>
    public interface IVariable
    {
        object GetSourceValue(ISelectorInfo selector);
    }

    /// <summary>Variables found by name (a LocalizedString's local variables, a group).</summary>
    public interface IVariableGroup
    {
        bool TryGetValue(string key, out IVariable value);
    }

    /// <summary>A variable that tells when its value changes.</summary>
    public interface IVariableValueChanged
    {
        event Action<IVariable> ValueChanged;
    }

    [Serializable]
    public class Variable<T> : IVariable, IVariableValueChanged
    {
        [SerializeField] T m_Value;

        public event Action<IVariable> ValueChanged;

        public T Value
        {
            get => m_Value;
            set
            {
                if (Equals(m_Value, value)) return;
                m_Value = value;
                ValueChanged?.Invoke(this);
            }
        }

        public object GetSourceValue(ISelectorInfo selector) => Value;

        public override string ToString() => Value?.ToString();
    }

    [Serializable] public class StringVariable : Variable<string> { }
    [Serializable] public class FloatVariable : Variable<float> { }
}
