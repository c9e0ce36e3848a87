using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Serialization;
using PostSharp.Extensibility;
using PostSharp.Patterns.Diagnostics.AspectWeaver;
using PostSharp.Patterns.Diagnostics.Backends.Null;
using PostSharp.Patterns.Diagnostics.Configuration;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Custom;
using PostSharp.Patterns.Diagnostics.Extensibility;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.Recording;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using PostSharp.Patterns.Diagnostics.Roles;
using PostSharp.Patterns.Diagnostics.Weaver;
using PostSharp.Reflection;

namespace PostSharp.Patterns.Diagnostics
{
}
