/*
 * Declares the abstract base for interception transformations, which is a method-body
 * transformation; its nested InterceptionMethodMapping and InterceptionTransformationInstance
 * classes are declared in the same partial class.
 */
using PostSharp.CodeWeaver;
using PostSharp.Constraints;
using PostSharp.Reflection;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.AdviceKinds;
using PostSharp.Sdk.AspectWeaver.HighLevelTransformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Binding;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

namespace PostSharp.Sdk.AspectWeaver.Transformations
{
    internal abstract partial class InterceptionTransformation : MethodBodyTransformation
    {
        #region Constructors

        /// <summary>
        /// Passes the weaver straight to the base constructor; this part of the class keeps no
        /// state of its own.
        /// </summary>
        protected InterceptionTransformation( AspectWeaver aspectWeaver )
            : base( aspectWeaver )
        {
        }

        #endregion
    }
}
