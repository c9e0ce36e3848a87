/*
 * Sorts the advices of one advice kind into groups and drives each group through initialization
 * and transformation. AddAdvice asks the subclass for a grouping key, creates one group per
 * distinct key, records the master advice and loads dependencies of the advice's target.
 * EndAddAdvices then initializes every group with its key, and ProvideTransformations forwards
 * only to groups that came out valid. Initialize(AspectWeaver) has to run before AddAdvice,
 * because AddAdvice reads AspectWeaver.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver
{
    public abstract class AdviceWeaver
    {
        /// <summary>
        /// Counter incremented for every added advice, with or without a key. It produces the
        /// distinct fallback keys "__0", "__1" and so on.
        /// </summary>
        private int uniqueId;
        private readonly Dictionary<string, AdviceGroup> groups = new Dictionary<string, AdviceGroup>();

        protected AdviceWeaver()
        {
        }

        public AspectWeaver AspectWeaver { get; private set; }

        /// <summary>
        /// Sets both runtime requirement flags to true before the subclass hook runs, so an
        /// override of Initialize() can clear them.
        /// </summary>
        internal void Initialize(AspectWeaver aspectWeaver)
        {
            this.AspectWeaver = aspectWeaver;

            this.RequiresRuntimeInstance = true;
            this.RequiresRuntimeReflectionObject = true;

            this.Initialize();
        }

        public int? DefaultLinesOfCodeAvoided { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether the present advice type
        /// requires that the aspect has a runtime instance. The default value
        /// is <b>true</b>.
        /// </summary>
        public bool RequiresRuntimeInstance { get; protected set; }

        /// <summary>
        /// Gets or sets a value indicating whether the present advice type
        /// requires that the aspect has a runtime reflection object. The default value
        /// is <b>true</b>.
        /// </summary>
        public bool RequiresRuntimeReflectionObject { get; protected set; }

        /// <summary>
        /// Instantiates an <see cref="AdviceGroup"/>.
        /// </summary>
        /// <returns></returns>
        protected abstract AdviceGroup CreateAdviceGroup();

        public ICollection<AdviceGroup> AdviceGroups
        {
            get { return this.groups.Values; }
        }

        protected virtual void Initialize() { }

        /// <summary>
        /// The default returns an empty key marked as master, so each advice ends up alone in its
        /// own group as that group's master.
        /// </summary>
        protected virtual AdviceGroupingKey GetGroupingKey(AdviceInfo adviceInfo)
        {
            return new AdviceGroupingKey("", true);
        }

        public virtual bool ValidateAdvice(AdviceInfo adviceInfo)
        {
            return true;
        }

        internal void AddAdvice(AdviceInfo adviceInfo)
        {
            AdviceGroupingKey groupingKey = GetGroupingKey(adviceInfo);

            string key = groupingKey.Key;

            // Advices with keys null, "x" and null get the keys "__0", "x" and "__2". The counter
            // also advances for the keyed advice.
            if (string.IsNullOrEmpty(key) )
                key = "__" + this.uniqueId.ToString(CultureInfo.InvariantCulture);

            this.uniqueId++;


            // Get the group of advice
            AdviceGroup adviceGroup;
            if (!this.groups.TryGetValue(key, out adviceGroup))
            {
                adviceGroup = this.CreateAdviceGroup();
                this.groups.Add(key, adviceGroup);
            }

            adviceGroup.AddAdvice(adviceInfo);

            MetadataDeclaration declaration = adviceInfo.TargetElement;

            // A later master advice under the same key replaces the earlier one.
            if ( groupingKey.IsMaster )
                adviceGroup.MasterAdvice = adviceInfo;

            // Dependencies are not loaded when the target is null or is the aspect type itself.
            if (declaration != null && declaration != this.AspectWeaver.AspectType)
            {
                this.AspectWeaver.AspectWeaverTask.LoadAspectDependencies(declaration, 
                    adviceGroup.Dependencies, null);
            }
        }

        /// <summary>
        /// Groups are initialized only after every advice has been added, because binding and
        /// validation walk each group's full advice list.
        /// </summary>
        internal void EndAddAdvices()
        {
            foreach (var pair in this.groups)
                pair.Value.Initialize(pair.Key);
        }

        internal void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance,
                                             AspectWeaverTransformationAdder adder)
        {
            foreach (AdviceGroup adviceGroup in this.groups.Values)
            {
                if (adviceGroup.IsValid)
                {
                    adviceGroup.ProvideTransformations( aspectWeaverInstance, adder );
                }
            }
        }
    }


    public sealed class AdviceGroupingKey
    {
        public AdviceGroupingKey(string key, bool isMaster)
        {
            Key = key;
            IsMaster = isMaster;
        }

        public string Key { get; private set; }
        public bool IsMaster { get; private set; }
    }
}
