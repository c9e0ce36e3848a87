using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        // Two aspects without advices, one declared After the other, on one method: a dependency graph of a single edge
        // is sorted (the resolver's check of commuting neighbours starts below every value the graph gives).
        [Fact]
        public void TwoAspectsWithoutAdvicesAndADependencyAreOrdered()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Aspects;
using PostSharp.Aspects.Dependencies;

[Serializable] public class A : MethodLevelAspect { }

[Serializable] [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.After, typeof(A) )]
public class B : MethodLevelAspect { }

static class Program
{
    [B] [A] static void Run() { Console.WriteLine( ""run"" ); }
    static int Main() { Run(); return 0; }
}" );

            Assert.Equal( "run\n", output );
        }
    }
}
