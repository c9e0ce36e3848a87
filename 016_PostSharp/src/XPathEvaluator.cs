/*
 * Evaluates XPath expressions for a project and reduces each result to a string. EvaluateXPath
 * first checks the module's license. It then compiles the expression against a QueryContext,
 * caches the compiled form by its text, and runs it over a one-element placeholder document.
 * QueryContext maps any variable name to a ProjectVariable that reads the project property of that
 * name, and provides has-plugin and environment functions. Failures are reported as message PS0205
 * and give null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Xml.XPath;
using System.Xml.Xsl;
using PostSharp;
using PostSharp.Extensibility;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Licensing;

internal class XPathEvaluator
{
	private readonly Project project;
	readonly QueryContext context;
	/// <summary>
	/// Placeholder document with a single empty Node element; it only supplies a navigator, so
	/// useful results come from variables and functions rather than document content.
	/// </summary>
	readonly XPathDocument document = new XPathDocument( new System.IO.StringReader( "<Node></Node>" ) );
	readonly Dictionary<string, XPathExpression> compiledExpressions = new Dictionary<string, XPathExpression>();

	public XPathEvaluator( Project project )
	{
		this.project = project;
		this.context = new QueryContext( this );
	}

	public string EvaluateXPath( string expression )
	{
        if(!LicenseManager.TestApiAgainstLicense(project.Module, SeverityType.Error, LicenseRequirement.XPath, false))
        {
			return null;
        }

		try
		{
			XPathExpression compiledExpression;
			// Each distinct expression text is compiled once and reused by later calls.
			if ( !compiledExpressions.TryGetValue( expression, out compiledExpression ) )
			{
				compiledExpression = XPathExpression.Compile( expression, context );
				compiledExpressions.Add( expression, compiledExpression );
			}

			object result = this.document.CreateNavigator().Evaluate( compiledExpression );
            if (result == null)
                return null;

            // The string test must come before the IEnumerable test, because a string is itself
            // enumerable and would otherwise be reduced to its first character.
            string resultAsString = result as string;
            if (resultAsString != null)
                return resultAsString;

            // Node-set results are enumerable; only the first item is kept, and an empty set gives
            // null.
            IEnumerable enumresult = result as IEnumerable;
            if(enumresult != null)
            {
                IEnumerator enumerator = enumresult.GetEnumerator();

                if (!enumerator.MoveNext())
                    return null;

                result = enumerator.Current;
            }

            // Booleans and numbers are formatted by Convert.ToString, so a true result gives
            // "True".
            return Convert.ToString(result);
		}
		catch ( Exception e )
		{
			// Compilation and evaluation errors end here: they are reported with the expression
			// and the exception message, and the caller gets null, as with a license failure.
			SdkMessageSource messageSource = CoreMessageSource.Instance;
			messageSource.Write( MessageLocation.Unknown, SeverityType.Error, "PS0205", expression, e.Message );
			return null;
		}
	}

	private class QueryContext : XsltContext
	{
		private readonly XPathEvaluator parent;
		/// <summary>
		/// Both lookups ignore case, so "Has-Plugin" resolves like "has-plugin".
		/// </summary>
		private readonly Dictionary<string, IXsltContextVariable> variables = new Dictionary<string, IXsltContextVariable>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, IXsltContextFunction> functions = new Dictionary<string, IXsltContextFunction>(StringComparer.OrdinalIgnoreCase);

		public QueryContext( XPathEvaluator parent )
		{
			this.parent = parent;
			this.functions.Add( "has-plugin", new HasPluginFunction( this.parent ) );
			this.functions.Add( "environment", EnvironmentFunction.Instance );
		}


		/// <summary>
		/// The prefix is ignored and every name resolves. A ProjectVariable is created on first
		/// request and reused afterwards, but its value is still read at each evaluation.
		/// </summary>
		public override IXsltContextVariable ResolveVariable( string prefix, string name )
		{
			IXsltContextVariable result;
			if ( !variables.TryGetValue( name, out result ) )
			{
				result = new ProjectVariable( this.parent, name );
				this.variables.Add( name, result );
			}

			return result;
		}

		/// <summary>
		/// Prefix and argument types are ignored; names other than the two registered functions
		/// give null.
		/// </summary>
		public override IXsltContextFunction ResolveFunction( string prefix, string name, XPathResultType[] argTypes )
		{
			IXsltContextFunction result;
			this.functions.TryGetValue( name, out result );
			return result;
		}

		public override bool PreserveWhitespace( XPathNavigator node )
		{
			return false;
		}

		public override int CompareDocument( string baseUri, string nextbaseUri )
		{
			throw new System.NotSupportedException();
		}

		public override bool Whitespace
		{
			get { throw new System.NotSupportedException(); }
		}




		internal class EnvironmentFunction : IXsltContextFunction
		{
			private EnvironmentFunction()
			{
			}

			public static readonly EnvironmentFunction Instance = new EnvironmentFunction();

			/// <summary>
			/// Returns the environment variable named by the single argument, or null when it is
			/// not set.
			/// </summary>
			public object Invoke( XsltContext xsltContext, object[] args, XPathNavigator docContext )
			{
				if ( args == null )
				{
					throw new ArgumentNullException( "args" );
				}

				if ( args.Length != 1 )
				{
					throw new ArgumentOutOfRangeException( "args" );
				}

				string variableName = Convert.ToString( args[0] );
				return Environment.GetEnvironmentVariable( variableName );
			}

			public int Minargs
			{
				get { return 1; }
			}

			public int Maxargs
			{
				get { return 1; }
			}

			public XPathResultType ReturnType
			{
				get { return XPathResultType.String; }
			}

			public XPathResultType[] ArgTypes
			{
				get
				{
					return new[] { XPathResultType.String };
				}
			}
		}

		internal class HasPluginFunction : IXsltContextFunction
		{
			private readonly XPathEvaluator parent;

			public HasPluginFunction( XPathEvaluator parent )
			{
				this.parent = parent;
			}

			public object Invoke( XsltContext xsltContext, object[] args, XPathNavigator docContext )
			{
				if ( args == null )
				{
					throw new ArgumentNullException( "args" );
				}

				if ( args.Length != 1 )
				{
					throw new ArgumentOutOfRangeException( "args" );
				}

				// A null argument reports no plugin instead of being converted.
				if ( args[0] == null )
					return false;

				string pluginName = Convert.ToString( args[0] );
				return this.parent.project.HasPluginDefinedStrict( pluginName );
			}

			public int Minargs
			{
				get { return 1; }
			}

			public int Maxargs
			{
				get { return 1; }
			}

			public XPathResultType ReturnType
			{
				get { return XPathResultType.Boolean; }
			}

			public XPathResultType[] ArgTypes
			{
				get
				{
					return new[] { XPathResultType.String };
				}
			}
		}

		internal class ProjectVariable : IXsltContextVariable
		{
			private readonly XPathEvaluator parent;
			private readonly string variableName;

			public ProjectVariable( XPathEvaluator parent, string variableName )
			{
				this.parent = parent;
				this.variableName = variableName;
			}

			/// <summary>
			/// An undefined property gives null, and an empty one gives an empty string without
			/// further evaluation. Any other raw text is passed to the project's Evaluate for
			/// expansion.
			/// </summary>
			public object Evaluate( XsltContext context )
			{
				System.Text.StringBuilder resultBuilder = new System.Text.StringBuilder();
				if ( !this.parent.project.GetRawProperty( resultBuilder, this.variableName ) )
					return null;

				string rawResult = resultBuilder.ToString();
				if (string.IsNullOrEmpty(rawResult))
					return "";

				return parent.project.Evaluate( rawResult, false );
			}

			public bool IsLocal
			{
				get { return true; }
			}

			public bool IsParam
			{
				get { return false; }
			}

			public XPathResultType VariableType
			{
				get { return XPathResultType.String; }
			}
		}
	}
}
