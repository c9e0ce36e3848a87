/*
 * Internal choice between default logging options and those used for exceptions.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace PostSharp.Patterns.Diagnostics
{
	internal enum LoggingOptionsKind
	{
		Default,
		Exception
	}
}
