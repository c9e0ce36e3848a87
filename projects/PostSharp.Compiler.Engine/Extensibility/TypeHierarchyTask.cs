/*
 * Answers the type hierarchy service by scanning every type of the given module, nested types
 * included, and collecting those that derive from or implement a given type. Each call builds a
 * new list, so the enumerator reflects the module as it is at that moment. Only parents that
 * resolve to definitions are followed.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// The task that gives <see cref="ITypeHierarchyService"/> (task type "TypeHierarchyAnalysis"): the types of a
    /// module that derive from a class or implement an interface, directly or (<c>deep</c>) through their base types
    /// and interfaces.
    /// </summary>
    public sealed class TypeHierarchyTask : Task, ITypeHierarchyService
    {
        public IEnumerator<TypeDefDeclaration> GetDerivedTypesEnumerator( TypeDefDeclaration baseType, bool deep, ModuleDeclaration module )
        {
            List<TypeDefDeclaration> derivedTypes = new List<TypeDefDeclaration>();
            foreach ( TypeDefDeclaration type in module.Types )
                CollectDerivedTypes( type, baseType, deep, derivedTypes );

            return derivedTypes.GetEnumerator();
        }

        private static void CollectDerivedTypes( TypeDefDeclaration type, TypeDefDeclaration baseType, bool deep, List<TypeDefDeclaration> derivedTypes )
        {
            // The base type itself is never listed, even when it is met during the scan.
            if ( type != baseType && DerivesFrom( type, baseType, deep ) )
                derivedTypes.Add( type );

            // Nested types are visited whether or not their enclosing type matched.
            foreach ( TypeDefDeclaration nestedType in type.Types )
                CollectDerivedTypes( nestedType, baseType, deep, derivedTypes );
        }

        private static bool DerivesFrom( TypeDefDeclaration type, TypeDefDeclaration baseType, bool deep )
        {
            // Collects the direct parents: the base class, then each implemented interface whose
            // definition resolves. Interfaces that cannot be resolved are skipped rather than
            // throwing.
            List<TypeDefDeclaration> parents = new List<TypeDefDeclaration>();

            TypeDefDeclaration baseTypeDef = type.BaseTypeDef;
            if ( baseTypeDef != null )
                parents.Add( baseTypeDef );

            foreach ( InterfaceImplementationDeclaration interfaceImplementation in type.InterfaceImplementations )
            {
                TypeDefDeclaration interfaceTypeDef = interfaceImplementation.ImplementedInterface?.GetTypeDefinition( BindingOptions.DontThrowException );
                if ( interfaceTypeDef != null )
                    parents.Add( interfaceTypeDef );
            }

            foreach ( TypeDefDeclaration parent in parents )
            {
                // Without deep, only direct parents count. With deep, the check recurses; for
                // example, C : B : A matches A through B.
                if ( parent == baseType || ( deep && DerivesFrom( parent, baseType, true ) ) )
                    return true;
            }

            return false;
        }
    }
}
