/*
 * Describes a span of source text and merges spans into one. A location holds a source file, start
 * and end line and column, and a sequence-point flag. The two shared sentinels, Hidden and
 * Undefined, have a null file and zero coordinates. The pairwise Combine checks these sentinels,
 * then equality, then a file mismatch, then containment through IsSubsetOf, and otherwise builds a
 * span covering both. Equals compares by value, and the sentinel checks in Combine rely on that.
 */
using System;

namespace PostSharp.Reflection.Syntax {
    public class SyntaxLocation {

        /// <summary>
        /// Hidden and Undefined differ only in IsSequencePoint (true here, false below), so that
        /// flag is the only thing that lets Equals tell them apart.
        /// </summary>
        public static readonly SyntaxLocation Hidden = new SyntaxLocation(true);
        public static readonly SyntaxLocation Undefined = new SyntaxLocation(false);
        public string SourceFile { get; private set; }
        public int StartLine { get; private set; }
        public int StartColumn { get; private set; }
        public int EndLine { get; private set; }
        public int EndColumn { get; private set; }
        public bool IsSequencePoint { get; private set; }

        /// <summary>
        /// Used only for the sentinels. It leaves SourceFile null and every coordinate zero, which
        /// the public constructor can never produce.
        /// </summary>
        private SyntaxLocation(bool isSequencePoint) {
            IsSequencePoint = isSequencePoint;
        }

        /// <summary>
        /// Only the file is checked. Coordinates are stored as given, with no check that the start
        /// comes before the end.
        /// </summary>
        public SyntaxLocation(string sourceFile, int startLine, int startColumn, int endLine, int endColumn, bool isSequencePoint) {
            if (sourceFile == null)
                throw new ArgumentNullException("sourceFile");
            SourceFile = sourceFile;
            StartLine = startLine;
            StartColumn = startColumn;
            EndLine = endLine;
            EndColumn = endColumn;
            IsSequencePoint = isSequencePoint;
        }

        /// <summary>
        /// Folds left, pairwise. For example, [a, b, c] becomes Combine(Combine(a, b), c). A single
        /// element is returned unchanged. Null elements are absorbed by the pairwise null rules,
        /// and an array of only nulls yields null.
        /// </summary>
        public static SyntaxLocation Combine(params SyntaxLocation[] locations) {
            if (locations == null || locations.Length == 0) {
                return Hidden;
            }

            SyntaxLocation location = locations[0];

            for (int i = 1; i < locations.Length; i++) {
                location = Combine(location, locations[i]);
            }

            return location;
        }

        /// <summary>
        /// Undefined absorbs every other value, while Hidden gives way to the other location. Two
        /// Hidden values stay Hidden.
        /// </summary>
        public static SyntaxLocation Combine(SyntaxLocation location1, SyntaxLocation location2) {
            if (location1 == null && location2 == null) {
                return null;
            } else if (location1 == null) {
                return location2;
            } else if (location2 == null) {
                return location1;
            }

            bool isHidden1 = location1.Equals(Hidden);
            bool isHidden2 = location2.Equals(Hidden);

            bool isUndefined1 = location1.Equals(Undefined);
            bool isUndefined2 = location2.Equals(Undefined);

            if (isUndefined1 || isUndefined2) {
                return Undefined;
            } else {
                if (isHidden1 && isHidden2) {
                    return Hidden;
                } else if (isHidden1) {
                    return location2;
                } else if (isHidden2) {
                    return location1;
                } else {
                    if (location1.Equals(location2)) {
                        return location1;
                    } else if (location1.SourceFile != location2.SourceFile) {
                        return Undefined;
                    } else if (location1.IsSubsetOf(location2)) {
                        return location2;
                    } else if (location2.IsSubsetOf(location1)) {
                        return location1;
                    } else {
                        // Takes the earliest start and the latest end, and the result is never a
                        // sequence point. For example, (f,2,4,5,10) and (f,4,1,7,3) give
                        // (f,2,4,7,3). On a tie, the start column is the smaller one and the end
                        // column the larger one.
                        return new SyntaxLocation(location1.SourceFile,
                                                  Math.Min(location1.StartLine, location2.StartLine),
                                                  location1.StartLine == location2.StartLine ? Math.Min(location1.StartColumn, location2.StartColumn) :
                                                        (location1.StartLine < location2.StartLine ? location1.StartColumn : location2.StartColumn),
                                                  Math.Max(location1.EndLine, location2.EndLine),
                                                  location1.EndLine == location2.EndLine ? Math.Max(location1.EndColumn, location2.EndColumn) :
                                                        (location1.EndLine > location2.EndLine ? location1.EndColumn : location2.EndColumn),
                                                  false);
                    }
                }
            }
        }

        /// <summary>
        /// Tests for inclusive containment. Spans that share an edge still count as a subset.
        /// </summary>
        private bool IsSubsetOf(SyntaxLocation other) {
            // When both lines lie strictly inside the other span, the columns do not matter.
            if (StartLine > other.StartLine && EndLine < other.EndLine) {
                return true;
            } else if ((StartLine > other.StartLine || (StartLine == other.StartLine && StartColumn >= other.StartColumn)) &&
                       (EndLine < other.EndLine || (EndLine == other.EndLine && EndColumn <= other.EndColumn))) {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj) {
            if (object.ReferenceEquals(this, obj)) return true;
            SyntaxLocation other = obj as SyntaxLocation;
            return null != other &&
                   SourceFile == other.SourceFile &&
                   StartLine == other.StartLine &&
                   EndLine == other.EndLine &&
                   StartColumn == other.StartColumn &&
                   EndColumn == other.EndColumn &&
                   IsSequencePoint == other.IsSequencePoint;
        }

        /// <summary>
        /// Leaves out IsSequencePoint, so Hidden and Undefined hash alike, though Equals still
        /// separates them.
        /// </summary>
        public override int GetHashCode() {
            return (SourceFile == null ? 0 : SourceFile.GetHashCode()) ^ StartLine.GetHashCode() ^ EndLine.GetHashCode() ^ StartColumn.GetHashCode() ^ EndColumn.GetHashCode();
        }
    }
}
