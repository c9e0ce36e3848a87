using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // An instance-level aspect introduces an interface (called through it) and a method (found by reflection) and
        // imports a property: each object, and each memberwise clone of it, has its own aspect instance, initialized once
        // the property is imported into it. An advice-based aspect runs its entry advice on the method its pointcut
        // selects.
        [Fact]
        public void AnInstanceLevelAspectIntroducesAndImportsMembersAndAnAdviceRunsWhereItsPointcutSelects()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;

public interface IGreeter { string Greet(); }

[Serializable] [IntroduceInterface( typeof(IGreeter) )]
public class Greeting : InstanceLevelAspect, IGreeter
{
    [ImportMember( ""Name"" )] public Property<string> Name;
    [IntroduceMember] public string Hello() { return ""hello from "" + Name.Get(); }
    public string Greet() { return ""greet "" + Name.Get(); }
    public override void RuntimeInitializeInstance() { Console.WriteLine( ""init "" + Name.Get() ); }
}

[Serializable]
public class EntryAdvice : MethodLevelAspect
{
    [OnMethodEntryAdvice, MulticastPointcut( Targets = MulticastTargets.Method )]
    public void OnEntry( MethodExecutionArgs args ) { Console.WriteLine( ""advice entry "" + args.Method.Name ); }
}

[Greeting]
public class Person
{
    public string Name { get; set; }
    public Person Copy() { return (Person) this.MemberwiseClone(); }
}

static class Program
{
    [EntryAdvice] static void Run() { Console.WriteLine( ""run"" ); }

    static int Main()
    {
        Person ann = new Person { Name = ""Ann"" };
        Person bob = ann.Copy();
        bob.Name = ""Bob"";
        Console.WriteLine( ((IGreeter) (object) ann).Greet() );
        Console.WriteLine( ((IGreeter) (object) bob).Greet() );
        Console.WriteLine( ann.GetType().GetMethod( ""Hello"" ).Invoke( ann, null ) );
        Run();
        return 0;
    }
}" );

            Assert.Equal( "init \ninit Ann\ngreet Ann\ngreet Bob\nhello from Ann\nadvice entry Run\nrun\n", output );
        }
    }
}
