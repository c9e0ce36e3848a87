/*
 * Base for weavers that collect advice into groups keyed by a string. Attach stores the aspect
 * weaver, sets both runtime requirement flags and then runs Initialize. AddAdvice reads
 * AspectWeaver, so Attach must come first. For each advice, AddAdvice picks a key, creates or
 * reuses a group, records the master and registers a dependency on the advised element. NameGroups
 * then passes each key to its group, and ProvideGroupTransformations asks only valid groups for
 * transformations.
 */
using System;
using System.Collections.Generic;
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Dependencies;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AdviceWeaver
    {

        /// <summary>
        /// Incremented for every advice, grouped or not, so ungrouped keys stay unique but may skip
        /// numbers; for example, a third advice with an empty key gets "__2".
        /// </summary>
        private int currentGroupNumber;

        public AspectWeaver AspectWeaver { get; private set; }


        internal void Attach( AspectWeaver aspectWeaver )
        {
            AspectWeaver = aspectWeaver;
            // Both flags start true and can be cleared by a subclass in Initialize, which runs
            // afterwards.
            RequiresRuntimeInstance = true;
            RequiresRuntimeReflectionObject = true;

            this.Initialize();
        }

        #region Protected members (customizable from subclasses)

        protected abstract AdviceGroup CreateAdviceGroup();
        #endregion


        #region Advice group members

        /// <summary>
        /// Maps each grouping key, including generated "__N" keys, to its group.
        /// </summary>
        private readonly Dictionary<string, AdviceGroup> groupsByKey = new Dictionary<string, AdviceGroup>();


        #endregion

        public int? DefaultLinesOfCodeAvoided { get; protected set; }

        public bool RequiresRuntimeInstance { get; protected set; }

        public bool RequiresRuntimeReflectionObject { get; protected set; }

        public ICollection<AdviceGroup> AdviceGroups => groupsByKey.Values;

        protected virtual void Initialize()
        {
        }

        [Obsolete]
        protected virtual AdviceGroupingKey GetGroupingKey( IAnnotationInstance adviseAnnotation )
        {
            // The empty key with the master flag set makes each advice its own group and that
            // group's master.
            return new AdviceGroupingKey( "", true );
        }

        /// <summary>
        /// Forwards to the obsolete overload, so subclasses overriding either one are honoured.
        /// </summary>
        protected virtual AdviceGroupingKey GetGroupingKey( AdviceInfo adviceInfo )
        {
            return this.GetGroupingKey( adviceInfo.Annotation );
        }


        [Obsolete( "Use ValidateAdvice(AnnotationInfo) instead" )]
        public virtual bool ValidateAdvice( IAnnotationInstance adviseAnnotation )
        {
            return true;
        }

        /// <summary>
        /// Same forwarding as GetGroupingKey, so overriding either overload takes effect.
        /// </summary>
        public virtual bool ValidateAdvice( AdviceInfo adviceInfo )
        {
            return this.ValidateAdvice( adviceInfo.Annotation );
        }

        internal void AddAdvice( AdviceInfo adviceInfo )
        {
            AdviceGroupingKey groupingKey = this.GetGroupingKey( adviceInfo );
            string key = groupingKey.Key;

            if ( string.IsNullOrEmpty( key ) )
            {
                // The advice cannot be grouped. Assign it to its own group.
                key = "__" + this.currentGroupNumber;
            }

            this.currentGroupNumber++;

            AdviceGroup adviceGroup;
            // The first advice with a key creates the group; later advice with the same key joins
            // it.
            if ( !groupsByKey.TryGetValue( key, out adviceGroup ) )
            {
                adviceGroup = this.CreateAdviceGroup();
                groupsByKey.Add( key, adviceGroup );
            }

            adviceGroup.AddAdvice( adviceInfo );

            MetadataDeclaration targetElement = adviceInfo.TargetElement;

            // register dependencies

            if ( groupingKey.IsMaster )
            {
                // A later master advice with the same key overwrites the earlier one.
                adviceGroup.MasterAnnotation = adviceInfo.Annotation;
                adviceGroup.MasterAdvice = adviceInfo;
            }

            // No dependency is registered when there is no target or when the target is the aspect
            // type itself.
            if ( targetElement != null && targetElement != this.AspectWeaver.AspectType )
            {
                this.AspectWeaver.AspectWeaverTask.AddDependency( targetElement, adviceGroup.Dependencies, null, this.AspectWeaver );
            }
        }


        /// <summary>
        /// Each group receives its dictionary key as its name through CompleteGroup.
        /// </summary>
        internal void NameGroups()
        {
            foreach ( KeyValuePair<string, AdviceGroup> group in this.groupsByKey )
            {
                group.Value.CompleteGroup( group.Key );
            }
        }

        /// <summary>
        /// Groups that failed validation are skipped, because the advice weaver has already
        /// reported their errors.
        /// </summary>
        internal void ProvideGroupTransformations( AspectWeaverInstance instance, AspectWeaverTransformationAdder adder )
        {
            foreach ( AdviceGroup group in this.groupsByKey.Values )
            {
                // If the group is invalid, the adviceWeaver has already emitted the appropriate error.
                if ( group.IsValid )
                    group.ProvideTransformations( instance, adder );
            }
        }
    }


}
