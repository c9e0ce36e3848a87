/*
 * Registers a class-level quick action that applies
 * PostSharp.Patterns.Model.NotifyPropertyChangedAttribute from the Model 3.0 package. It sets a
 * description, marks itself Featured and links one documentation article; the rest of its behavior
 * comes from ModelClassLevelQuickAction.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using PostSharp.VisualStudio.Services.NuGet;

namespace PostSharp.VisualStudio.Services.QuickAction.Actions.Domain
{
    [Export( typeof( IQuickAction ) )]
    sealed class NotifyPropertyChangedAction : ModelClassLevelQuickAction
    {
        public NotifyPropertyChangedAction()
            : base( "Implement INotifyPropertyChanged", "PostSharp.Patterns.Model.NotifyPropertyChangedAttribute", PackageSpec.Model30Package )
        {
            this.Description = "Automatically raise the INotifyPropertyChanged.PropertyChanged event and, if necessary, implement the interface.";
            this.DefaultVisibility = QuickActionVisibility.Featured;
        }

        public override IEnumerable<DocumentationArticle> GetDocumentationArticles()
        {
            return new[] { new DocumentationArticle( "inotifypropertychanged", "Automatically implementing INotifyPropertyChanged" ) };
        }
    }
}
