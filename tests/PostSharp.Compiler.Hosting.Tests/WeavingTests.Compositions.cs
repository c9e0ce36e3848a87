/*
 * Weaves and runs a small C# program that applies aspects, then checks what that program prints.
 * The program is passed as source text to WeaveAndRun, which returns its console output. Each line
 * of the expected output shows one introduction being seen through reflection or through a cast at
 * run time.
 */
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // Introductions seen by reflection at run time: a custom attribute (constructor and named arguments) and a
        // managed resource provided by a type-level aspect, a resource provided by an assembly-level aspect (as the
        // integrity checker's); a composition aspect (a generic interface too, and a clone of the composed object);
        // a method-implementation aspect on an extern method.
        [Fact]
        public void IntroducedAttributesResourcesInterfacesAndImplementationsAreSeenAtRunTime()
        {
            // Inside this verbatim string, each doubled quote stands for one quote in the woven
            // program. Main writes five lines: the introduced attribute, the lengths of both
            // resources, two calls on the composed interfaces, a call on a clone, and the extern
            // method.
            string output = this.WeaveAndRun( @"
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Reflection;

[assembly: Sign]

public class MarkAttribute : Attribute
{
    public MarkAttribute( string text, Type type ) { this.Text = text + "" "" + type.Name; }
    public string Text { get; set; }
    public int Number;
}

[Serializable]
public class Provider : TypeLevelAspect, IAspectProvider
{
    public IEnumerable<AspectInstance> ProvideAspects( object target )
    {
        ObjectConstruction mark = new ObjectConstruction( typeof(MarkAttribute).GetConstructor( new[] { typeof(string), typeof(Type) } ), ""added"", typeof(List<int>) );
        mark.NamedArguments[""Number""] = 5;
        yield return new AspectInstance( target, new CustomAttributeIntroductionAspect( mark ) );
        yield return new AspectInstance( ( (Type) target ).Assembly, new ManagedResourceIntroductionAspect( ""Res"", new byte[] { 1, 2, 3 } ) );
    }
}

[Serializable]
public class Sign : AssemblyLevelAspect, IAspectProvider
{
    public IEnumerable<AspectInstance> ProvideAspects( object target )
    {
        yield return new AspectInstance( target, new ManagedResourceIntroductionAspect( ""Files"", new byte[] { 4, 5 } ) );
    }
}

public interface IFoo { int Foo( int x ); }
public interface IBar<T> { T Get(); }
public class FooImpl : IFoo, IBar<string>
{
    private readonly object owner;
    public FooImpl( object owner ) { this.owner = owner; }
    public int Foo( int x ) { return 40 + x; }
    public string Get() { return ""bar of "" + this.owner.GetType().Name; }
}

[Serializable]
public class Compose : CompositionAspect
{
    public override object CreateImplementationObject( AdviceArgs args ) { return new FooImpl( args.Instance ); }
    protected override Type[] GetPublicInterfaces( Type targetType ) { return new[] { typeof(IFoo), typeof(IBar<string>) }; }
}

[Serializable]
public class Impl : MethodImplementationAspect
{
    public override void OnInvoke( MethodInterceptionArgs args ) { args.ReturnValue = 7 * (int) args.Arguments[0]; }
}

[Provider] [Compose] public class T { public T Copy() { return (T) this.MemberwiseClone(); } }

static class Program
{
    [Impl] static extern int Ext( int x );

    static int Main()
    {
        MarkAttribute mark = typeof(T).GetCustomAttribute<MarkAttribute>();
        Console.WriteLine( mark.Text + "" "" + mark.Number );
        Assembly assembly = typeof(T).Assembly;
        Console.WriteLine( assembly.GetManifestResourceStream( ""Res"" ).Length + "" "" + assembly.GetManifestResourceStream( ""Files"" ).Length );
        object composed = new T();
        Console.WriteLine( ( (IFoo) composed ).Foo( 2 ) + "" "" + ( (IBar<string>) composed ).Get() );
        Console.WriteLine( ( (IFoo) (object) new T().Copy() ).Foo( 3 ) );
        Console.WriteLine( Ext( 6 ) );
        return 0;
    }
}" );

            // Traced values: the attribute text is "added " plus typeof(List<int>).Name
            // ("List`1"), followed by Number 5. The resources hold 3 and 2 bytes. Foo(2) gives
            // 40+2=42, and Get names the owner type T. The clone's Foo(3) gives 43, and Ext(6)
            // gives 7*6=42.
            Assert.Equal( "added List`1 5\n3 2\n42 bar of T\n43\n42\n", output );
        }
    }
}
