/*
 * Reads this test assembly back as a PostSharp module and asks the type-hierarchy task, through
 * ITypeHierarchyService, for the types derived from the nested interface IRoot within that module.
 * With the deep flag false only Direct, which implements IRoot itself, comes back; with it true,
 * Indirect, which gets IRoot only through Direct, follows. ToList drains each enumerator so the
 * results compare as ordered lists.
 */
using System.Collections.Generic;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.Tasks;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The type-hierarchy service (which the type-initialization manager and the debugger enhancement ask for the
    // types derived from a type): direct implementations only, or also the types derived from them when deep.
    public class TypeHierarchyTests
    {
        public TypeHierarchyTests()
        {
            // xUnit builds a new instance for each test, so the check keeps the process-wide
            // licence manager from being initialized a second time.
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();
        }

        public interface IRoot
        {
        }

        public class Direct : IRoot
        {
        }

        public class Indirect : Direct
        {
        }

        [Fact]
        public void DerivedTypesAreDirectOrDeep()
        {
            using Domain domain = new Domain();
            ModuleDeclaration module = domain.LoadAssembly( typeof(TypeHierarchyTests).Assembly.Location ).ManifestModule;
            TypeDefDeclaration root = (TypeDefDeclaration) module.FindType( typeof(IRoot) );
            TypeDefDeclaration direct = (TypeDefDeclaration) module.FindType( typeof(Direct) );
            TypeDefDeclaration indirect = (TypeDefDeclaration) module.FindType( typeof(Indirect) );

            ITypeHierarchyService service = new TypeHierarchyTask();

            // Assert.Equal compares element by element, so the deep case also fixes the order: the
            // direct implementation comes before the type derived from it.
            Assert.Equal( new[] { direct }, ToList( service.GetDerivedTypesEnumerator( root, false, module ) ) );
            Assert.Equal( new[] { direct, indirect }, ToList( service.GetDerivedTypesEnumerator( root, true, module ) ) );
        }

        private static List<TypeDefDeclaration> ToList( IEnumerator<TypeDefDeclaration> enumerator )
        {
            List<TypeDefDeclaration> list = new List<TypeDefDeclaration>();
            while ( enumerator.MoveNext() )
                list.Add( enumerator.Current );

            return list;
        }
    }
}
