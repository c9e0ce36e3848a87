using System;
using System.Diagnostics;
using System.IO;
using PostSharp.Platform;
using PostSharp.Sdk.Binary;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;
using Xunit;

namespace PostSharp.Compiler.Engine.Tests
{
    // The round trip: a console program is compiled at test time with the C# compiler Mono ships, read into the code
    // model by a project (its loading step) and written back by the project's last task, the compile task; the
    // written program runs under Mono and prints what the original prints.
    public class RoundTripTests
    {
        private const string program = @"
using System;
using System.Collections.Generic;

interface IShape { double Area { get; } }

struct Square : IShape
{
    private readonly double side;
    public Square( double side ) { this.side = side; }
    public double Area { get { return side * side; } }
}

abstract class Animal
{
    public abstract string Speak();
    public override string ToString() { return GetType().Name + "" says "" + Speak(); }
}

sealed class Dog : Animal { public override string Speak() { return ""woof""; } }

static class Program
{
    private static readonly int[] primes = { 2, 3, 5, 7, 11, 13, 17, 19 };
    private static int counter;

    static T Max<T>( List<T> items ) where T : IComparable<T>
    {
        T best = items[0];
        foreach ( T item in items )
            if ( item.CompareTo( best ) > 0 ) best = item;
        return best;
    }

    static IEnumerable<int> Evens( int limit )
    {
        for ( int i = 0; i < limit; i += 2 ) yield return i;
    }

    static int Main( string[] args )
    {
        int sum = 0;
        foreach ( int p in primes ) sum += p;
        Console.WriteLine( ""sum of primes: "" + sum );
        Console.WriteLine( new Dog() );
        Console.WriteLine( ""max: "" + Max( new List<string> { ""pear"", ""apple"", ""quince"" } ) );
        Console.WriteLine( ""area: "" + new Square( 1.5 ).Area );
        Console.WriteLine( ""evens: "" + string.Join( "","", Evens( 9 ) ) );
        try
        {
            counter++;
            throw new InvalidOperationException( ""boom"" );
        }
        catch ( InvalidOperationException e ) when ( e.Message.Length > 0 )
        {
            Console.WriteLine( ""caught "" + e.Message );
        }
        finally
        {
            Console.WriteLine( ""finally "" + counter );
        }
        switch ( args.Length )
        {
            case 0: Console.WriteLine( ""no args"" ); break;
            case 1: Console.WriteLine( ""one arg"" ); break;
            default: Console.WriteLine( ""args"" ); break;
        }
        return 3;
    }
}
";

        public RoundTripTests()
        {
            if ( !LocalUserLicenseManager.IsInitialized )
                LocalUserLicenseManager.InitializeDirect<LocalUserLicenseManager>();

            // What a host registers on a runtime without the native strong-name interface.
            if ( !SystemServiceLocator.TryGetService( out IStrongNameService _ ) )
                SystemServiceLocator.SetService<IStrongNameService>( new ManagedStrongNameService(), true );
        }

        private static (int ExitCode, string Output) Run( string fileName, string arguments )
        {
            ProcessStartInfo startInfo = new ProcessStartInfo( fileName, arguments )
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };

            using Process process = Process.Start( startInfo );
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        [Fact]
        public void WrittenProgramRunsLikeTheOriginal()
        {
            string directory = Path.Combine( Path.GetTempPath(), "engine-roundtrip-" + Guid.NewGuid().ToString( "N" ) );
            Directory.CreateDirectory( directory );

            try
            {
                string source = Path.Combine( directory, "Program.cs" );
                string input = Path.Combine( directory, "Program.exe" );
                string output = Path.Combine( directory, "out", "Program.exe" );
                File.WriteAllText( source, program );

                var compiler = Run( "mcs", "-debug- -out:\"" + input + "\" \"" + source + "\"" );
                Assert.True( compiler.ExitCode == 0, compiler.Output );

                ProjectInvocationParameters parameters = new ProjectInvocationParameters( new[] { "default" } );
                parameters.Properties["Input"] = input;
                parameters.Properties["Output"] = output;

                using ( Project project = new Project( parameters ) )
                {
                    Assert.True( project.Load() );
                    Assert.True( project.Execute() );
                }

                var expected = Run( "mono", "\"" + input + "\"" );
                var actual = Run( "mono", "\"" + output + "\"" );
                Assert.Equal( 3, expected.ExitCode );
                Assert.Equal( expected, actual );
            }
            finally
            {
                Directory.Delete( directory, true );
            }
        }
    }
}
