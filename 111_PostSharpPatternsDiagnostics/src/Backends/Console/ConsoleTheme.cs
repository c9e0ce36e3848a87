/*
 * Themes that keep a normal and a highlighted style per log level plus a set of highlighted items;
 * GetStyle returns the highlighted style for the level when the item is in the set. Freeze blocks
 * later changes to the highlighted set and copies, while Clone builds an unfrozen copy that can be
 * edited.
 */
using System;
using System.Collections.Generic;

namespace PostSharp.Patterns.Diagnostics.Backends.Console
{
    public class ConsoleTheme : IConsoleTheme
    {
        /// <summary>
        /// Both arrays are indexed by the integer value of LogLevel and have one slot per LogLevel
        /// member.
        /// </summary>
        private readonly ConsoleThemeStyle[] normalStyles;
        private readonly ConsoleThemeStyle[] highlightStyles;
        private bool frozen = false;
        /// <summary>
        /// Items in this set are drawn with the highlighted style: values such as parameters,
        /// return values, timing, exceptions and await details.
        /// </summary>
        private readonly HashSet<ConsoleThemeItem> highlightedItems =
            new HashSet<ConsoleThemeItem>()
            {
                ConsoleThemeItem.AwaitedContextId,
                ConsoleThemeItem.AwaitedMethod,
                ConsoleThemeItem.AwaitedType,
                ConsoleThemeItem.AsyncCallId,
                ConsoleThemeItem.CustomParameterValue,
                ConsoleThemeItem.ExecutionTime,
                ConsoleThemeItem.ParameterValue,
                ConsoleThemeItem.ReturnItemValue,
                ConsoleThemeItem.ReturnValue,
                ConsoleThemeItem.Exception
            };

        public ConsoleTheme(bool supportsAnsiCodes = true)
        {
            int length = Enum.GetValues(typeof(LogLevel)).Length;
            normalStyles = new ConsoleThemeStyle[length];
            highlightStyles = new ConsoleThemeStyle[length];

            // The arrays are wrapped together with this theme, so callers write styles through
            // these properties rather than through the fields.
            HightlightedStyles = new LogLevelArray<ConsoleThemeStyle>(this, highlightStyles);
            NormalStyles = new LogLevelArray<ConsoleThemeStyle>(this, normalStyles);

            SupportsAnsiCodes = supportsAnsiCodes;
        }

        /// <summary>
        /// The new instance starts unfrozen, so CopyFrom's frozen check passes even when the model
        /// is frozen.
        /// </summary>
        public ConsoleTheme(ConsoleTheme model) : this(model.SupportsAnsiCodes)
        {
            CopyFrom(model);
        }

        public LogLevelArray<ConsoleThemeStyle> NormalStyles { get; }

        public LogLevelArray<ConsoleThemeStyle> HightlightedStyles { get; }

        public void AddHightlightedItem(ConsoleThemeItem item)
        {
            // Throws InvalidOperationException once Freeze has run.
            this.CheckFrozen();
            highlightedItems.Add(item);
        }

        public void RemoveHighlightedItem(ConsoleThemeItem item)
        {
            this.CheckFrozen();
            highlightedItems.Remove(item);
        }

        private bool IsHightlighted(ConsoleThemeItem item)
        {
            return highlightedItems.Contains(item);
        }

        public bool SupportsAnsiCodes { get; }
        bool IConsoleTheme.SupportsThemeItems => true;

        public virtual ConsoleThemeStyle GetStyle(string role, LogLevel level, LogRecordKind kind, ConsoleThemeItem item)
        {
            // For example, ExecutionTime at Warning returns highlightStyles at the Warning index,
            // while an item outside the set at Warning returns normalStyles at that index; role
            // and kind are not used.
            if (IsHightlighted(item))
            {
                return highlightStyles[(int)level];
            }

            return normalStyles[(int)level];
        }

        private void CopyFrom(ConsoleTheme theme)
        {
            CheckFrozen();
            // The source's length bounds the loop; both themes size their arrays from the same
            // LogLevel count, so the lengths agree.
            for (var i = 0; i < theme.normalStyles.Length; i++)
            {
                normalStyles[i] = theme.normalStyles[i];
                highlightStyles[i] = theme.highlightStyles[i];
            }

            // Clearing first makes the copy's highlighted set match the source exactly, removing
            // the default items the constructor added, and the copy's set is a separate HashSet.
            highlightedItems.Clear();
            foreach (var e in theme.highlightedItems)
            {
                highlightedItems.Add(e);
            }
        }

        public ConsoleTheme Clone()
        {
            return new ConsoleTheme(this);
        }

        public void Freeze()
        {
            // Freezing cannot be undone; Clone is the only way back to an editable theme.
            this.frozen = true;
        }

        internal void CheckFrozen()
        {
            if (this.frozen)
            {
                throw new InvalidOperationException(
                    "The current theme can no longer be modified. Use the Clone method to create a mutable copy.");
            }
        }
    }
}
