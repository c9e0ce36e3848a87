/*
 * Represents an aspect class found in a solution, together with the aspect instances created from
 * it and the advices it contributes. A collection keyed by the class's declaration lets callers
 * look classes up by DeclarationInfo, whose equality compares full name and assembly.
 * AspectInstanceInfo.Unload calls Unload when the class's last instance goes, and Unload removes
 * the class from its solution.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using PostSharp.VisualStudio.Model.Code;

namespace PostSharp.VisualStudio.Model.Aspects
{
    class AspectClassInfo
    {
        private readonly AspectInstanceInfoCollection instances = new AspectInstanceInfoCollection();
        private readonly AdviceInfoCollection advices = new AdviceInfoCollection();


        public AspectClassInfo(SolutionInfo solution, DeclarationInfo declaration, bool limitedLicense)
        {
            Solution = solution;
            AspectClassDeclaration = declaration;
            this.LimitedLicense = limitedLicense;
        }


        /// <summary>
        /// Hidden from property browsers, so a property grid does not list the instances.
        /// </summary>
        [Browsable(false)]
        public AspectInstanceInfoCollection Instances
        {
            get { return this.instances; }
        }

        public SolutionInfo Solution { get; private set; }

        public DeclarationInfo AspectClassDeclaration { get; private set; }

        public AdviceInfoCollection Advices
        {
            get { return this.advices; }
        }

        public bool LimitedLicense { get; private set; }

        public override string ToString()
        {
            return "AspectClass:" + this.AspectClassDeclaration.ToString();
        }

        /// <summary>
        /// Does not clear Instances or Advices; it only drops this class from the solution's keyed
        /// collection.
        /// </summary>
        internal void Unload()
        {
            Solution.AspectClasses.Remove( this );
        }
    }


    /// <summary>
    /// The debugger shows the items as one flat array through EnumerableViewer.
    /// </summary>
    [DebuggerTypeProxy(typeof(EnumerableViewer<AspectClassInfo>))]
    class AspectClassInfoCollection : KeyedCollection<DeclarationInfo, AspectClassInfo>
    {
        protected override DeclarationInfo GetKeyForItem( AspectClassInfo item )
        {
            return item.AspectClassDeclaration;
        }

        /// <summary>
        /// Checks by key, so a different AspectClassInfo object with an equal declaration counts as
        /// present; Add throws on a duplicate key.
        /// </summary>
        public bool ContainsSameKey( AspectClassInfo item )
        {
            return this.Contains( this.GetKeyForItem( item ) );
        }

        public new AspectClassInfo this[DeclarationInfo aspectClass]
        {
            get
            {
                // No dictionary exists before the first Add, so lookups on an empty collection
                // return null; an unknown key also returns null rather than throwing.
                if (Dictionary == null)
                {
                    return null;
                }
                else
                {
                    AspectClassInfo aspectClassInfo;
                    this.Dictionary.TryGetValue( aspectClass, out aspectClassInfo );
                    return aspectClassInfo;
                }
            }
        }

    }
}
