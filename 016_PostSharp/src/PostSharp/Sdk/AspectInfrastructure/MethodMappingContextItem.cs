using System;

namespace PostSharp.Sdk.AspectInfrastructure
{
    /// <summary>
    /// List of strings that can be supplied to the <see cref="M:PostSharp.Sdk.AspectInfrastructure.ParameterPack.SetItem(PostSharp.Sdk.AspectInfrastructure.MethodMappingContextItem,System.Object)"/> method.
    /// </summary>
    public partial struct MethodMappingContextItem : IEquatable<MethodMappingContextItem>
    {
        private readonly string name;

        public static readonly MethodMappingContextItem MethodInterceptionAdviceArgs =
            new MethodMappingContextItem("MethodInterceptionAdviceArgs");

        public static readonly MethodMappingContextItem EventInterceptionAdviceArgs =
            new MethodMappingContextItem("EventInterceptionAdviceArgs");

        public static readonly MethodMappingContextItem FieldInfo =
            new MethodMappingContextItem("FieldInfo");

        public static readonly MethodMappingContextItem MethodBase =
            new MethodMappingContextItem("MethodBase");

        public static readonly MethodMappingContextItem EventInfo =
            new MethodMappingContextItem("EventInfo");

        public static readonly MethodMappingContextItem PropertyInfo =
            new MethodMappingContextItem("PropertyInfo");

        public static readonly MethodMappingContextItem LocationInfo =
            new MethodMappingContextItem("LocationInfo");

        public static readonly MethodMappingContextItem LocationInterceptionAdviceArgs =
            new MethodMappingContextItem("LocationInterceptionAdviceArgs");

        public static readonly MethodMappingContextItem Handler =
            new MethodMappingContextItem("Handler");

        /// <summary>
        /// Initializes a new <see cref="MethodMappingContextItem"/> instance.
        /// </summary>
        /// <param name="name">Name of the item.</param>
        public MethodMappingContextItem(string name)
        {
            this.name = name;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return this.name;
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return this.name?.GetHashCode() ?? 0;
        }

        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            return obj is MethodMappingContextItem && Equals(this.name, ((MethodMappingContextItem)obj).name);
        }

        /// <inheritdoc />
        public bool Equals(MethodMappingContextItem other)
        {
            return Equals(other.name, this.name);
        }

        /// <summary>
        /// Determines whether two <see cref="MethodMappingContextItem"/> are equal.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        public static bool operator ==(MethodMappingContextItem left, MethodMappingContextItem right)
        {
            return left.Equals(right);
        }

        /// <summary>
        /// Determines whether two <see cref="MethodMappingContextItem"/> are not equal.
        /// </summary>
        /// <param name="left">Left operand.</param>
        /// <param name="right">Right operand.</param>
        public static bool operator !=(MethodMappingContextItem left, MethodMappingContextItem right)
        {
            return !left.Equals(right);
        }
    }
}
