using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using PostSharp.Extensibility;

namespace PostSharp.Sdk.Extensibility
{
    // The members of the project that 100's message formatter (its XPath evaluator: the has-plugin function and the
    // project variables) calls.
    public sealed partial class Project
    {
        private static readonly MessageSource expressionMessageSource = new MessageSource( "PostSharp.Hosting.Expressions", new ExpressionMessages() );

        /// <summary>
        /// Evaluates an expression like <see cref="Evaluate(string)"/>; when <paramref name="requiresNonEmpty"/> is set, an
        /// expression that evaluates to an empty string is an error, reported at <paramref name="messageLocation"/>, and
        /// gives <c>null</c>.
        /// </summary>
        public string Evaluate( string expression, bool requiresNonEmpty, MessageLocation messageLocation = null )
        {
            string value = this.Evaluate( expression );

            if ( requiresNonEmpty && string.IsNullOrEmpty( value ) )
            {
                expressionMessageSource.Write( messageLocation ?? MessageLocation.Unknown, SeverityType.Error, "PSH101", expression );
                return null;
            }

            return value;
        }

        /// <summary>
        /// Appends the value of a property as it was set (its expressions not evaluated) to <paramref name="builder"/>;
        /// <c>false</c> when the project has no such property.
        /// </summary>
        public bool EvaluateProperty( StringBuilder builder, string propertyName )
        {
            string value = this.Properties[propertyName];
            if ( value == null )
                return false;

            builder.Append( value );
            return true;
        }

        /// <summary>
        /// Determines whether the plug-in file <paramref name="plugInName"/> can be found: a rooted path that exists, an
        /// add-in of the invocation of that file name, a file of that name in a directory of the plug-in search path
        /// (the properties <c>PlugInDirectory</c>, <c>UserPlugInDirectory</c> and <c>SearchPath</c>), or one of the
        /// resolved references (<c>ResolvedReferences</c>).
        /// </summary>
        public bool CanFindPlugIn( string plugInName )
        {
            if ( string.IsNullOrEmpty( plugInName ) )
                return false;

            if ( Path.IsPathRooted( plugInName ) )
                return File.Exists( plugInName );

            string fileName = Path.GetFileName( plugInName );

            if ( this.AddIns != null && this.AddIns.Any( addIn => string.Equals( Path.GetFileName( addIn ), fileName, StringComparison.OrdinalIgnoreCase ) ) )
                return true;

            foreach ( string directory in this.GetPathList( "PlugInDirectory", "UserPlugInDirectory", "SearchPath" ) )
            {
                if ( File.Exists( Path.Combine( directory, plugInName ) ) )
                    return true;
            }

            return this.GetPathList( "ResolvedReferences" )
                       .Any( file => string.Equals( Path.GetFileName( file ), fileName, StringComparison.OrdinalIgnoreCase ) && File.Exists( file ) );
        }

        private IEnumerable<string> GetPathList( params string[] propertyNames )
        {
            foreach ( string propertyName in propertyNames )
            {
                string value = this.Evaluate( "{$" + propertyName + "}" );
                if ( string.IsNullOrEmpty( value ) )
                    continue;

                foreach ( string path in value.Split( new[] { ';' }, StringSplitOptions.RemoveEmptyEntries ) )
                {
                    string trimmed = path.Trim();
                    if ( trimmed.Length > 0 )
                        yield return trimmed;
                }
            }
        }

        private sealed class ExpressionMessages : MessageDispenser
        {
            public ExpressionMessages() : base( "PSH" )
            {
            }

            protected override string GetMessage( int number )
            {
                switch ( number )
                {
                    case 101:
                        return "The expression {0} is empty, but a value is required.";

                    default:
                        return null;
                }
            }
        }
    }
}
