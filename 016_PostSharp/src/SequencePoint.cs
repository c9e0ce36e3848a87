/// <summary>
/// Holds a sequence point's token, file id, and start and end line and column as unsigned values;
/// the constructor leaves Document null.
/// </summary>
internal class SequencePoint
{
    internal uint Token;
    internal uint FileId;
    internal uint Line;
    internal uint Column;
    internal uint EndLine;
    internal uint EndColumn;
    internal SourceDocument Document;

    internal SequencePoint( uint token, uint file_id, uint line, uint column, uint endLine, uint endColumn )
    {
        this.Token = token;
        this.FileId = file_id;
        this.Line = line;
        this.Column = column;
        this.EndLine = endLine;
        this.EndColumn = endColumn;
    }
}
