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
