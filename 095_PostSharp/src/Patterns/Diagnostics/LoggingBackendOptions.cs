using System;
using System.Globalization;
using PostSharp.Patterns.Contracts;
using PostSharp.Patterns.Diagnostics.Contexts;
using PostSharp.Patterns.Diagnostics.Formatters;
using PostSharp.Patterns.Diagnostics.Recording;
using PostSharp.Patterns.Diagnostics.RecordBuilders;
using System.Xml.Serialization;

namespace PostSharp.Patterns.Diagnostics
{
  /// <summary>
  /// Options that control the default behavior of a <see cref="LoggingBackend"/>.
  /// </summary>
  /// <remarks>
  /// <para>Options are settings that are configured for a logging backend with certain values during initialization. These values cannot be
  /// changed after the backend has been initialized.</para>
  /// <para>Properties or operations that work this way are marked with the <i>initialization-only</i> tag in the API reference.</para>
  /// </remarks>
  public class LoggingBackendOptions
  {
    /// <summary>
    /// Gets or sets a value indicating whether to ignore the logging level configured for logging <see cref="LogRecord">logging records</see>
    /// that are of the <see cref="LogRecordKind.Diagnostics"/> and <see cref="LogRecordKind.HighLevelOperation"/> kind.
    /// </summary>
    public virtual bool LogLevelIgnoredForSystemRecords => false;

    /// <summary>
    /// Gets or sets a value indicating when a <see cref="LogRecord.ContextSyntheticId">log context id</see> should be generated.
    /// </summary>
    public ContextIdGenerationStrategy ContextIdGenerationStrategy { get; set; }

    /// <summary>
    /// Gets of sets the <see cref="SyntheticIdFormatter"/> that generates the value of the
    /// <see cref="LogRecord.ContextSyntheticId"/> property.
    /// </summary>
    [Required]
    public SyntheticIdFormatter SyntheticIdFormatter { get; set; } = new DefaultSyntheticIdFormatter();

    /// <summary>
    /// Gets or sets the expected maximum length of computed <see cref="LogRecord.ContextSyntheticId">context id values</see>.
    /// </summary>
    public int SyntheticIdMaxLength { get; set; } = 1024;

    /// <summary>
    /// Gets or sets the expected maximum length of <see cref="LogRecord.Context">context strings</see>.
    /// </summary>
    public int ContextMaxLength { get; set; } = 2048;

    private string rootSyntheticId = GetDefaultRootSyntheticId();

    /// <summary>
    /// Gets or sets the value of the synthetic id of the root activity record.
    /// </summary>
    [Required]
    public string RootSyntheticId
    {
      get { return this.rootSyntheticId; }
      set
      {
        this.rootSyntheticId = value;
      }
    }

    private static string GetDefaultRootSyntheticId()
    {
      var random = new Random();
      return ( (long)random.Next() << 8 | random.Next() ).ToString( "x", CultureInfo.InvariantCulture );
    }

    private bool? includeManualLoggingSourceLineInfo;
    
    /// <summary>
    /// Gets or sets a value indicating whether the logging subsystem should include information about the source file and number line
    /// of a manual log statement.
    /// </summary>
    /// <seealso cref="LogAttributeBase.IncludeSourceLineInfo"/>
    public bool IncludeManualLoggingSourceLineInfo
    {
      get { return this.includeManualLoggingSourceLineInfo.GetValueOrDefault(); }
      set { this.includeManualLoggingSourceLineInfo = value; }
    }

    public bool IsIncludeManualLoggingSourceLineInfoSpecified => this.includeManualLoggingSourceLineInfo.HasValue;

    /// <summary>
    /// Gets or sets a value indicating whether the logging subsystem should include execution time information
    /// in the log record of a high-level activity (default is <c>false</c>).
    /// </summary>
    public bool IncludeActivityExecutionTime { get; set; }
  }
}
