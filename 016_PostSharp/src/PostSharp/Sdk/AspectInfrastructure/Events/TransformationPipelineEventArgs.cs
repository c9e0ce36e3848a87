/*
 * Names the declaration that a transformation pipeline event concerns; the inherited Cancel flag
 * lets a handler tell the caller not to continue.
 */
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure.Events
{
    public sealed class TransformationPipelineEventArgs : System.ComponentModel.CancelEventArgs
    {
        internal TransformationPipelineEventArgs( MetadataDeclaration targetElement )
        {
            TargetElement = targetElement;
        }

        private MetadataDeclaration targetElement;
        public MetadataDeclaration TargetElement
        {
            get { return targetElement; }
            private set { targetElement = value; }
        }

    }
}
