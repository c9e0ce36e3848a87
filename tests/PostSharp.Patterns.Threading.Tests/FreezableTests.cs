using PostSharp.Patterns.Collections;
using Xunit;

namespace PostSharp.Patterns.Threading.Tests
{
    public class FreezableTests
    {
        // What the read-only threading aspects do to the advisable collections of an object: the collection becomes
        // freezable, and once frozen, reading goes on while writing throws the library's own exception.
        [Fact]
        public void FrozenCollectionRefusesWrites()
        {
            var list = new AdvisableCollection<string> { "a" };
            Assert.True( FreezableServices.Advice( list ) );

            var freezable = list.QueryInterface<IFreezable>();
            list.Add( "b" );
            Assert.False( list.IsReadOnly );

            freezable.Freeze();

            Assert.True( list.IsReadOnly );
            Assert.Equal( new[] { "a", "b" }, list.ToArray() );
            Assert.Throws<ObjectReadOnlyException>( () => list.Add( "c" ) );
            Assert.Throws<ObjectReadOnlyException>( () => list.Clear() );
            Assert.Equal( 2, list.Count );

            var dictionary = new AdvisableDictionary<string, int>();
            FreezableServices.Advice( dictionary );
            dictionary["x"] = 1;
            dictionary.QueryInterface<IFreezable>().Freeze();
            Assert.Throws<ObjectReadOnlyException>( () => dictionary["x"] = 2 );
            Assert.Equal( 1, dictionary["x"] );
        }
    }
}
