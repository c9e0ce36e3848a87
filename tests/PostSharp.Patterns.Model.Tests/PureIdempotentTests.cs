/*
 * Checks, through reflection, which private static methods the Pure and Idempotent markers accept
 * at compile-time validation, judged by their parameter types.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace PostSharp.Patterns.Model.Tests
{
    public class PureIdempotentTests
    {
        private static int Sum( int a, DateTime b, object c ) => a;

        private static int Count( List<int> items ) => items.Count;

        private static int Length( string s, object o ) => s.Length;

        [Fact]
        public void MarkersRefuseMethodsWithMutableOrNonIntrinsicParameters()
        {
            // The helpers are private and static, so GetMethod needs both binding flags to find
            // them; without them it returns null.
            var sum = typeof(PureIdempotentTests).GetMethod( nameof(Sum), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static );
            var count = typeof(PureIdempotentTests).GetMethod( nameof(Count), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static );

            // Pure accepts Sum, whose parameters are an int, a DateTime and an object, but refuses
            // Count and its List<int>. Idempotent refuses both and accepts Length, whose
            // parameters are a string and an object.
            Assert.True( new PureAttribute().CompileTimeValidate( sum ) );
            Assert.False( new PureAttribute().CompileTimeValidate( count ) );

            // DateTime is immutable but not intrinsic.
            Assert.False( new IdempotentAttribute().CompileTimeValidate( sum ) );
            Assert.False( new IdempotentAttribute().CompileTimeValidate( count ) );
            Assert.True( new IdempotentAttribute().CompileTimeValidate(
                             typeof(PureIdempotentTests).GetMethod( nameof(Length), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static ) ) );
        }
    }
}
