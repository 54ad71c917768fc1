// Stand-in for the small extensions library: argument checks and an optional value.
using System;

namespace Autodesk.Extensions
{
    public static class Check
    {
        public static void IsNotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    public struct Maybe<T>
    {
        private readonly T _value;

        public Maybe(T value)
        {
            _value = value;
            HasValue = value != null;
        }

        public bool HasValue { get; }

        public T Value => HasValue ? _value : throw new InvalidOperationException("The value is empty.");

        public static implicit operator Maybe<T>(T value) => new Maybe<T>(value);
    }

    public static class Maybe
    {
        public static Maybe<T> Create<T>(T value) => new Maybe<T>(value);
        public static Maybe<T> Empty<T>() => default;
    }
}
