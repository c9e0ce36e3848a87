/*
 * Walks a method body tree depth first. VisitSyntaxElement tests an element against the expression
 * interfaces in a fixed order to pick its Visit method. Each default Visit method sends its
 * children back through VisitSyntaxElement, so an override that does not call base also stops the
 * descent below its element. The walk keeps no state of its own; anything gathered along the way
 * is kept by the derived class. Results are not combined: composite methods either return null or
 * pass on the result of a single child.
 */
using System.Collections.Generic;
using PostSharp.Collections;

namespace PostSharp.Reflection.MethodBody
{
    /// <summary>
    /// Walks the elements of a method body: each <c>Visit…</c> method visits the children of its element, and a derived
    /// class overrides the ones it is interested in.
    /// </summary>
    public abstract class MethodBodyVisitor
    {
        public virtual object VisitMethodBody( IMethodBody methodBody )
        {
            // A body with no root block yields null without visiting anything.
            return methodBody.RootBlock == null ? null : this.VisitSyntaxElement( methodBody.RootBlock );
        }

        /// <summary>
        /// Dispatches an element to the <c>Visit…</c> method of its kind.
        /// </summary>
        public virtual object VisitSyntaxElement( IMethodBodyElement element )
        {
            // Cases are tested top to bottom and the first matching interface wins, so derived
            // interfaces must come before their bases. IAddressOfExpression and IValueOfExpression
            // are tested before IUnaryExpression, and an ISequenceExpression lands in the
            // IBlockExpression case. Moving IUnaryExpression up would send address-of and value-of
            // nodes past their own methods.
            switch ( element )
            {
                // Null children, such as a missing instance or a missing else branch, end here, so
                // callers need not check for them.
                case null:
                    return null;
                case IBlockExpression block:
                    return this.VisitBlockExpression( block );
                case IStatementExpression statement:
                    return this.VisitStatementExpression( statement );
                case IMethodCallExpression call:
                    return this.VisitMethodCallExpression( call );
                case INewObjectExpression newObject:
                    return this.VisitNewObjectExpression( newObject );
                case INewArrayExpression newArray:
                    return this.VisitNewArrayExpression( newArray );
                case IMethodPointerExpression methodPointer:
                    return this.VisitMethodPointerExpression( methodPointer );
                case IFieldExpression field:
                    return this.VisitFieldExpression( field );
                case IConditionalExpression conditional:
                    return this.VisitConditionalExpression( conditional );
                case ISwitchExpression @switch:
                    return this.VisitSwitchExpression( @switch );
                case IGotoExpression @goto:
                    return this.VisitGotoExpression( @goto );
                case ICopyBufferExpression copyBuffer:
                    return this.VisitCopyBufferExpression( copyBuffer );
                case IInitBufferExpression initBuffer:
                    return this.VisitInitBufferExpression( initBuffer );
                case IAddressOfExpression addressOf:
                    return this.VisitAddressOfExpression( addressOf );
                case IValueOfExpression valueOf:
                    return this.VisitValueOfExpression( valueOf );
                case IUnaryExpression unary:
                    return this.VisitUnaryExpression( unary );
                case IBinaryExpression binary:
                    return this.VisitBinaryExpression( binary );
                case IConstantExpression constant:
                    return this.VisitConstantExpression( constant );
                case IParameterExpression parameter:
                    return this.VisitParameterExpression( parameter );
                case ILocalVariableExpression localVariable:
                    return this.VisitLocalVariableExpression( localVariable );
                case IMetadataExpression metadata:
                    return this.VisitMetadataExpression( metadata );
                case IZeroaryExpression zeroary:
                    return this.VisitZeroaryExpression( zeroary );
                case IMethodBody methodBody:
                    return this.VisitMethodBody( methodBody );
                // An element that matches no case, such as an ILocalVariable, is skipped and
                // yields null.
                default:
                    return null;
            }
        }

        public virtual object VisitBlockExpression( IBlockExpression block )
        {
            // Items are walked through the linked list's First and Next links, and the block's
            // exception handlers are walked only after all items.
            for ( ILinkedListNode<IExpression> node = block.Items.First; node != null; node = node.Next )
            {
                this.VisitSyntaxElement( node.Value );
            }

            for ( ILinkedListNode<IExceptionHandler> node = block.ExceptionHandlers.First; node != null; node = node.Next )
            {
                this.VisitExceptionHandler( node.Value );
            }

            return null;
        }

        public virtual object VisitExceptionHandler( IExceptionHandler exceptionHandler )
        {
            // The filter block, when there is one, is visited before the handler block; TryBlock
            // is not visited here.
            if ( exceptionHandler.FilterBlock != null )
            {
                this.VisitSyntaxElement( exceptionHandler.FilterBlock );
            }

            // This returns the handler block's result; the filter's result is dropped.
            return this.VisitSyntaxElement( exceptionHandler.HandlerBlock );
        }

        public virtual object VisitStatementExpression( IStatementExpression expression )
        {
            return this.VisitSyntaxElement( expression.Expression );
        }

        public virtual object VisitMethodCallExpression( IMethodCallExpression expression )
        {
            // A null Instance falls into VisitSyntaxElement's null case.
            this.VisitSyntaxElement( expression.Instance );
            this.VisitExpressions( expression.Arguments );
            return null;
        }

        public virtual object VisitNewObjectExpression( INewObjectExpression expression )
        {
            this.VisitExpressions( expression.Arguments );
            return null;
        }

        public virtual object VisitNewArrayExpression( INewArrayExpression expression )
        {
            return this.VisitSyntaxElement( expression.Length );
        }

        public virtual object VisitMethodPointerExpression( IMethodPointerExpression expression )
        {
            return this.VisitSyntaxElement( expression.Instance );
        }

        public virtual object VisitFieldExpression( IFieldExpression expression )
        {
            return this.VisitSyntaxElement( expression.Instance );
        }

        public virtual object VisitConditionalExpression( IConditionalExpression expression )
        {
            this.VisitSyntaxElement( expression.Condition );
            this.VisitSyntaxElement( expression.IfTrue );
            // IfFalse may be null; the null case then drops it.
            this.VisitSyntaxElement( expression.IfFalse );
            return null;
        }

        public virtual object VisitSwitchExpression( ISwitchExpression expression )
        {
            this.VisitSyntaxElement( expression.Condition );
            // The targets are visited as expressions, after the condition.
            this.VisitExpressions( expression.Targets );
            return null;
        }

        public virtual object VisitGotoExpression( IGotoExpression expression )
        {
            // The target is a block of the flow, visited where it stands.
            return null;
        }

        public virtual object VisitCopyBufferExpression( ICopyBufferExpression expression )
        {
            // The operands are visited in the order source, destination, length.
            this.VisitSyntaxElement( expression.Source );
            this.VisitSyntaxElement( expression.Destination );
            this.VisitSyntaxElement( expression.Length );
            return null;
        }

        public virtual object VisitInitBufferExpression( IInitBufferExpression expression )
        {
            this.VisitSyntaxElement( expression.Buffer );
            this.VisitSyntaxElement( expression.Length );
            return null;
        }

        public virtual object VisitAddressOfExpression( IAddressOfExpression expression )
        {
            // This falls back to the unary walk, so overriding VisitUnaryExpression also covers
            // address-of and value-of nodes that have no override of their own.
            return this.VisitUnaryExpression( expression );
        }

        public virtual object VisitValueOfExpression( IValueOfExpression expression )
        {
            return this.VisitUnaryExpression( expression );
        }

        public virtual object VisitUnaryExpression( IUnaryExpression expression )
        {
            return this.VisitSyntaxElement( expression.Value );
        }

        public virtual object VisitBinaryExpression( IBinaryExpression expression )
        {
            this.VisitSyntaxElement( expression.Left );
            this.VisitSyntaxElement( expression.Right );
            return null;
        }

        /// <summary>
        /// Leaf expressions have no children to walk and return null.
        /// </summary>
        public virtual object VisitConstantExpression( IConstantExpression expression ) => null;

        public virtual object VisitParameterExpression( IParameterExpression expression ) => null;

        public virtual object VisitLocalVariableExpression( ILocalVariableExpression expression ) => null;

        public virtual object VisitMetadataExpression( IMetadataExpression expression ) => null;

        public virtual object VisitZeroaryExpression( IZeroaryExpression expression ) => null;

        private void VisitExpressions( IEnumerable<IExpression> expressions )
        {
            // A null list is treated as empty; null items inside it are passed on and dropped by
            // VisitSyntaxElement's null case.
            if ( expressions == null )
            {
                return;
            }

            foreach ( IExpression expression in expressions )
            {
                this.VisitSyntaxElement( expression );
            }
        }
    }
}
