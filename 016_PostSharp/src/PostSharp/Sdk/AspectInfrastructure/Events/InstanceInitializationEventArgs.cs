/*
 * Carries the private and protected initialization methods produced when an instance initializer
 * is implemented. Handlers of the matching event can inspect them, and can use the inherited
 * Cancel flag to veto.
 */
using System;

using PostSharp.Sdk.CodeModel;

namespace PostSharp.Sdk.AspectInfrastructure.Events
{
    public sealed class InstanceInitializationEventArgs : System.ComponentModel.CancelEventArgs
    {
        internal InstanceInitializationEventArgs( MethodDefDeclaration privateInitializationMethod, MethodDefDeclaration protectedInitializationMethod)
        {
            this.PrivateInitializationMethod = privateInitializationMethod;
            this.ProtectedInitializationMethod = protectedInitializationMethod;
        }

        /// <summary>
        /// Derived from the private method rather than stored, so it needs
        /// PrivateInitializationMethod to be non-null.
        /// </summary>
        public TypeDefDeclaration Type
        {
            get { return PrivateInitializationMethod.DeclaringType; }
        }

        private MethodDefDeclaration protectedInitializationMethod;
        public MethodDefDeclaration ProtectedInitializationMethod
        {
            get { return protectedInitializationMethod; }
            private set { protectedInitializationMethod = value; }
        }

        private MethodDefDeclaration privateInitializationMethod;
        public MethodDefDeclaration PrivateInitializationMethod
        {
            get { return privateInitializationMethod; }
            private set { privateInitializationMethod = value; }
        }
    }
}
