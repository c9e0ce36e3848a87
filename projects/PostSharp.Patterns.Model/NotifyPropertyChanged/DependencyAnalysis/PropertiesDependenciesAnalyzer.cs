using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Reflection.MethodBody;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.DependencyAnalysis
{
    /// <summary>
    /// Build-time dependency analysis of <see cref="NotifyPropertyChangedAttribute"/>: the fields of the object that the
    /// getter of each property of a type reads, directly or through the properties and methods of the object it calls
    /// (their bodies read by the weaver's <see cref="IMethodBodyService"/>), give for each field the properties that
    /// depend on it. Properties marked <see cref="IgnoreAutoChangeNotificationAttribute"/> are left out.
    /// </summary>
    internal sealed class PropertiesDependenciesAnalyzer
    {
        private readonly IMethodBodyService methodBodyService = PostSharpEnvironment.CurrentProject.GetService<IMethodBodyService>();
        private readonly Dictionary<MethodBase, HashSet<FieldInfo>> fieldsReadByMethod = new Dictionary<MethodBase, HashSet<FieldInfo>>();
        private Assembly assembly;

        /// <summary>
        /// Gets, for each field (by its identifier), the names of the properties whose value depends on it.
        /// </summary>
        public Dictionary<DeclarationIdentifier, List<string>> FieldDependentProperties { get; } = new Dictionary<DeclarationIdentifier, List<string>>();

        public void AnalyzeType( Type type )
        {
            this.assembly = type.Assembly;

            foreach ( PropertyInfo property in type.GetProperties( BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly ) )
            {
                MethodInfo getter = property.GetGetMethod( true );
                if ( getter == null || getter.IsAbstract || property.GetIndexParameters().Length > 0 ||
                     property.IsDefined( typeof(IgnoreAutoChangeNotificationAttribute), true ) )
                {
                    continue;
                }

                foreach ( FieldInfo field in this.GetFieldsRead( getter ) )
                {
                    DeclarationIdentifier fieldIdentifier = DeclarationIdentifier.GetDeclarationIdentifier( field );
                    if ( !this.FieldDependentProperties.TryGetValue( fieldIdentifier, out List<string> properties ) )
                    {
                        properties = new List<string>();
                        this.FieldDependentProperties.Add( fieldIdentifier, properties );
                    }

                    if ( !properties.Contains( property.Name ) )
                    {
                        properties.Add( property.Name );
                    }
                }
            }
        }

        /// <summary>
        /// The instance fields of the object that a method of the assembly reads, also through the instance methods of
        /// the object it calls. A method called again while it is analyzed gives what was found so far.
        /// </summary>
        private HashSet<FieldInfo> GetFieldsRead( MethodBase method )
        {
            if ( !this.fieldsReadByMethod.TryGetValue( method, out HashSet<FieldInfo> fields ) )
            {
                fields = new HashSet<FieldInfo>();
                this.fieldsReadByMethod.Add( method, fields );
                new FieldReadVisitor( this, fields ).VisitMethodBody( this.methodBodyService.GetMethodBody( method, MethodBodyAbstractionLevel.Syntax ) );
            }

            return fields;
        }

        private sealed class FieldReadVisitor : MethodBodyVisitor
        {
            private readonly PropertiesDependenciesAnalyzer parent;
            private readonly HashSet<FieldInfo> fields;

            public FieldReadVisitor( PropertiesDependenciesAnalyzer parent, HashSet<FieldInfo> fields )
            {
                this.parent = parent;
                this.fields = fields;
            }

            private static bool IsThis( IExpression expression ) => expression != null && expression.MethodBodyElementKind == MethodBodyElementKind.This;

            public override object VisitFieldExpression( IFieldExpression expression )
            {
                if ( !expression.Field.IsStatic && IsThis( expression.Instance ) )
                {
                    this.fields.Add( expression.Field );
                }

                return base.VisitFieldExpression( expression );
            }

            public override object VisitMethodCallExpression( IMethodCallExpression expression )
            {
                MethodBase method = expression.Method;
                if ( !method.IsStatic && !method.IsAbstract && IsThis( expression.Instance ) && method.DeclaringType.Assembly.Equals( this.parent.assembly ) )
                {
                    this.fields.UnionWith( this.parent.GetFieldsRead( method ) );
                }

                return base.VisitMethodCallExpression( expression );
            }
        }
    }
}
