/*
 * A code location given as a file, line and column, all set once in the constructor.
 */
namespace PostSharp.VisualStudio.Model.Aspects
{
    public class FileLocation : ICodeLocation
    {
        public FileLocation( string file, int line, int column )
        {
            this.File = file;
            this.Line = line;
            this.Column = column;
        }

        public string File { get; private set; }

        public int Line { get; private set; }

        public int Column { get; private set; }
    }

}
