namespace PostSharp.Sdk.AspectWeaver
{
    using System;
    using PostSharp.Aspects;
    using PostSharp.Reflection;
    using PostSharp.Sdk.CodeModel;
    using PostSharp.Sdk.WeavingSymbols;

    /// <summary>
    /// Represents an aspect instance.
    /// </summary>
    public sealed class AspectInstanceInfo : IAspectInstance
    {
        SymAspectInstance symAspectInstance;
        MetadataDeclaration targetElement;
        IAspect aspect;
        IAnnotationValue aspectConstruction;
        PostSharp.Aspects.Configuration.AspectConfiguration aspectConfiguration;
        bool isInitialized;

        internal AspectInstanceInfo(
            SymAspectInstance symAspectInstance,
            MetadataDeclaration target,
            IAspect aspect,
            IAnnotationValue aspectConstruction,
            PostSharp.Aspects.Configuration.AspectConfiguration aspectConfiguration )
        {
            this.SymAspectInstance = symAspectInstance;
            this.TargetElement = target;
            this.Aspect = aspect;
            this.AspectConstruction = aspectConstruction;
            this.AspectConfiguration = aspectConfiguration;
        }

        /// <summary>
        /// Gets or sets metadata describing the aspect instance. Only available during the weaving process.
        /// </summary>
        public SymAspectInstance SymAspectInstance
        {
            get { return this.symAspectInstance; }
            private set { this.symAspectInstance = value; }
        }

        /// <summary>
        /// Gets or sets the target element of the aspect.
        /// </summary>
        public MetadataDeclaration TargetElement
        {
            get { return this.targetElement; }
            private set { this.targetElement = value; }
        }

        /// <summary>
        /// Gets or sets the prototype instance of the aspect.
        /// </summary>
        public IAspect Aspect
        {
            get { return this.aspect; }
            private set { this.aspect = value; }
        }

        /// <summary>
        /// Gets or sets the construction instructions of the aspect.
        /// </summary>
        public IAnnotationValue AspectConstruction
        {
            get { return this.aspectConstruction; }
            private set { this.aspectConstruction = value; }
        }

        /// <summary>
        /// Gets the aspect configuration
        /// </summary>
        public PostSharp.Aspects.Configuration.AspectConfiguration AspectConfiguration
        {
            get { return this.aspectConfiguration; }
            private set { this.aspectConfiguration = value; }
        }

        public ITypeSignature AspectType
        {
            get
            {
                if ( this.Aspect != null )
                   return this.TargetElement.Module.Cache.GetType( this.Aspect.GetType() );
                return this.AspectConstruction.Constructor.DeclaringType;
            }
        }

        ObjectConstruction IAspectInstance.AspectConstruction
        {
            get { throw new NotSupportedException(); }
        }

        Type IAspectInstance.AspectType
        {
            get { return this.AspectType.GetSystemType( null, null ); }
        }

        public bool IsInitialized
        {
            get { return this.isInitialized; }
            internal set { this.isInitialized = value; }
        }
    }
}
