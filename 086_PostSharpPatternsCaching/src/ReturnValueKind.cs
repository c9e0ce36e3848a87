/*
 * Three kinds of return value: plain object, Task, or generic Task.
 */
using System;

namespace PostSharp.Patterns.Caching
{
    public enum ReturnValueKind
    {
        Object,
        Task,
        GenericTask,
    }
}
