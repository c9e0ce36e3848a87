/*
 * Collects the distinct types that are processed under the Essentials license and totals their
 * lines of code through the injected service. The set ignores duplicates, so Count and
 * GetAllLinesOfCode count each type once.
 */
using System.Collections.Generic;
using System.Linq;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode;

namespace PostSharp.Sdk.Extensibility.Licensing;

internal class FreeLinesOfCodeCounter
{
    private readonly IGetLinesOfCodePerTypeService linesOfCodeService;
    private readonly HashSet<TypeDefDeclaration> types = new();

    public FreeLinesOfCodeCounter(IGetLinesOfCodePerTypeService linesOfCodeService)
    {
        this.linesOfCodeService = linesOfCodeService;
    }

    public int Count => this.types.Count;

    public IEnumerable<TypeDefDeclaration> Types => this.types;


    public void Add(TypeDefDeclaration targetType)
    {
        // The null-conditional call skips the argument list when tracing is off, so the line count
        // is computed here only for the trace.
        LicensingTrace.Licensing?.WriteLine(
            "Type {0} is processed by Essentials License, and it contains {1} lines of code.", targetType, this.linesOfCodeService.GetLinesOfCodeOfType(targetType));
        this.types.Add(targetType);
    }

    /// <summary>
    /// Asks the service for each stored type on every call; the total is not cached.
    /// </summary>
    public int GetAllLinesOfCode() => this.types.Sum(this.linesOfCodeService.GetLinesOfCodeOfType);
}
