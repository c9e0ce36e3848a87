using System.Runtime.CompilerServices;

namespace PostSharp.Patterns.Diagnostics
{
    /// <summary>
    /// The name of the log property.
    /// </summary>
    public struct LoggingPropertyName : System.IEquatable<LoggingPropertyName>
    {
        readonly string name;

        private LoggingPropertyName(string name)
        {
            this.name = string.Intern(name);
        }

        /// <summary>
        /// Gets a value indicating whether the current value is <c>null</c>.
        /// </summary>
        public bool IsNull => this.name == null;

        /// <summary>
        /// Determines whether the <see cref="LoggingPropertyName"/> equals another instance.
        /// </summary>
        /// <param name="other">Another instance.</param>
        /// <returns>A value indicating whether the two instances are equal.</returns>
        public bool Equals(LoggingPropertyName other)
        {
            return ReferenceEquals(this.name, other.name);
        }

        /// <summary>
        /// Gets an integer hash code value for this instance.
        /// </summary>
        public override int GetHashCode()
        {
            if (this.IsNull)
                return 0;
            else
                return RuntimeHelpers.GetHashCode(this.name);
        }

        /// <summary>
        /// Returns the string representation of the current value, or <c>null</c> if the value is <c>null</c>.
        /// </summary>
        /// <returns>The string representation of the current value, or <c>null</c> if the value is <c>null</c>.</returns>
        public override string ToString()
        {
            return this.name;
        }

        /// <summary>
        /// Determines whether the current instance equals another object or value.
        /// </summary>
        /// <param name="obj">Another value or reference.</param>
        /// <returns>A value indicating whether the two objects are equal.</returns>
        public override bool Equals(object obj)
        {
            if (obj is LoggingPropertyName )
                return this.Equals((LoggingPropertyName)obj);
            else
                return base.Equals(obj);
        }

        /// <summary>
        /// Casts a <see cref="string"/>(which cannot be <c>null</c>) into a <see cref="LoggingPropertyName"/>.
        /// </summary>
        /// <param name="value">A string that cannot be <c>null</c>.</param>
        public static implicit operator LoggingPropertyName(string value)
        {
            if (string.IsNullOrEmpty(value))
                throw new System.ArgumentNullException(nameof(value));
            else
                return new LoggingPropertyName(value);
        }

        /// <summary>
        /// Casts a <see cref="LoggingPropertyName"/> into a <see cref="string"/>.
        /// </summary>
        /// <param name="value">A <see cref="LoggingPropertyName"/>.</param>
        public static implicit operator string(LoggingPropertyName value) => value.name;

        /// <summary>
        /// Returns a value indicating wheter two <see cref="LoggingPropertyName"/> instances are equal.
        /// </summary>
        /// <param name="a">The first <see cref="LoggingPropertyName"/>.</param>
        /// <param name="b">The second <see cref="LoggingPropertyName"/>.</param>
        /// <returns>A value indicating whether <paramref name="a"/> equals <paramref name="b"/>.</returns>
        public static bool operator ==(LoggingPropertyName a, LoggingPropertyName b) => a.Equals(b);

        /// <summary>
        /// Returns a value indicating wheter two <see cref="LoggingPropertyName"/> instances are not equal.
        /// </summary>
        /// <param name="a">The first <see cref="LoggingPropertyName"/>.</param>
        /// <param name="b">The second <see cref="LoggingPropertyName"/>.</param>
        /// <returns>A value indicating whether <paramref name="a"/> is different from  <paramref name="b"/>.</returns>
        public static bool operator !=(LoggingPropertyName a, LoggingPropertyName b) => !a.Equals(b);
    }
}
