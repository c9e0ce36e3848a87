/*
 * Builds a set of enhanced code elements, one per code element name plus optional semantic, each
 * holding the aspect references found for it. AddElement and AddHiddenElement both go through
 * AddElementImpl, which caches each element under its combined key so that later requests return
 * the same instance. A hidden element is attached as a child of a parent element whose declaration
 * is derived from the hidden element's own declaration. Build returns the accumulated elements.
 * The class is marked thread-affine, so its methods are meant to be called from a single owning
 * thread.
 */
using System;
using System.Collections.Generic;
using PostSharp.VisualStudio.Model.Code;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.VisualStudio.Model.Aspects;
using PostSharp.VisualStudio.Model.ProjectSystem;
using PostSharp.Settings;
using PostSharp.Patterns.Threading;
using PostSharp.Sdk;

namespace PostSharp.VisualStudio.Services.Language
{
    [ThreadAffine]
    public abstract class EnhancedCodeElementsBuilder
    {
        /// <summary>
        /// Keyed by the combined "name" or "name:semantic" string. The attribute marks the stored
        /// elements as references rather than owned children.
        /// </summary>
        [Child( ItemsRelationship = RelationshipKind.Reference )]
        private readonly AdvisableDictionary<string, EnhancedCodeElement> enhancedCodeElements = new AdvisableDictionary<string, EnhancedCodeElement>();

        /// <summary>
        /// Returns the dictionary's values and creates no new elements, so it reflects only the
        /// elements added before the call.
        /// </summary>
        public ICollection<EnhancedCodeElement> Build() => this.enhancedCodeElements.Values;

        /// <summary>
        /// Passes isHidden as false, so every aspect reference found for the name is kept.
        /// </summary>
        protected EnhancedCodeElement AddElement( string codeElementName, string? semantic, string? displayName,
                                                  TextBufferRange? codeLocation, bool createIfNoAspect, PsProjectTargetId elementProjectName,
                                                  IFindAspectReferences referenceFinder, DeclarationInfo? declarationInfo = null )
            => this.AddElementImpl( codeElementName, semantic, displayName, codeLocation, createIfNoAspect, elementProjectName, referenceFinder, declarationInfo, false );


        private EnhancedCodeElement? AddElementImpl( string codeElementName, string? semantic, string? displayName,
                                                    TextBufferRange? codeLocation, bool createIfNoAspect, PsProjectTargetId elementProjectName,
                                                    IFindAspectReferences referenceFinder, DeclarationInfo? declarationInfo, bool isHidden )
        {
            // For example, name "Foo" with semantic "get" gives the key "Foo:get", while a null
            // semantic leaves the key as "Foo".
            var combinedName = codeElementName;
            if( semantic != null )
            {
                combinedName += ":" + semantic;
            }

            // On a cache hit the element is returned unchanged, so the location, display name and
            // createIfNoAspect passed by later calls are ignored.
            if( this.enhancedCodeElements.TryGetValue( combinedName, out var existingCodeElement ) )
            {
                return existingCodeElement;
            }

            // References are looked up by the bare name, not the combined key, so several
            // semantics of one name share one lookup result.
            var references = referenceFinder.FindAspectReferences( elementProjectName, codeElementName );
            List<IAspectReference>? filteredReferences;
            if( references is { Count: > 0 } ) // Overload restriction: the list should not contain redundant aspects.
            {
                filteredReferences = new List<IAspectReference>( references.Count );

                foreach( var reference in references )
                {
                    // Non-hidden elements keep every reference. Hidden ones keep only references
                    // whose semantic matches or whose target kind has no semantics.
                    if( !isHidden || reference.Semantic == semantic || !reference.TargetDeclaration.Kind.HasSemantics() )
                    {
                        filteredReferences.Add( reference );
                    }
                }
            }
            else
            {
                filteredReferences = null;
            }

            // With no references, a missing declaration is only an error when creation is forced.
            // Otherwise null is returned and nothing is cached, so a later call will query again.
            if( filteredReferences == null || filteredReferences.Count == 0 )
            {
                if( createIfNoAspect )
                {
                    if( declarationInfo == null )
                        throw new AssertionFailedException();
                }
                else
                {
                    return null;
                }
            }
            else
            {
                // The first reference's target declaration replaces any declaration the caller
                // supplied.
                declarationInfo = filteredReferences[0].TargetDeclaration;

                TraceUtility.TraceInformation( "{0} aspect(s) or advice(s) found.", filteredReferences.Count );
            }

            // The reference list is null when the element was forced into existence without
            // aspects.
            existingCodeElement = new EnhancedCodeElement( declarationInfo, codeLocation, codeElementName, displayName, filteredReferences );
            this.enhancedCodeElements.Add( combinedName, existingCodeElement );
            return existingCodeElement;
        }

        protected void AddHiddenElement( string codeElementName, string parentCodeElementName, TextBufferRange parentElementLocation,
                                         string? semantic, string codeElementDisplayName, PsProjectTargetId parentElementProjectName, IFindAspectReferences referenceFinder )
        {
            TraceUtility.TraceInformation( "Scanning hidden code element {0}.", codeElementName );

            // Hidden elements have no location and are never created without aspects.
            var childElement = this.AddElementImpl( codeElementName, semantic, codeElementDisplayName, null, false, parentElementProjectName, referenceFinder, null, true );

            if( childElement != null )
            {
                // A field maps to its declaring property, an accessor to its parent member, and
                // any other member to its declaring type.
                DeclarationInfo declarationInfo = null!;

                if( childElement.Declaration is FieldDeclarationInfo fieldDeclarationInfo )
                {
                    declarationInfo = fieldDeclarationInfo.DeclaringProperty!;
                }
                else if( childElement.Declaration is AccessorDeclarationInfo accessorDeclarationInfo )
                {
                    declarationInfo = accessorDeclarationInfo.ParentMember;
                }
                else if( childElement.Declaration is MemberDeclarationInfo memberDeclarationInfo )
                {
                    declarationInfo = memberDeclarationInfo.DeclaringType;
                }
                else
                {
                    throw new AssertionFailedException( $"Unexpected declaration kind: {childElement.Declaration.Kind}" );
                }


                // The parent is created even without aspects of its own, using the declaration
                // derived above, so the hidden child always has a parent to attach to.
                this.AddElementImpl( parentCodeElementName, null, null, parentElementLocation, true, parentElementProjectName,
                                     referenceFinder, declarationInfo, false )!.Children.Add( childElement );
            }
        }
    }
}
