using System;

namespace PostSharp.Aspects
{
    /// <summary>
    /// A property of the target type imported into a field of an aspect (see
    /// <see cref="Advices.ImportMemberAttribute"/>): the weaver sets the delegates that read and write it.
    /// </summary>
    public sealed class Property<TValue>
    {
        public Func<TValue> Get;

        public Action<TValue> Set;
    }
}
