#region Using Directives


using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using System.Collections.Generic;

#endregion

namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Task indexing for each <see cref="MemberDefDeclaration"/> the collection of <see cref="MemberRefDeclaration"/>
    /// referencing it. Tasks relies on the <b>ResolutionScope</b> being a <see cref="TypeDefDeclaration"/>.
    /// </summary>
    public sealed class IndexTypeDefMemberRefsTask : Task
    {

        /// <summary>
        /// Key under which each field or method definition stores the set of MemberRefs pointing to
        /// it. Execute and GetReferences must use this same key.
        /// </summary>
        private static readonly TagId tagId = TagId.Register( "{99833FBF-A96E-4cec-A9BD-B2D5E28103B1}" );

        /// <summary>
        /// Executes the current <see cref="Task"/>.
        /// </summary>
        /// <returns>
        /// <b>true</b> if the task could be executed successfully, otherwise <b>false</b>.
        /// </returns>
        public override bool Execute()
        {
            IEnumerator<MetadataDeclaration> enumerator =
                this.Project.Module.GetDeclarationEnumerator(TokenType.MemberRef);

            while (enumerator.MoveNext())
            {
                MemberRefDeclaration memberRef = (MemberRefDeclaration)enumerator.Current;

                // MemberRefs whose resolution scope is not a TypeDefDeclaration are skipped and
                // never appear in any index.
                TypeDefDeclaration typeDef = memberRef.ResolutionScope as TypeDefDeclaration;
                if (typeDef != null)
                {
                    IMetadataDeclaration member;
                    FieldRefDeclaration fieldRef = memberRef as FieldRefDeclaration;
                    if (fieldRef != null)
                    {
                        member = typeDef.Fields.GetField(fieldRef.Name, fieldRef.FieldType, BindingOptions.OnlyExisting);
                    }
                    else
                    {
                        // Any MemberRef that is not a field reference is taken to be a method
                        // reference; any other kind makes this cast throw InvalidCastException.
                        MethodRefDeclaration methodRef = (MethodRefDeclaration)memberRef;
                        member = typeDef.Methods.GetMethod(methodRef.Name, methodRef, BindingOptions.OnlyExisting);
                    }
                    // The set is created on the first reference, so definitions that are never
                    // referenced carry no tag.
                    Set<MemberRefDeclaration> refs = (Set<MemberRefDeclaration>) member.GetTag( tagId );
                    if (refs == null)
                    {
                        refs = new Set<MemberRefDeclaration>();
                        member.SetTag( tagId, refs );
                    }
                    refs.Add( memberRef );
                }
            }

            return true;
        }

        /// <summary>
        /// Enumerates the <see cref="MemberRefDeclaration"/> referencing a given <see cref="IMember"/>.
        /// </summary>
        /// <param name="member">The member whose references will be enumerated.</param>
        /// <returns>
        /// The collection of <see cref="MemberRefDeclaration"/> referencing the <paramref name="member"/>.
        /// </returns>
        public static ICollection<MemberRefDeclaration> GetReferences(IMember member)
        {
            // The member must also be ITaggable for this cast to succeed.
            Set<MemberRefDeclaration> refs = (Set<MemberRefDeclaration>) ((ITaggable) member).GetTag( tagId );

            // A member with no tag, because it is unreferenced or Execute has not run, gets an
            // empty collection instead of null.
            return (ICollection<MemberRefDeclaration>) refs ?? EmptyCollection<MemberRefDeclaration>.GetInstance();
        }
    }
}
