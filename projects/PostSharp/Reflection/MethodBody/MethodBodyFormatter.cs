/*
 * Renders a method body as indented text by overriding the visitor. The block and
 * exception-handler overrides write whole lines and call base to walk their contents. Each
 * expression override writes its own text inline and formats its operands through
 * VisitSyntaxElement instead of calling base. The only shared state is the IndentedTextWriter,
 * whose Indent is raised for each block, so nested blocks come out one level deeper. A statement
 * such as an assignment of a sum comes out on one line, as "x = a Add b;".
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Globalization;
using PostSharp.Collections;

namespace PostSharp.Reflection.MethodBody
{
    /// <summary>
    /// Writes the elements of a method body as text: one statement a line, blocks indented, expressions in prefix form
    /// (<c>Kind(operand, …)</c>).
    /// </summary>
    public class MethodBodyFormatter : MethodBodyVisitor
    {
        /// <summary>
        /// All overrides write to this writer; only VisitBlockExpression changes its Indent,
        /// lowering it again once the block's contents are written.
        /// </summary>
        private readonly IndentedTextWriter writer;

        public MethodBodyFormatter( IndentedTextWriter writer )
        {
            this.writer = writer;
        }

        public override object VisitBlockExpression( IBlockExpression block )
        {
            if ( block.Label != null )
            {
                this.writer.WriteLine( block.Label + ":" );
            }

            // A finally block, for example, opens with "finally {", and a plain block opens with
            // just "{".
            this.writer.WriteLine( block.ExceptionHandlerKind == ExceptionHandlerKind.Block ? "{" : block.ExceptionHandlerKind.ToString().ToLowerInvariant() + " {" );
            // Indent is raised before base walks the items and handlers, so their lines, nested
            // blocks included, come out one level deeper; it is lowered again before the closing
            // brace.
            this.writer.Indent++;
            base.VisitBlockExpression( block );
            this.writer.Indent--;
            this.writer.WriteLine( "}" );
            return null;
        }

        public override object VisitExceptionHandler( IExceptionHandler exceptionHandler )
        {
            // The header uses the caught type's full name when there is one, such as "handler
            // System.IO.IOException", and otherwise the handler kind, such as "handler Finally".
            // Base then writes the filter block, if any, and the handler block.
            this.writer.WriteLine( "handler " + ( exceptionHandler.ExceptionType?.FullName ?? exceptionHandler.ExceptionHandlerKind.ToString() ) );
            return base.VisitExceptionHandler( exceptionHandler );
        }

        public override object VisitStatementExpression( IStatementExpression expression )
        {
            // The expression is written inline, and the statement alone ends the line.
            this.VisitSyntaxElement( expression.Expression );
            this.writer.WriteLine( ";" );
            return null;
        }

        public override object VisitMethodCallExpression( IMethodCallExpression expression )
        {
            // With no instance the call comes out as Name(args); with one, a call to ToString on x
            // comes out as x.ToString().
            if ( expression.Instance != null )
            {
                this.VisitSyntaxElement( expression.Instance );
                this.writer.Write( "." );
            }

            this.writer.Write( expression.Method.Name );
            this.WriteList( expression.Arguments );
            return null;
        }

        public override object VisitNewObjectExpression( INewObjectExpression expression )
        {
            // Only the short type name is written, without its namespace.
            this.writer.Write( "new " + expression.Constructor.DeclaringType.Name );
            this.WriteList( expression.Arguments );
            return null;
        }

        public override object VisitNewArrayExpression( INewArrayExpression expression )
        {
            this.writer.Write( "new " + expression.ElementType.Name + "[" );
            this.VisitSyntaxElement( expression.Length );
            this.writer.Write( "]" );
            return null;
        }

        public override object VisitFieldExpression( IFieldExpression expression )
        {
            if ( expression.Instance != null )
            {
                this.VisitSyntaxElement( expression.Instance );
                this.writer.Write( "." );
            }

            this.writer.Write( expression.Field.Name );
            return null;
        }

        public override object VisitGotoExpression( IGotoExpression expression )
        {
            // A null target leaves just "goto ".
            this.writer.Write( "goto " + expression.Target?.Label );
            return null;
        }

        public override object VisitConditionalExpression( IConditionalExpression expression )
        {
            this.writer.Write( "if (" );
            this.VisitSyntaxElement( expression.Condition );
            this.writer.Write( ") " );
            this.VisitSyntaxElement( expression.IfTrue );

            if ( expression.IfFalse != null )
            {
                this.writer.Write( " else " );
                this.VisitSyntaxElement( expression.IfFalse );
            }

            return null;
        }

        public override object VisitUnaryExpression( IUnaryExpression expression )
        {
            // AddressOf and ValueOf nodes also reach this override, through the base
            // VisitAddressOfExpression and VisitValueOfExpression, so they come out as
            // AddressOf(x) and ValueOf(x).
            this.writer.Write( expression.MethodBodyElementKind + "(" );
            this.VisitSyntaxElement( expression.Value );
            this.writer.Write( ")" );
            return null;
        }

        public override object VisitBinaryExpression( IBinaryExpression expression )
        {
            this.VisitSyntaxElement( expression.Left );
            // No parentheses are added, so an Add whose Right is a Multiply of b and c comes out
            // flat, as a Add b Multiply c.
            this.writer.Write( expression.MethodBodyElementKind == MethodBodyElementKind.Assign ? " = " : " " + expression.MethodBodyElementKind + " " );
            this.VisitSyntaxElement( expression.Right );
            return null;
        }

        public override object VisitConstantExpression( IConstantExpression expression )
        {
            // A string goes between double quotes unchanged, and null comes out as null. Any other
            // value is formatted with the invariant culture, so 1.5 comes out as 1.5 whatever the
            // current culture.
            this.writer.Write( expression.Value is string s ? "\"" + s + "\"" : expression.Value == null ? "null" : string.Format( CultureInfo.InvariantCulture, "{0}", expression.Value ) );
            return null;
        }

        public override object VisitParameterExpression( IParameterExpression expression )
        {
            this.writer.Write( expression.Parameter.Name );
            return null;
        }

        public override object VisitLocalVariableExpression( ILocalVariableExpression expression )
        {
            // An unnamed variable comes out as V_ followed by its slot, such as V_3; for a stack
            // variable Slot is null, which leaves just V_.
            this.writer.Write( expression.LocalVariable.Name ?? "V_" + expression.LocalVariable.Slot );
            return null;
        }

        public override object VisitMetadataExpression( IMetadataExpression expression )
        {
            // A Token node whose declaration is the String type comes out as Token(String); a null
            // Declaration gives Token().
            this.writer.Write( expression.MethodBodyElementKind + "(" + expression.Declaration?.Name + ")" );
            return null;
        }

        public override object VisitMethodPointerExpression( IMethodPointerExpression expression )
        {
            this.writer.Write( "&" + expression.Method.Name );
            return null;
        }

        public override object VisitZeroaryExpression( IZeroaryExpression expression )
        {
            this.writer.Write( expression.MethodBodyElementKind.ToString() );
            return null;
        }

        /// <summary>
        /// Only the condition is written; the Targets are not.
        /// </summary>
        public override object VisitSwitchExpression( ISwitchExpression expression )
        {
            this.writer.Write( "switch (" );
            this.VisitSyntaxElement( expression.Condition );
            this.writer.Write( ")" );
            return null;
        }

        public override object VisitCopyBufferExpression( ICopyBufferExpression expression )
        {
            this.writer.Write( "CopyBuffer" );
            // The operands come out in the order destination, source, length.
            this.WriteList( new[] { expression.Destination, expression.Source, expression.Length } );
            return null;
        }

        public override object VisitInitBufferExpression( IInitBufferExpression expression )
        {
            this.writer.Write( "InitBuffer" );
            this.WriteList( new[] { expression.Buffer, expression.Length } );
            return null;
        }

        /// <summary>
        /// Writes the expressions comma-separated within parentheses; an empty sequence gives ().
        /// </summary>
        private void WriteList( IEnumerable<IExpression> expressions )
        {
            this.writer.Write( "(" );
            bool first = true;

            foreach ( IExpression expression in expressions )
            {
                if ( !first )
                {
                    this.writer.Write( ", " );
                }

                first = false;
                this.VisitSyntaxElement( expression );
            }

            this.writer.Write( ")" );
        }
    }
}
