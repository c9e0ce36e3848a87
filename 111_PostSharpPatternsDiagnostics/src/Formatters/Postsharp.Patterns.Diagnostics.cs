/*
 * Renders values and ids as text for the logging pipeline, and carries correlation data across
 * HTTP requests. The value formatters each write one kind of value into an UnsafeStringBuilder.
 * Some look up a formatter for an inner type in a FormatterRepository keyed by a formatting role.
 * DefaultSyntheticIdFormatter builds dotted ids such as "|R.b12.a3." by walking overrides, parents
 * and the root id, and it cuts long ids short with a '#' tail. LegacyHttpCorrelationProtocol reads
 * and writes the Request-Id and Correlation-Context headers, using that formatter to create child
 * ids for outgoing calls. The async context classes attach a transaction and themselves to the
 * execution-context data they push.
 */
namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// Formats an IQueryable by writing its expression tree rather than enumerating its items; a null
  /// queryable is written as the text null.
  /// </summary>
  public class QueryableFormatter :
    global::PostSharp.Patterns.Formatters.Formatter<global::System.Linq.IQueryable>
  {
    public override void Write(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::System.Linq.IQueryable value)
    {
      if (value == null)
      {
        stringBuilder.Append('n', 'u', 'l', 'l');
      }
      else
      {
        // The Expression formatter is always taken from the LoggingFormattingRole repository,
        // whatever role this formatter was resolved under.
        global::PostSharp.Patterns.Formatters.FormatterRepository<global::PostSharp.Patterns.Diagnostics.Formatters.LoggingFormattingRole>.Get<global::System.Linq.Expressions.Expression>().Write(stringBuilder, value.Expression);
      }
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// Writes at most the first five items of a sequence and counts the rest without formatting them.
  /// Seven items a to g give "[ a, b, c, d, e, and 2 more ]". Exactly five give "[ a, b, c, d, e
  /// ]", and an empty sequence gives "[]". An exception thrown while enumerating or formatting ends
  /// the text with the exception type instead of failing the log call.
  /// </summary>
  public class CollectionFormatter<TKind, T> :
    global::PostSharp.Patterns.Formatters.Formatter<global::System.Collections.Generic.IEnumerable<T>>
    where TKind : global::PostSharp.Patterns.Formatters.FormattingRole, new()
  {
    public override void Write(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::System.Collections.Generic.IEnumerable<T> value)
    {
      if (value == null)
      {
        stringBuilder.Append('n', 'u', 'l', 'l');
      }
      else
      {
        // The item formatter is resolved once per call from the repository of role TKind, so every
        // item uses the same formatter.
        global::PostSharp.Patterns.Formatters.IFormatter<T> formatter = global::PostSharp.Patterns.Formatters.FormatterRepository<TKind>.Get<T>();
        bool isFirst = true;
        bool isWritingItems = true;
        // While items are written, count is the 1-based position of the current item. After the
        // fifth item it is reset to 0 and then counts only the skipped items.
        int count = 1;
        try
        {
          foreach (T item in value)
          {
            if (isWritingItems)
            {
              if (isFirst)
              {
                stringBuilder.Append('[');
                stringBuilder.Append(' ');
              }
              else
              {
                stringBuilder.Append(',');
                stringBuilder.Append(' ');
              }
              isFirst = false;
              // An item that is reference-equal to the collection itself is written as "self"
              // instead of being formatted, so a sequence that contains itself does not recurse.
              if ((object) item == (object) value)
                stringBuilder.Append("self");
              else
                formatter.Write(stringBuilder, item);
              // The continue skips the increment, so count stays 0 until a sixth item arrives.
              // That keeps count equal to the number of items that are not shown.
              if (count == 5)
              {
                isWritingItems = false;
                count = 0;
                continue;
              }
            }
            // For a sequence of 8, this runs for items 1 to 4 while writing (count 2..5) and for
            // items 6 to 8 while counting, ending at 3.
            ++count;
          }
        }
        catch (global::System.Exception ex)
        {
          // The opening text depends on how far the output got: "[ " if no item was written, ",
          // ..., " if items were already being skipped, or ", " otherwise. For example, a failure
          // on item 3 of 10 gives "[ a, b, InvalidOperationException ]".
          if (isFirst)
          {
            stringBuilder.Append('[');
            stringBuilder.Append(' ');
          }
          else if (!isWritingItems && count > 0)
          {
            stringBuilder.Append(", ..., ");
          }
          else
          {
            stringBuilder.Append(',');
            stringBuilder.Append(' ');
          }
          stringBuilder.Append(ex.GetType().ToString());
          stringBuilder.Append(' ');
          stringBuilder.Append(']');
          return;
        }
        // isFirst still true means the loop never ran; count > 0 while not writing means items
        // were skipped; otherwise the list ended within the first five items and only needs
        // closing.
        if (isFirst)
        {
          stringBuilder.Append('[');
          stringBuilder.Append(']');
        }
        else if (!isWritingItems && count > 0)
        {
          stringBuilder.Append(", and ");
          // The skipped count is written through the int formatter of the same role, so it follows
          // that role's number formatting.
          global::PostSharp.Patterns.Formatters.FormatterRepository<TKind>.Get<int>().Write(stringBuilder, count);
          stringBuilder.Append(" more ]");
        }
        else
        {
          stringBuilder.Append(' ');
          stringBuilder.Append(']');
        }
      }
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// Writes a duration with exactly two decimals. The whole part goes through the Int64 formatter
  /// and the fraction is rounded to hundredths, so 12.5 becomes "12.50" and 3.999 becomes "4.00".
  /// </summary>
  internal class ExecutionTimeFormatter :
    global::PostSharp.Patterns.Formatters.Formatter<double>
  {
    public override void Write(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder sb,
      double value)
    {
      double wholePart = global::System.Math.Floor(value);
      // Example: 2.05 gives wholePart 2 and 100 × 0.05, which is about 5, so fraction is 5 after
      // rounding.
      int fraction = (int) global::System.Math.Round(100.0 * (value - wholePart));
      // Rounding can reach 100, as with 3.999 (99.9 rounds to 100). The carry moves it into the
      // whole part so the output never shows three fraction digits.
      if (fraction == 100)
      {
        wholePart += 1.0;
        fraction = 0;
      }
      global::PostSharp.Patterns.Formatters.Int64Formatter.Instance.Write(sb, (long) wholePart);
      sb.Append('.');
      // The padding keeps two digits: 0 becomes "00", 5 becomes "05", and 10 to 99 are written as
      // they are.
      if (fraction == 0)
        sb.Append('0', '0');
      else if (fraction <= 9)
      {
        sb.Append('0');
        global::PostSharp.Patterns.Formatters.Int32Formatter.Instance.Write(sb, fraction);
      }
      else
        global::PostSharp.Patterns.Formatters.Int32Formatter.Instance.Write(sb, fraction);
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// Writes a fixed mask instead of the value, so the content and length of the value never reach
  /// the log. It also implements IOverrideFormatter.
  /// </summary>
  public class HiddenFormatter<T> :
    global::PostSharp.Patterns.Formatters.Formatter<T>,
    global::PostSharp.Patterns.Diagnostics.Formatters.IOverrideFormatter
  {
    internal const string HiddenString = "*******";

    /// <summary>
    /// There is one shared instance per T, and the private constructor means it is obtained only
    /// through this property.
    /// </summary>
    public static global::PostSharp.Patterns.Diagnostics.Formatters.HiddenFormatter<T> Instance { get; } = new global::PostSharp.Patterns.Diagnostics.Formatters.HiddenFormatter<T>();

    private HiddenFormatter()
    {
    }

    public override void Write(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      T value)
    {
      stringBuilder.Append(HiddenString);
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// Formats a Lazy&lt;T&gt; without forcing it. The value is formatted with the TKind formatter
  /// for T only if it has already been created; otherwise "not created" is written, so logging
  /// never runs the value factory.
  /// </summary>
  public class LazyFormatter<TKind, T> :
    global::PostSharp.Patterns.Formatters.Formatter<global::System.Lazy<T>>
    where TKind : global::PostSharp.Patterns.Formatters.FormattingRole, new()
  {
    public override void Write(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::System.Lazy<T> value)
    {
      if (value == null)
        stringBuilder.Append('n', 'u', 'l', 'l');
      else if (value.IsValueCreated)
        global::PostSharp.Patterns.Formatters.FormatterRepository<TKind>.Get<T>().Write(stringBuilder, value.Value);
      else
        stringBuilder.Append("not created");
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// The formatting role whose Name is "Logging" and whose LoggingRole is "Meta". The query
  /// formatter and the baggage visitor use it as the repository key.
  /// </summary>
  public sealed class LoggingFormattingRole :
    global::PostSharp.Patterns.Formatters.FormattingRole
  {
    public override string Name
    {
      get
      {
        return "Logging";
      }
    }

    public override string LoggingRole
    {
      get
      {
        return "Meta";
      }
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// Writes the placeholder "&lt;out&gt;" for any value. It is a shared per-T singleton with a
  /// private constructor and implements IOverrideFormatter.
  /// </summary>
  public class OutFormatter<T> :
    global::PostSharp.Patterns.Formatters.Formatter<T>,
    global::PostSharp.Patterns.Diagnostics.Formatters.IOverrideFormatter
  {
    public static global::PostSharp.Patterns.Diagnostics.Formatters.OutFormatter<T> Instance { get; } = new global::PostSharp.Patterns.Diagnostics.Formatters.OutFormatter<T>();

    private OutFormatter()
    {
    }

    public override void Write(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      T value)
    {
      stringBuilder.Append("<out>");
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Formatters
{
  /// <summary>
  /// Stands in for a value by holding a string captured at construction, which is all that is kept
  /// and formatted.
  /// </summary>
  public struct RefStructSurrogate :
    global::PostSharp.Patterns.Formatters.IFormattable
  {
    private readonly string toStringValue;

    public RefStructSurrogate(string toStringValue)
    {
      this.toStringValue = toStringValue;
    }

    public void Format(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Formatters.FormattingRole role)
    {
      // A null string is written as null. Any other string is wrapped in braces, so "Span[3]"
      // becomes "{Span[3]}".
      if (this.toStringValue == null)
      {
        stringBuilder.Append('n', 'u', 'l', 'l');
      }
      else
      {
        stringBuilder.Append('{');
        stringBuilder.Append(this.toStringValue);
        stringBuilder.Append('}');
      }
    }

    /// <summary>
    /// Returns the stored string without the braces that Format adds; it may be null.
    /// </summary>
    public override string ToString()
    {
      return this.toStringValue;
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Contexts
{
  /// <summary>
  /// Base for producing the synthetic ids written for contexts and records. GenerateChildContextId
  /// is optional and throws unless a subclass overrides it.
  /// </summary>
  public abstract class SyntheticIdFormatter
  {
    public abstract void WriteContextId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext context);

    public abstract void WriteRecordId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext context);

    /// <summary>
    /// The outgoing request path of LegacyHttpCorrelationProtocol calls this when a request has no
    /// Request-Id, so a formatter that keeps this default cannot serve that path.
    /// </summary>
    public virtual string GenerateChildContextId(
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext context)
    {
      throw new global::System.NotSupportedException();
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Contexts
{
  /// <summary>
  /// Builds ids from a '|' prefix, the root synthetic id and segments made by WriteId, each ended
  /// by '.'. A trailing '_' marks ids built under a parent override. With root "R", context 12 and
  /// child 3, a context id is "|R.b12." and a record id is "|R.b12.a3.". The Hierarchical strategy
  /// walks IHierarchicalContextIdInfo parents; other strategies walk LoggingContext activation
  /// contexts.
  /// </summary>
  public class DefaultSyntheticIdFormatter :
    global::PostSharp.Patterns.Diagnostics.Contexts.SyntheticIdFormatter,
    global::System.IDisposable
  {
    /// <summary>
    /// The pooled builders are used only by GenerateChildContextId, and Dispose releases the pool.
    /// </summary>
    private readonly global::PostSharp.Patterns.Formatters.UnsafeStringBuilderPool stringBuilderPool = new global::PostSharp.Patterns.Formatters.UnsafeStringBuilderPool(512, true, 32);

    public override void WriteContextId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext context)
    {
      // The context's own strategy selects between the hierarchical chain from
      // ExecutionContextData and the global chain from the context itself.
      if (context.IdGenerationStrategy == global::PostSharp.Patterns.Diagnostics.ContextIdGenerationStrategy.Hierarchical)
        this.WriteHierarchicalId(stringBuilder, context.ExecutionContextData, context.Backend);
      else
        this.WriteGlobalId(stringBuilder, context);
    }

    public override void WriteRecordId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext context)
    {
      // A record id is the context's id with one more segment from GetNextChildId, so each call
      // also advances the context's child counter.
      if (context.IdGenerationStrategy == global::PostSharp.Patterns.Diagnostics.ContextIdGenerationStrategy.Hierarchical)
        this.WriteHierarchicalParentContextWithId(stringBuilder, (global::PostSharp.Patterns.Diagnostics.Contexts.IHierarchicalContextIdInfo) context.HierarchicalContextIdInfo, context.Backend, context.GetNextChildId());
      else
        this.WriteGlobalParentContextWithId(stringBuilder, context, context.GetNextChildId());
    }

    /// <summary>
    /// Returns a new id string for a child of context, built in a builder from the pool. The
    /// strategy here comes from the backend options, not from the context.
    /// </summary>
    public override string GenerateChildContextId(
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext context)
    {
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder = this.stringBuilderPool.GetInstance();
      try
      {
        // A thread context gets a fresh top-level id "|root.aN." from the process-wide global
        // counter instead of a path under the thread.
        if (context is global::PostSharp.Patterns.Diagnostics.Contexts.ThreadLoggingContext)
        {
          stringBuilder.Append("|");
          stringBuilder.Append(context.Backend.Options.RootSyntheticId);
          stringBuilder.Append(".");
          DefaultSyntheticIdFormatter.WriteId(stringBuilder, global::PostSharp.Patterns.Diagnostics.LoggingServices.GetNextGlobalId());
          stringBuilder.Append(".");
        }
        else if (context.Backend.Options.ContextIdGenerationStrategy == global::PostSharp.Patterns.Diagnostics.ContextIdGenerationStrategy.Hierarchical)
          this.WriteHierarchicalParentContextWithId(stringBuilder, context.HierarchicalContextIdInfo, context.Backend, context.GetNextChildId());
        else
          this.WriteGlobalParentContextWithId(stringBuilder, context, global::PostSharp.Patterns.Diagnostics.LoggingServices.GetNextGlobalId());
        // The string is taken before the finally block returns the builder, since the pool may
        // hand it out again.
        return stringBuilder.ToString();
      }
      finally
      {
        // Runs on every path, including exceptions from the id writers, so the builder always goes
        // back to the pool.
        this.stringBuilderPool.ReturnInstance(stringBuilder);
      }
    }

    /// <summary>
    /// Appends the id prefixed by one lowercase letter that encodes its digit count: 'a' for one
    /// digit, 'b' for two, and so on. So 7 becomes "a7", 42 becomes "b42" and 1234 becomes "d1234",
    /// and for non-negative ids ordinal string order follows numeric order.
    /// </summary>
    private static unsafe void WriteId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      long id)
    {
      int length = stringBuilder.Length;
      // prefixPtr points at the slot where the '_' placeholder is about to be written. It is
      // filled in only after the digits are appended, once their count is known.
      ushort* prefixPtr = (ushort*) (void*) (global::System.IntPtr) stringBuilder.Buffer + stringBuilder.Length;
      stringBuilder.Append('_');
      stringBuilder.Append(id);
      *prefixPtr = (ushort) (97 + stringBuilder.Length - (length + 1) - 1);
    }

    /// <summary>
    /// Compares only the last character and expects a non-empty string.
    /// </summary>
    private static bool EndsWith(string s, char c)
    {
      return (int) s[s.Length - 1] == (int) c;
    }

    /// <summary>
    /// Writes the parent's id and then the new segment. If the parent id ends in the override
    /// marker '_', the marker moves to the end. "X.a5_" plus child 3 becomes "X.a5.a3_", while
    /// "X.a5." becomes "X.a5.a3.".
    /// </summary>
    private void WriteHierarchicalParentContextWithId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.Contexts.IHierarchicalContextIdInfo contextData,
      global::PostSharp.Patterns.Diagnostics.LoggingBackend backend,
      long id)
    {
      this.WriteHierarchicalId(stringBuilder, contextData, backend);
      // When the parent id no longer fits, Truncate has already ended it with a global id and '#',
      // and the child segment is dropped.
      if (DefaultSyntheticIdFormatter.Truncate(stringBuilder, backend))
        return;
      int lastIndex = stringBuilder.Length - 1;
      // lastIndex is recorded before WriteId appends, so it still points at the parent's final
      // character when that character is later overwritten.
      bool endsWithUnderscore = stringBuilder[lastIndex] == '_';
      DefaultSyntheticIdFormatter.WriteId(stringBuilder, id);
      if (endsWithUnderscore)
      {
        // Overwriting the '_' with '.' turns the marker into a normal separator, and the '_'
        // appended after the new segment keeps the id marked.
        stringBuilder[lastIndex] = '.';
        stringBuilder.Append('_');
      }
      else
        stringBuilder.Append('.');
    }

    /// <summary>
    /// The global-strategy counterpart of the hierarchical writer: the same segment and '_'
    /// handling, with the parent id produced by WriteGlobalId.
    /// </summary>
    private void WriteGlobalParentContextWithId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext parentContext,
      long id)
    {
      this.WriteGlobalId(stringBuilder, parentContext);
      if (DefaultSyntheticIdFormatter.Truncate(stringBuilder, parentContext.Backend))
        return;
      int lastIndex = stringBuilder.Length - 1;
      bool endsWithUnderscore = stringBuilder[lastIndex] == '_';
      DefaultSyntheticIdFormatter.WriteId(stringBuilder, id);
      if (endsWithUnderscore)
      {
        stringBuilder[lastIndex] = '.';
        stringBuilder.Append('_');
      }
      else
        stringBuilder.Append('.');
    }

    /// <summary>
    /// Keeps room for a final segment. If fewer than 26 free characters remain, the id is cut so
    /// that ".root." plus a new global id and '#' fit, and true tells callers to stop appending.
    /// With capacity 100, length 80 and root "R", the builder is cut to 73 characters before ".R.",
    /// the id and '#' are added.
    /// </summary>
    private static bool Truncate(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.LoggingBackend context)
    {
      // Reserved characters for the tail that Truncate itself writes.
      int reservedLength = 26;
      if (stringBuilder.Capacity - stringBuilder.Length >= reservedLength)
        return false;
      string rootSyntheticId = context.Options.RootSyntheticId;
      // Subtracting the root length keeps the appended tail within the capacity, whatever the
      // length of the root id.
      stringBuilder.Truncate(stringBuilder.Capacity - reservedLength - rootSyntheticId.Length);
      stringBuilder.Append('.');
      stringBuilder.Append(rootSyntheticId);
      stringBuilder.Append('.');
      DefaultSyntheticIdFormatter.WriteId(stringBuilder, global::PostSharp.Patterns.Diagnostics.LoggingServices.GetNextGlobalId());
      stringBuilder.Append('#');
      return true;
    }

    /// <summary>
    /// Writes the id of a context under the global strategy. A root override is written as given. A
    /// parent override is followed by this context's own segment and the '_' marker. A Global
    /// context gets "|root.aN.". Any other context is written as a child of its activation context,
    /// which recurses up the chain.
    /// </summary>
    private void WriteGlobalId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext context)
    {
      if (context.SyntheticRootId != null)
      {
        string syntheticRootId = context.SyntheticRootId;
        // Character code 124 is '|'. The bar is added only when the override lacks it, so "|A" and
        // "A" both give "|A.".
        if ((int) syntheticRootId[0] != 124)
          stringBuilder.Append("|");
        stringBuilder.Append(syntheticRootId);
        if (DefaultSyntheticIdFormatter.EndsWith(syntheticRootId, '.'))
          return;
        stringBuilder.Append('.');
      }
      else
      {
        // Parent override example: parent "P", root "R", Id 5 gives "|P.R.a5_". The '_' tells
        // later writers that a separator must be moved.
        if (context.SyntheticParentId != null)
        {
          string syntheticParentId = context.SyntheticParentId;
          if ((int) syntheticParentId[0] != 124)
            stringBuilder.Append("|");
          stringBuilder.Append(syntheticParentId);
          if (!DefaultSyntheticIdFormatter.EndsWith(syntheticParentId, '.'))
            stringBuilder.Append('.');
          // The truncation check runs before the root id and segment are added, since the external
          // parent id may already be long.
          if (DefaultSyntheticIdFormatter.Truncate(stringBuilder, context.Backend))
            return;
          stringBuilder.Append(context.Backend.Options.RootSyntheticId);
          stringBuilder.Append('.');
          DefaultSyntheticIdFormatter.WriteId(stringBuilder, context.Id);
          stringBuilder.Append('_');
          return;
        }
        // This context's id becomes the last segment, either directly for Global or as the child
        // segment under the activation context.
        long id = context.Id;
        if (context.IdGenerationStrategy == global::PostSharp.Patterns.Diagnostics.ContextIdGenerationStrategy.Global)
        {
          stringBuilder.Append("|");
          stringBuilder.Append(context.Backend.Options.RootSyntheticId);
          stringBuilder.Append(".");
          DefaultSyntheticIdFormatter.WriteId(stringBuilder, id);
          stringBuilder.Append(".");
          return;
        }
        // Recursion ends at an override or at a Global context; each level appends one segment,
        // for example "|R.a1." then "|R.a1.a2.".
        this.WriteGlobalParentContextWithId(stringBuilder, context.ActivationContext, id);
      }
    }

    /// <summary>
    /// Hierarchical counterpart of WriteGlobalId. It reads the overrides, ContextId and strategy
    /// from IHierarchicalContextIdInfo and recurses through Parent instead of the activation
    /// context. contextData is marked Required.
    /// </summary>
    private void WriteHierarchicalId(
      global::PostSharp.Patterns.Formatters.UnsafeStringBuilder stringBuilder,
      [global::PostSharp.Patterns.Contracts.RequiredAttribute] global::PostSharp.Patterns.Diagnostics.Contexts.IHierarchicalContextIdInfo contextData,
      global::PostSharp.Patterns.Diagnostics.LoggingBackend backend)
    {
      // A root override ending in '.' is written unchanged; otherwise a '.' is added so a segment
      // can follow.
      string contextIdRootOverride = contextData.SyntheticIdRootOverride;
      if (contextIdRootOverride != null)
      {
        if ((int) contextIdRootOverride[0] != 124)
          stringBuilder.Append("|");
        stringBuilder.Append(contextIdRootOverride);
        if (DefaultSyntheticIdFormatter.EndsWith(contextIdRootOverride, '.'))
          return;
        stringBuilder.Append('.');
      }
      else
      {
        // Same shape as the global case: "|parent." then the root id, this context's segment and
        // the '_' marker, unless Truncate has ended the id.
        if (contextData.SyntheticIdParentOverride != null)
        {
          string contextIdParentOverride = contextData.SyntheticIdParentOverride;
          if ((int) contextIdParentOverride[0] != 124)
            stringBuilder.Append("|");
          stringBuilder.Append(contextIdParentOverride);
          if (!DefaultSyntheticIdFormatter.EndsWith(contextIdParentOverride, '.'))
            stringBuilder.Append('.');
          if (DefaultSyntheticIdFormatter.Truncate(stringBuilder, backend))
            return;
          stringBuilder.Append(backend.Options.RootSyntheticId);
          stringBuilder.Append('.');
          DefaultSyntheticIdFormatter.WriteId(stringBuilder, contextData.ContextId);
          stringBuilder.Append('_');
          return;
        }
        long contextId = contextData.ContextId;
        // A Global entry is the top of the chain. Otherwise the id is written as a child of
        // Parent, which recurses until an override or a Global entry is reached.
        if (contextData.IdGenerationStrategy == global::PostSharp.Patterns.Diagnostics.ContextIdGenerationStrategy.Global)
        {
          stringBuilder.Append("|");
          stringBuilder.Append(backend.Options.RootSyntheticId);
          stringBuilder.Append(".");
          DefaultSyntheticIdFormatter.WriteId(stringBuilder, contextId);
          stringBuilder.Append(".");
        }
        else
          this.WriteHierarchicalParentContextWithId(stringBuilder, contextData.Parent, backend, contextId);
      }
    }

    /// <summary>
    /// Disposes the builder pool whatever the value of disposing.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
      this.stringBuilderPool.Dispose();
    }

    public void Dispose()
    {
      this.Dispose(true);
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Correlation
{
  /// <summary>
  /// Pairs a transport request object with the adapter that knows how to read it. Every member
  /// forwards to the adapter and passes Request, so this struct holds no header logic of its own.
  /// </summary>
  public readonly struct CorrelationRequest
  {
    public global::System.Object Request { get; }

    internal global::PostSharp.Patterns.Diagnostics.Correlation.ICorrelationRequestAdapter Adapter { get; }

    public CorrelationRequest(
      global::System.Object request,
      global::PostSharp.Patterns.Diagnostics.Correlation.ICorrelationRequestAdapter adapter)
    {
      this.Request = request;
      this.Adapter = adapter;
    }

    /// <summary>
    /// Returns the adapter's result. On true, values holds the header's values as the adapter
    /// reports them.
    /// </summary>
    public bool TryGetHeader(
      string name,
      out global::System.Collections.Generic.IEnumerable<string> values)
    {
      return this.Adapter.TryGetHeader(this.Request, name, out values);
    }

    public void AddHeader(string name, string value)
    {
      this.Adapter.AddHeader(this.Request, name, value);
    }

    public void RemoveHeader(string name)
    {
      this.Adapter.RemoveHeader(this.Request, name);
    }

    public global::PostSharp.Patterns.Diagnostics.Correlation.CorrelationRequestDirection Direction
    {
      get
      {
        return this.Adapter.Direction;
      }
    }

    public string RemoteHost
    {
      get
      {
        return this.Adapter.GetRemoteHost(this.Request);
      }
    }

    public int RemotePort
    {
      get
      {
        return this.Adapter.GetRemotePort(this.Request);
      }
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Correlation
{
  /// <summary>
  /// Implements request correlation over the Request-Id and Correlation-Context HTTP headers.
  /// Incoming requests set the activity's parent id and properties. Outgoing requests get an id and
  /// the baggage properties of the parent context. Both directions first ask the trust predicate
  /// and do nothing for requests it rejects.
  /// </summary>
  public sealed class LegacyHttpCorrelationProtocol :
    global::PostSharp.Patterns.Diagnostics.Correlation.ICorrelationProtocol
  {
    /// <summary>
    /// Correlation-Context entries are split on commas only; whitespace around names and values is
    /// trimmed later.
    /// </summary>
    private static readonly char[] separators = new char[1]
    {
      ','
    };
    /// <summary>
    /// Decides per request whether its headers are read or written; it is set by a constructor and
    /// never null.
    /// </summary>
    private readonly global::System.Predicate<global::PostSharp.Patterns.Diagnostics.Correlation.CorrelationRequest> isTrustedRequestPredicate;

    /// <summary>
    /// This constructor installs a predicate that accepts every request.
    /// </summary>
    [global::System.Obsolete("This constructor may enable security weaknesses. This Use the other constructor and filter trusted requests.")]
    public LegacyHttpCorrelationProtocol()
    {
      this.isTrustedRequestPredicate = (global::System.Predicate<global::PostSharp.Patterns.Diagnostics.Correlation.CorrelationRequest>) (_ => true);
    }

    /// <summary>
    /// Throws ArgumentNullException for a null predicate, so the field is always callable.
    /// </summary>
    public LegacyHttpCorrelationProtocol(
      global::System.Predicate<global::PostSharp.Patterns.Diagnostics.Correlation.CorrelationRequest> isTrustedRequestPredicate)
    {
      if (isTrustedRequestPredicate == null)
        throw new global::System.ArgumentNullException(nameof (isTrustedRequestPredicate));
      this.isTrustedRequestPredicate = isTrustedRequestPredicate;
    }

    /// <summary>
    /// Returns default options, so this protocol requests nothing special for incoming requests.
    /// </summary>
    global::PostSharp.Patterns.Diagnostics.Correlation.IncomingRequestOptions global::PostSharp.Patterns.Diagnostics.Correlation.ICorrelationProtocol.GetIncomingRequestOptions(
      in global::PostSharp.Patterns.Diagnostics.Correlation.CorrelationRequest request)
    {
      return default(global::PostSharp.Patterns.Diagnostics.Correlation.IncomingRequestOptions);
    }

    /// <summary>
    /// Maps incoming headers onto the options of the activity being opened. The first Request-Id
    /// value becomes the synthetic parent id, and each name=value pair in Correlation-Context
    /// becomes a string property of the activity data.
    /// </summary>
    void global::PostSharp.Patterns.Diagnostics.Correlation.ICorrelationProtocol.ProcessIncomingRequest(
      in global::PostSharp.Patterns.Diagnostics.Correlation.CorrelationRequest request,
      ref global::PostSharp.Patterns.Diagnostics.OpenActivityOptions openActivityOptions)
    {
      if (!this.isTrustedRequestPredicate(request))
        return;
      string requestId = (string) null;
      global::System.Collections.Generic.IEnumerable<string> values;
      // Only the first value of a repeated Request-Id header is used.
      if (request.TryGetHeader("Request-Id", out values))
        requestId = global::System.Linq.Enumerable.FirstOrDefault<string>(values);
      // A missing or empty Request-Id makes the new activity a synthetic root, so it starts its
      // own id chain instead of continuing the caller's.
      if (!string.IsNullOrEmpty(requestId))
        openActivityOptions.SyntheticParentId = requestId;
      else
        openActivityOptions.IsSyntheticRootId = true;
      global::PostSharp.Patterns.Diagnostics.Custom.LogEventData data = openActivityOptions.Data;
      // Example: "a=1, b = 2,c" yields properties a="1" and b="2". "c" has no '=' and is skipped,
      // as is any entry starting with '='.
      if (request.TryGetHeader("Correlation-Context", out values))
      {
        foreach (string header in values)
        {
          if (!string.IsNullOrEmpty(header))
          {
            foreach (string item in header.Split(LegacyHttpCorrelationProtocol.separators, global::System.StringSplitOptions.RemoveEmptyEntries))
            {
              int equalsIndex = item.IndexOf('=');
              if (equalsIndex > 0)
              {
                string propertyName = item.Substring(0, equalsIndex).Trim();
                string propertyValue = item.Substring(equalsIndex + 1).Trim();
                // Every property parsed from the header gets this same option set and no custom
                // formatter.
                global::PostSharp.Patterns.Diagnostics.Custom.LoggingPropertyOptions options = new global::PostSharp.Patterns.Diagnostics.Custom.LoggingPropertyOptions(false, false, true, false, (global::PostSharp.Patterns.Formatters.IFormatter) null);
                data = data.WithAdditionalProperty<string>(propertyName, propertyValue, ref options);
              }
            }
            // The accumulated data is written back after each non-empty header value, so
            // properties from several header values add up.
            openActivityOptions.Data = data;
          }
        }
      }
    }

    /// <summary>
    /// Ensures an outgoing request carries a Request-Id and appends the parent context's baggage
    /// properties to Correlation-Context.
    /// </summary>
    void global::PostSharp.Patterns.Diagnostics.Correlation.ICorrelationProtocol.ProcessOutgoingRequest(
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContext parentContext,
      in global::PostSharp.Patterns.Diagnostics.Correlation.CorrelationRequest request,
      ref global::PostSharp.Patterns.Diagnostics.OpenActivityOptions openActivityOptions)
    {
      if (!this.isTrustedRequestPredicate(request))
        return;
      string requestId = (string) null;
      global::System.Collections.Generic.IEnumerable<string> values;
      if (request.TryGetHeader("Request-Id", out values))
        requestId = global::System.Linq.Enumerable.FirstOrDefault<string>(values);
      // Without a caller-supplied Request-Id, a child id of the parent context is generated, marks
      // the activity as a synthetic root and is added as the header. An existing header is left in
      // place.
      if (requestId == null)
      {
        requestId = parentContext.Backend.Options.SyntheticIdFormatter.GenerateChildContextId(parentContext);
        openActivityOptions.SyntheticRootId = requestId;
        openActivityOptions.IsSyntheticRootId = true;
        request.AddHeader("Request-Id", requestId);
      }
      // State starts empty; the visitor fills StringBuilder only if at least one baggage property
      // is visited.
      global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.State state = default(global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.State);
      global::PostSharp.Patterns.Diagnostics.Custom.LoggingPropertyVisitorOptions visitorOptions = new global::PostSharp.Patterns.Diagnostics.Custom.LoggingPropertyVisitorOptions(false, true, false);
      parentContext.VisitProperties<global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.State>(global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.Instance, ref state, in visitorOptions);
      // A null builder means no baggage property was found, so Correlation-Context is left
      // untouched.
      if ((object) state.StringBuilder == null)
        return;
      global::System.Collections.Generic.IEnumerable<string> existingValues;
      // A single existing value is replaced by that value, ", " and the new pairs, giving one
      // combined header. With no value or several values, a separate header value is added.
      if (request.TryGetHeader("Correlation-Context", out existingValues) && global::System.Linq.Enumerable.Count<string>(existingValues) == 1)
      {
        request.RemoveHeader("Correlation-Context");
        request.AddHeader("Correlation-Context", global::System.Linq.Enumerable.Single<string>(existingValues) + ", " + state.StringBuilder.ToString());
      }
      else
        request.AddHeader("Correlation-Context", state.StringBuilder.ToString());
    }

    /// <summary>
    /// Collects baggage properties into one "name=value, name=value" string. It reuses a per-thread
    /// HashSet and builder, which are cleared at the first visit of each pass, so the text must be
    /// taken with ToString before the next pass on the same thread.
    /// </summary>
    private class BaggageVisitor :
      global::PostSharp.Patterns.Diagnostics.Custom.ILoggingPropertyVisitor<global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.State>
    {
      public static readonly global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor Instance = new global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor();
      /// <summary>
      /// One set and one 1024-character builder exist per thread. They are created lazily by the
      /// ThreadLocal factories and shared by every pass on that thread.
      /// </summary>
      private static readonly global::System.Threading.ThreadLocal<global::System.Collections.Generic.HashSet<string>> visitedPropertiesInstance = new global::System.Threading.ThreadLocal<global::System.Collections.Generic.HashSet<string>>((global::System.Func<global::System.Collections.Generic.HashSet<string>>) (() => new global::System.Collections.Generic.HashSet<string>()));
      private static readonly global::System.Threading.ThreadLocal<global::PostSharp.Patterns.Formatters.UnsafeStringBuilder> stringBuilderInstance = new global::System.Threading.ThreadLocal<global::PostSharp.Patterns.Formatters.UnsafeStringBuilder>((global::System.Func<global::PostSharp.Patterns.Formatters.UnsafeStringBuilder>) (() => new global::PostSharp.Patterns.Formatters.UnsafeStringBuilder(1024, true)));

      public void Visit<TValue>(
        string name,
        TValue value,
        in global::PostSharp.Patterns.Diagnostics.Custom.LoggingPropertyOptions options,
        ref global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.State state)
      {
        // Properties not flagged as baggage are ignored and do not claim the builder.
        if (!options.IsBaggage)
          return;
        // The first baggage property of a pass takes the thread's set and clears it, dropping
        // names left over from an earlier pass.
        if (state.VisitedProperties == null)
        {
          state.VisitedProperties = global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.visitedPropertiesInstance.Value;
          state.VisitedProperties.Clear();
        }
        // Names already visited are skipped, so if a name appears twice the first value visited is
        // kept.
        if (!state.VisitedProperties.Add(name))
          return;
        if ((object) state.StringBuilder == null)
        {
          state.StringBuilder = global::PostSharp.Patterns.Diagnostics.Correlation.LegacyHttpCorrelationProtocol.BaggageVisitor.stringBuilderInstance.Value;
          state.StringBuilder.Clear();
        }
        if (state.StringBuilder.Length > 0)
          state.StringBuilder.Append(", ");
        state.StringBuilder.Append(name);
        state.StringBuilder.Append('=');
        // The property's own formatter is used if it has one; otherwise the Logging-role formatter
        // for TValue is used.
        global::PostSharp.Patterns.Formatters.IFormatter formatter = options.Formatter ?? (global::PostSharp.Patterns.Formatters.IFormatter) global::PostSharp.Patterns.Formatters.FormatterRepository<global::PostSharp.Patterns.Diagnostics.Formatters.LoggingFormattingRole>.Get<TValue>();
        // Values are written unquoted, so a string property user="ann" appears as user=ann.
        global::PostSharp.Patterns.Formatters.FormattingOptions formattingOptions = global::PostSharp.Patterns.Formatters.FormattingOptions.Unquoted;
        global::PostSharp.Patterns.Formatters.FormatterExtensions.WithOptions(formatter, formattingOptions).Write(state.StringBuilder, (object) value);
      }

      /// <summary>
      /// Carries the borrowed builder and set between Visit calls of one pass; both are null until
      /// the first baggage property arrives.
      /// </summary>
      public struct State
      {
        public global::PostSharp.Patterns.Formatters.UnsafeStringBuilder StringBuilder;
        public global::System.Collections.Generic.HashSet<string> VisitedProperties;
      }
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Contexts
{
  /// <summary>
  /// Async context for a custom activity. It keeps the OpenActivityOptions it was opened with and
  /// answers the kind, hidden flag and synthetic ids from them. It can own a LoggingTransaction,
  /// which it places in the execution-context data and closes on dispose.
  /// </summary>
  public class AsyncCustomActivityLoggingContext :
    global::PostSharp.Patterns.Diagnostics.Contexts.AsyncLoggingContext,
    global::PostSharp.Patterns.Diagnostics.Contexts.ICustomActivityLoggingContext,
    global::PostSharp.Patterns.Diagnostics.Contexts.ILoggingContext,
    global::System.IDisposable
  {
    private global::PostSharp.Patterns.Diagnostics.OpenActivityOptions options;
    private global::PostSharp.Patterns.Diagnostics.Transactions.LoggingTransaction transaction;

    public override global::PostSharp.Patterns.Diagnostics.Transactions.LoggingTransaction DefinedTransaction
    {
      get
      {
        return this.transaction;
      }
    }

    public double StartTimestamp { get; private set; }

    public global::PostSharp.Patterns.Diagnostics.LogActivityKind CustomActivityKind
    {
      get
      {
        return this.options.Kind;
      }
    }

    public override bool IsHidden
    {
      get
      {
        return this.options.IsHidden;
      }
    }

    public override string SyntheticRootId
    {
      get
      {
        return this.options.SyntheticRootId;
      }
    }

    public override string SyntheticParentId
    {
      get
      {
        return this.options.SyntheticParentId;
      }
    }

    public AsyncCustomActivityLoggingContext(
      global::PostSharp.Patterns.Diagnostics.LoggingBackend backend)
      : base(backend, global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContextKind.AsyncCustomActivity)
    {
    }

    internal global::PostSharp.Aspects.AsyncCallId Task { get; private set; }

    /// <summary>
    /// Opening order matters: a transaction may replace the type source, then the base opens
    /// without a thread context, then the options, start time and current task are stored before
    /// the id is generated and the context data is pushed.
    /// </summary>
    public virtual void Open(
      global::PostSharp.Patterns.Diagnostics.LoggingTypeSource typeSource,
      in global::PostSharp.Patterns.Diagnostics.OpenActivityOptions options)
    {
      // A transaction is opened only when required and the backend agrees. In that case the type
      // source is looked up again from the current local verbosity configuration, bypassing the
      // cache.
      if (options.TransactionRequirement.RequiresTransaction && this.Backend.TryOpenTransaction(typeSource, in options, out this.transaction))
        typeSource = this.Backend.CurrentContextLocalConfiguration.Verbosity.GetSourceIgnoringCache(typeSource.Role, typeSource.SourceType, typeSource.FullName);
      global::PostSharp.Patterns.Diagnostics.Contexts.ThreadLoggingContext threadLoggingContext = (global::PostSharp.Patterns.Diagnostics.Contexts.ThreadLoggingContext) null;
      global::PostSharp.Patterns.Diagnostics.LoggingTypeSource activityTypeSource = typeSource;
      global::PostSharp.Patterns.Diagnostics.Custom.LogEventData data = options.Data;
      this.Open(activityTypeSource, ref threadLoggingContext, in data);
      // The synthetic id properties read this.options, so the options are stored before GenerateId
      // and PushExecutionContextData run.
      this.options = options;
      // StartTimestamp is set only when IncludeActivityExecutionTime is on; otherwise it keeps its
      // previous value.
      if (base.Backend.Options.IncludeActivityExecutionTime)
        this.StartTimestamp = global::PostSharp.Patterns.Diagnostics.LoggingServices.CurrentTimestamp;
      this.Task = global::PostSharp.Patterns.Diagnostics.AwaitInstrumentationServices.CurrentTask;
      // IsSyntheticRootId from the options is passed to GenerateId.
      this.GenerateId(options.IsSyntheticRootId);
      this.PushExecutionContextData();
    }

    /// <summary>
    /// Asks for new data whenever a transaction is defined, so the transaction can be set on data
    /// owned by this context.
    /// </summary>
    protected override global::PostSharp.Patterns.Diagnostics.LoggingExecutionContextData GetExecutionContextData(
      global::PostSharp.Patterns.Diagnostics.LoggingExecutionContextData current,
      bool requireNew)
    {
      global::PostSharp.Patterns.Diagnostics.LoggingExecutionContextData loggingExecutionContextData = base.GetExecutionContextData(current, requireNew || this.DefinedTransaction != null);
      if (this.DefinedTransaction != null)
        loggingExecutionContextData.Transaction = this.transaction;
      return loggingExecutionContextData;
    }

    public override void SetWaitDependency(object waited)
    {
    }

    /// <summary>
    /// The transaction is closed before base disposal and disposed after it, and the options are
    /// reset so the context holds no request data afterwards.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      this.transaction?.Close();
      base.Dispose(disposing);
      this.options = default(global::PostSharp.Patterns.Diagnostics.OpenActivityOptions);
      this.transaction?.Dispose();
      this.transaction = (global::PostSharp.Patterns.Diagnostics.Transactions.LoggingTransaction) null;
    }
  }
}

namespace PostSharp.Patterns.Diagnostics.Contexts
{
  /// <summary>
  /// Base for async contexts. IsAsync is sealed to true, and each context marks the
  /// execution-context data it creates as belonging to itself.
  /// </summary>
  public abstract class AsyncLoggingContext :
    global::PostSharp.Patterns.Diagnostics.Contexts.SuspendableLoggingContext
  {
    public sealed override bool IsAsync
    {
      get
      {
        return true;
      }
    }

    internal AsyncLoggingContext(
      global::PostSharp.Patterns.Diagnostics.LoggingBackend backend,
      global::PostSharp.Patterns.Diagnostics.Contexts.LoggingContextKind kind)
      : base(backend, kind)
    {
    }

    /// <summary>
    /// Always asks the base for new data, whatever requireNew says, then records this context as
    /// the data's AsyncLoggingContext.
    /// </summary>
    protected override global::PostSharp.Patterns.Diagnostics.LoggingExecutionContextData GetExecutionContextData(
      global::PostSharp.Patterns.Diagnostics.LoggingExecutionContextData current,
      bool requireNew)
    {
      global::PostSharp.Patterns.Diagnostics.LoggingExecutionContextData loggingExecutionContextData = base.GetExecutionContextData(current, true);
      loggingExecutionContextData.AsyncLoggingContext = (global::PostSharp.Patterns.Diagnostics.Contexts.AsyncLoggingContext) this;
      return loggingExecutionContextData;
    }
  }
}
