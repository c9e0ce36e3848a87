using System.IO;
using Xunit;

namespace PostSharp.Compiler.Hosting.Tests
{
    public partial class WeavingTests
    {
        private static readonly string[] modelLibraries = { "PostSharp.Patterns.Common", "PostSharp.Patterns.Model" };

        // [NotifyPropertyChanged]: setting a property raises PropertyChanged (the object as sender) for it and for the
        // property computed from it; the changes made by a method are raised once, when it returns; a field set to the
        // value it holds raises nothing with PreventFalsePositives; NotifyPropertyChangedServices finds the aspect.
        [Fact]
        public void NotifyPropertyChangedRaisesTheChangesOfAPropertyAndOfThePropertiesComputedFromIt()
        {
            string output = this.WeaveAndRun( @"
using System;
using System.ComponentModel;
using PostSharp.Patterns.Model;

[NotifyPropertyChanged( PreventFalsePositives = true )]
public class Person
{
    private string last;
    public string First { get; set; }
    public string Last { get { return this.last; } set { this.last = value; } }
    public string FullName => this.First + "" "" + this.Last;
    public void Rename( string first, string last ) { this.First = first; this.Last = last; this.First = first; }
}

static class Program
{
    static int Main()
    {
        Person person = new Person();
        ( (INotifyPropertyChanged) person ).PropertyChanged += ( s, e ) => Console.WriteLine( e.PropertyName + "" "" + ( s == person ) + "" "" + person.FullName );
        person.First = ""Ann"";
        person.First = ""Ann"";
        person.Rename( ""Bob"", ""Smith"" );
        NotifyPropertyChangedServices.SignalPropertyChanged( person, ""Last"" );
        return 0;
    }
}", modelLibraries );

            Assert.Equal( "First True Ann \nFullName True Ann \n" +
                          "First True Bob Smith\nFullName True Bob Smith\nLast True Bob Smith\n" +
                          "Last True Bob Smith\n", output );
        }

        // [Aggregatable] with a [Child] property: assigning the child makes the parent its Parent (ParentChanged raised),
        // the parent visits it as its child, and assigning null detaches it.
        [Fact]
        public void AggregatableChildIsAttachedToItsParentAndDetached()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Patterns.Model;

[Aggregatable] public class Folder { [Child] public Document Document { get; set; } }
[Aggregatable] public class Document { public string Title { get; set; } }

static class Program
{
    static int Main()
    {
        Folder folder = new Folder();
        Document document = new Document();
        IAggregatable child = (IAggregatable) document;
        child.ParentChanged += ( s, e ) => Console.WriteLine( ""parent "" + ( child.Parent == folder ) );
        folder.Document = document;
        ( (IAggregatable) folder ).VisitChildren( ( c, info, state ) => { Console.WriteLine( ""child "" + ( c == document ) ); return true; } );
        folder.Document = null;
        Console.WriteLine( child.Parent == null );
        return 0;
    }
}", modelLibraries );

            Assert.Equal( "parent True\nchild True\nparent False\nTrue\n", output );
        }

        // [Aggregatable] with a [Parent] field and no child: the field follows the parent, and a memberwise clone of the
        // object starts without one.
        [Fact]
        public void AggregatableCloneForgetsTheParentOfTheOriginal()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Patterns.Model;

[Aggregatable] public class Folder { [Child] public Document Document { get; set; } }
[Aggregatable] public class Document { [Parent] public Folder Folder; public Document Copy() { return (Document) this.MemberwiseClone(); } }

static class Program
{
    static int Main()
    {
        Folder folder = new Folder();
        Document document = new Document();
        folder.Document = document;
        Document copy = document.Copy();
        Console.WriteLine( ( document.Folder == folder ) + "" "" + ( copy.Folder == null ) + "" "" + ( ( (IAggregatable) copy ).Parent == null ) );
        return 0;
    }
}", modelLibraries );

            Assert.Equal( "True True True\n", output );
        }

        // The build-time checks of the annotations that are not aspects (task type "ValidateAnnotations"): [Child] on a
        // property with a body and [Pure] on a method taking a mutable class stop the build, nothing written; [Child] on a
        // static field warns and is dropped, [Child] in a class that is not aggregatable warns once the aspects are found.
        [Fact]
        public void AnnotationsThatFailTheirBuildTimeValidationAreReported()
        {
            const string program = "using PostSharp.Patterns.Model;\n[Aggregatable] public class Document { }\nstatic class Program { static int Main() { return 0; } }\n";

            Assert.Equal( 1, this.Weave( this.profile, program + "[Aggregatable] public class Folder { private Document d; [Child] public Document Document { get { return this.d; } set { this.d = value; } } }",
                                         out string output, modelLibraries ) );
            Assert.Contains( "error COM003: The [ChildAttribute] attribute cannot be applied to Document Document: only fields and automatic properties can be marked.", output );

            Assert.Equal( 1, this.Weave( this.profile, program + "public class Mutable { public int X; }\npublic static class Pure { [Pure] public static int Get( Mutable m ) { return m.X; } }",
                                         out output, modelLibraries ) );
            Assert.Contains( "error DOM004: The method Pure.Get cannot be marked as pure because one of its parameters is neither immutable nor of type object.", output );
            Assert.False( File.Exists( Path.Combine( this.directory, "out", "Program.exe" ) ) );

            Assert.Equal( 0, this.Weave( this.profile, program + "[Aggregatable] public class Folder { [Child] public static Document Shared; [Child] public Document Document { get; set; } }\n" +
                                                                 "public class Plain { [Child] public Document Document; }",
                                         out output, modelLibraries ) );
            Assert.Contains( "warning COM012: The [ChildAttribute] attribute cannot be applied to the static member Document Shared.", output );
            Assert.Contains( "warning COM013: The [PostSharp.Patterns.Model.ChildAttribute] attribute is applied to Document Document, but its declaring type Plain is not aggregatable.", output );
            Assert.Contains( "0 errors, 2 warnings", output );
        }

        // [Recordable]: the changes of an object attached to the recorder are undone and redone.
        [Fact]
        public void RecordableChangesAreUndoneAndRedone()
        {
            string output = this.WeaveAndRun( @"
using System;
using PostSharp.Patterns.Recording;

[Recordable] public class Document { public string Title { get; set; } }

static class Program
{
    static int Main()
    {
        Document document = new Document();
        Recorder recorder = RecordingServices.DefaultRecorder;
        recorder.Attach( document );
        document.Title = ""a"";
        document.Title = ""b"";
        recorder.Undo();
        Console.WriteLine( document.Title );
        recorder.Undo();
        Console.WriteLine( document.Title ?? ""null"" );
        recorder.Redo();
        recorder.Redo();
        Console.WriteLine( document.Title );
        return 0;
    }
}", modelLibraries );

            Assert.Equal( "a\nnull\nb\n", output );
        }
    }
}
