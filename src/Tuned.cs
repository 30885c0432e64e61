namespace ThrowAssist
{
    /// <summary>
    /// An immutable holder for a single value.
    /// </summary>
    public sealed class Tuned<T>
    {
        /// <summary>
        /// Readonly field: the value is fixed once the constructor has run.
        /// </summary>
        public readonly T Value;

        public Tuned(T value)
        {
            Value = value;
        }
    }
}
