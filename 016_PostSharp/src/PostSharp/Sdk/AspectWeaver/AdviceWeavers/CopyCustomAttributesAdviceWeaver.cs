using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectWeaver.AdviceWeavers
{
	/// <summary>
	/// Advice weaver that copies custom attributes to the target type.
	/// </summary>
	internal class CopyCustomAttributesAdviceWeaver : AdviceWeaver
	{
		/// <summary>
		/// Creates an advice group.
		/// </summary>
		protected override AdviceGroup CreateAdviceGroup()
		{
			return new Group( this );
		}


		/// <summary>
		/// Validates an advice.
		/// </summary>
		/// <param name="adviseAnnotation">The annotation by which the advice has
		/// been applied to an element.</param>
		/// <returns><b>false</b> if the advice is not valid, i.e. cannot be applied
		/// to the target element, or <b>true</b> otherwise.</returns>
		public override bool ValidateAdvice( IAnnotationInstance adviseAnnotation )
		{
		    // Only type definitions can receive copied attributes; any other target is rejected
		    // without writing a message.
		    if ( adviseAnnotation.TargetElement.GetTokenType() != TokenType.TypeDef )
		        return false;

			return base.ValidateAdvice( adviseAnnotation );
		}


		/// <summary>
		/// An <see cref="AdviceGroup"/> that adds a <see cref="CopyCustomAttributesTransformation"/>
		/// to the target type.
		/// </summary>
		private class Group : AdviceGroup
		{

		    private CopyCustomAttributesTransformation transformation;

		    private readonly AdviceWeaver parent;

			public Group( AdviceWeaver parent )
				: base( parent )
			{
			    this.parent = parent;
			}

			/// <summary>
			/// Inserts transformations.
			/// </summary>
			/// <param name="aspectWeaverInstance">An instance of the aspect being
			/// woven against a 'type def' element.</param>
			/// <param name="adder">A helper object exposing methods to create
			/// transformations and to add them to a transformation pipeline.</param>
			public override void ProvideTransformations(AspectWeaverInstance aspectWeaverInstance, AspectWeaverTransformationAdder adder)
			{
			    // The transformation is created only when there are annotations; otherwise it
			    // stays null and the group provides nothing.
			    if ( this.transformation == null && this.Annotations.Count > 0 )
			    {
			        IAnnotationValue[] values = new IAnnotationValue[this.Annotations.Count];
			        for ( int i = 0 ; i < values.Length ; i++ )
			        {
			            // All annotation values are gathered into one transformation, so a single
			            // transformation copies every attribute.
			            values[i] = this.Annotations[i].Value;
			        }

			        // The target is taken from the first annotation, so all annotations in the
			        // group are expected to share one type.
			        this.transformation = new CopyCustomAttributesTransformation( this.parent.AspectWeaver, values, this.Annotations[0].TargetElement );
			    }

			    if ( this.transformation != null )
			        adder.Add( aspectWeaverInstance.TargetElement, this.transformation.CreateInstance( aspectWeaverInstance ) );
			}
		}
	}
}
