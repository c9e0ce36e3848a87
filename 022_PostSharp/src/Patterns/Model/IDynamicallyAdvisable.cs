/*
 * Attaches advices by type through a factory that is given an IQueryInterface, detaches them, and
 * queries them.
 */
using System;

namespace PostSharp.Patterns.Model
{
    internal interface IDynamicallyAdvisable : IQueryInterface
    {
        bool Advise( Type type, Func<IQueryInterface, IDynamicAdvice> createAdvice );

        bool Unadvise( Type type );

        T QueryAdvice<T>() where T : class;
    }
}
