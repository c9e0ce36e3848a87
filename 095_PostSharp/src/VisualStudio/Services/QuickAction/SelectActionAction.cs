using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.VisualStudio.View.Dialogs;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [Freezable]
    internal abstract class SelectActionAction : QuickAction
    {
        [Reference] private readonly SelectActionOptions options;

        protected abstract IEnumerable<IQuickActionInstance> GetActions( QuickActionContext context );

        public override IQuickActionInstance CreateInstance( QuickActionContext context )
        {
            var actions = this.GetActions( context ).Cast<QuickActionInstance>().ToImmutableList();

            if ( actions.Count == 0 )
            {
                return null;
            }
            else
            {
                return new SelectActionActionInstance( this, context, actions, this.options );
            }
        }

        public override bool IsGroup => true;

        public sealed override Version RequiredVersion => null;
    }
}
