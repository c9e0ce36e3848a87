using System;
using PostSharp.Extensibility;
using PostSharp.Reflection.Syntax;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility.Licensing;

namespace PostSharp.Sdk.CodeModel.Syntax
{
    /// <summary>
    /// Implements the <see cref="ISyntaxService"/> interface.
    /// </summary>
    public sealed class SyntaxService : ISyntaxReflectionService, ISyntaxService
    {

        static readonly TagId SyntaxMethodBodyTagId = TagId.Register("1DEBD3C3-411D-45AD-9EDB-CD4744A9EB7F");

        private readonly Domain domain;

        /// <summary>
        /// Initializes a new instance of the <see cref="SyntaxService"/> class.
        /// </summary>
        /// <param name="domain">
        /// The domain from which requested service instances must be obtained.
        /// </param>
        public SyntaxService( Domain domain )
        {
            this.domain = domain;
        }

        #region ISyntaxReflectionService Members

    
        /// <summary>
        /// Gets the method body of a given method expressed in our domain.
        /// </summary>
        /// <param name="method">Method of interest.</param>
        /// <param name="abstractionLevel">Level of abstraction,</param>
        /// <returns>
        /// A <see cref="ISyntaxMethodBody"/> instance that reflects the method
        /// body expressed in our domain.
        /// </returns>
        public ISyntaxMethodBody GetMethodBody( System.Reflection.MethodBase method, SyntaxAbstractionLevel abstractionLevel )
        {
            // Retrieve the method declaration
            if ( method.IsGenericMethod && !method.IsGenericMethodDefinition )
                method = ((System.Reflection.MethodInfo)method).GetGenericMethodDefinition();

            MetadataDeclaration methodDeclaration;
            TokenType tokenType;
            if ( !domain.FindDeclaration( method, out methodDeclaration, out tokenType ) )
                throw new ArgumentOutOfRangeException( "method" );

            MethodDefDeclaration methodDef = ((IMethod)methodDeclaration).GetMethodDefinition();
            if ( abstractionLevel == SyntaxAbstractionLevel.Default )
                return methodDef.MethodBody;
            else
                return this.GetMethodBody( methodDef, SyntaxAbstractionLevel.ExpressionTree );
        }


        /// <summary>
        /// Gets the method body of a given method expressed in our domain.
        /// </summary>
        /// <param name="method">Method of interest.</param>
        /// <param name="abstractionLevel">Level of abstraction,</param>
        /// <returns>
        /// A <see cref="ISyntaxMethodBody"/> instance that reflects the method
        /// body expressed in our domain.
        /// </returns>
        public SyntaxMethodBody GetMethodBody( MethodDefDeclaration method,
                                                                        SyntaxAbstractionLevel abstractionLevel )
        {
            // Check the license.
            LicenseManager.CheckRequirementAndReportErrors( SeverityType.Fatal, LicenseRequirement.SyntaxService );


            if ( abstractionLevel != SyntaxAbstractionLevel.ExpressionTree )
                throw new ArgumentOutOfRangeException( "abstractionLevel" );

            if ( !method.MayHaveBody || method.MethodBody.RootInstructionBlock == null )
                return null;

            SyntaxMethodBody methodBody = (SyntaxMethodBody)method.GetTag(SyntaxMethodBodyTagId);
            if ( methodBody == null )
            {
                methodBody = new SyntaxMethodBody(method);
                methodBody.Translate();
                method.SetTag(SyntaxMethodBodyTagId, methodBody);
            }

            return methodBody;
        }
        #endregion
    }
}
