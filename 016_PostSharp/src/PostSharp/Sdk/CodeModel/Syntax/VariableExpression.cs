using System.Collections.Generic;
using PostSharp.Reflection.Syntax;
using System.Linq;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Abstract base for all element representing an expression that accesses a variable.
    /// </summary>
    public abstract class VariableExpression : Expression, ILocalVariableExpression
    {
        private IList<IExpression> possibleAssignments;

        internal VariableExpression( SyntaxMethodBody methodBody ) : base(methodBody )
        {}

        /// <summary>
        /// Gets the <see cref="SyntaxElementKind"/> element, i.e. the specific type of the current
        /// element.
        /// </summary>
        public override sealed SyntaxElementKind SyntaxElementKind
        {
            get { return SyntaxElementKind.LocalVariableReference; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can be reordered safely, i.e. evaluated
        /// after method calls.
        /// </summary>
        /// <value>
        /// <b>true</b> if the current instance can be reordered safely; otherwise, <b>false</b>.
        /// </value>
        public override sealed bool CanReorder
        {
            get { return true; }
        }

        /// <summary>
        /// Gets the variable being referenced.
        /// </summary>
        /// <value>
        /// A <see cref="ISyntaxLocalVariable"/>.
        /// </value>
        ISyntaxLocalVariable ILocalVariableExpression.LocalVariable
        {
            get { return this.GetVariable(); }
        }

        protected abstract ISyntaxLocalVariable GetVariable();

        /// <summary>
        /// Gets the expression used to compute the value of the variable at definition moment,
        /// or <b>null</b> if this information is not available or if the evaluation is non-deterministic.
        /// </summary>        
        /// <value>
        /// An <see cref="IExpression"/> or <b>null</b>.
        /// </value>
        /// <remarks>
        /// This value is a generally a constant or duplicate expression.
        /// </remarks>
        public virtual IExpression TrivialValue
        {
            get { return null; }
        }


        /// <summary>
        /// Gets the list of the possible values of the current variable, i.e. the values 
        /// with which it can be initialized.
        /// </summary>
        public IList<IExpression> GetPossibleAssignments()
        {
            if ( this.possibleAssignments == null )
                this.possibleAssignments = LocalVariableAssignmentFinder.FindAssignments(this).ToList();
            return this.possibleAssignments;
                
        }
    }


}
