using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

namespace PostSharp.VisualStudio.Debugging.Common.Reflection
{
    /// <summary>
    /// A set of points sorted by IL offset.
    /// </summary>
    public class SequencePointSet
    {
        /// <summary>
        /// The points sorted by IL offset. May be null if empty.
        /// </summary>
        private readonly SequencePoint[] sequencePoints;

        public SequencePointSet()
        {
            this.sequencePoints = null;
        }

        /// <summary>
        /// Creates a <see cref="SequencePointSet" /> from a range of <see cref="SequencePoint" />.
        /// </summary>
        /// <param name="sequencePoints">The points to copy. They are expected to be sorted by IL offset.</param>
        public SequencePointSet( IEnumerable<SequencePoint> sequencePoints )
        {
            this.sequencePoints = sequencePoints != null ? sequencePoints.ToArray() : null;
        }


        /// <summary>
        /// Finds the sequence active sequence point at a given IL offset.
        /// </summary>
        /// <param name="ilOffset">The IL offset.</param>
        /// <returns>
        /// The active sequence point, i.e. the sequence point starting the highest IL offset not bigger that the
        /// passed IL offset; or <c>null</c> if the current set is empty or does not have any such sequence point.
        /// </returns>
        public SequencePoint? GetActiveSequencePoint( int ilOffset )
        {
            // Find the point.

            if ( ( sequencePoints?.Length ?? 0 ) == 0 )
                return null;

            int i1 = 0, i2 = this.sequencePoints.Length - 1;

            // If the first element is bigger, it cannot be found in the set.
            if ( sequencePoints[i1].Offset > ilOffset )
                return null;

            // If there is only one point, check it.
            if ( i1 == i2 )
                return sequencePoints[i1];

            // If the second element is bigger, then the first one is OK.
            if ( sequencePoints[i1 + 1].Offset > ilOffset )
                return sequencePoints[i1];

            // If the last element is smaller or equal the one we are looking for, it is OK.
            if ( sequencePoints[i2].Offset <= ilOffset )
                return sequencePoints[i2];

            // We don't know where the point is but it is somewhere in the middle and we know the first
            // and the last points are not it.
            while ( true )
            {
                int i = i1 + ( i2 - i1 ) / 2;

                bool firstIsBigEnough = sequencePoints[i].Offset <= ilOffset;
                bool secondIsBigEnough = sequencePoints[i + 1].Offset > ilOffset;

                if ( firstIsBigEnough )
                {
                    if ( secondIsBigEnough )
                        return sequencePoints[i];
                    else
                        i1 = i;
                }
                else
                {
                    if ( !secondIsBigEnough )
                        break;
                    else
                        i2 = i;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a sequence point starting at a given line.
        /// </summary>
        /// <param name="startLine">The line number.</param>
        /// <returns>
        /// A sequence point having the given starting line number
        /// or <c>null</c> if there is no such sequence point.
        /// </returns>
        public SequencePoint? FindSequencePoint( int startLine )
        {
            if ( ( sequencePoints?.Length ?? 0 ) == 0 )
                return null;

            for ( int i = 0; i < this.sequencePoints.Length; i++ )
            {
                if ( sequencePoints[i].StartLine == startLine )
                    return sequencePoints[i];
            }

            return null;
        }

        /// <summary>
        /// Finds the first sequence point that is not hidden.
        /// </summary>
        /// <returns></returns>
        public SequencePoint? FindFirstNonHiddenSequencePoint()
        {
            if ( ( sequencePoints?.Length ?? 0 ) == 0 )
                return null;

            for ( int i = 0; i < this.sequencePoints.Length; i++ )
            {
                if ( !sequencePoints[i].IsHidden() )
                    return sequencePoints[i];
            }

            return null;
        }
    }
}
