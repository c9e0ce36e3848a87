using System;
using System.Linq;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;

namespace PostSharp.AddIn.PostObfuscation
{
    /// <summary>
    /// Base of the add-in's tasks: reads the obfuscation map (<see cref="DotfuscatorMapFiles"/>, by the
    /// <see cref="Obfuscator"/> chosen, or the <see cref="IObfuscator"/> class <see cref="ObfuscatorType"/> whose
    /// constructor takes the map files), and finds the obfuscated declaration of an original member.
    /// </summary>
    internal abstract class PostObfuscationTask : Task
    {
        [ConfigurableProperty( true )]
        public string DotfuscatorMapFiles { get; set; }

        [ConfigurableProperty]
        public Obfuscator Obfuscator { get; set; }

        [ConfigurableProperty]
        public string ObfuscatorType { get; set; }

        protected ObfuscationMap Map { get; private set; }

        public override bool Execute()
        {
            IObfuscator obfuscator;

            if ( this.Obfuscator == Obfuscator.Dotfuscator )
            {
                obfuscator = new DotfuscatorObfuscator( this.DotfuscatorMapFiles );
            }
            else if ( string.IsNullOrEmpty( this.ObfuscatorType ) )
            {
                MyMessageSource.Source.Write( this.Project.Module, SeverityType.Error, "PSDF09" );
                return false;
            }
            else
            {
                Type type = this.ObfuscatorType.IndexOf( ',' ) < 0 ? null : Type.GetType( this.ObfuscatorType, false );
                if ( type == null || !typeof(IObfuscator).IsAssignableFrom( type ) )
                {
                    MyMessageSource.Source.Write( this.Project.Module, SeverityType.Error, "PSDF10" );
                    return false;
                }

                obfuscator = (IObfuscator) Activator.CreateInstance( type, this.DotfuscatorMapFiles );
            }

            this.Map = obfuscator.CreateMap();
            return this.Map != null;
        }

        /// <summary>
        /// Finds, in a domain holding the obfuscated assembly (of the same name as the original), the declaration that the
        /// obfuscator made of an original type member; <c>null</c> when it is not there (stripped).
        /// </summary>
        protected IMember FindObfuscatedMember( IMember originalMember, Domain obfuscatedDomain )
        {
            TypeDefDeclaration originalType = (TypeDefDeclaration) originalMember.DeclaringType;
            AssemblyEnvelope assembly = obfuscatedDomain.GetAssembly( originalMember.DeclaringAssembly.GetAssemblyEnvelope(), BindingOptions.DontThrowException );
            TypeDefDeclaration obfuscatedType = assembly?.ManifestModule.FindTypeDefinition( this.GetObfuscatedTypeName( originalType ) );

            if ( obfuscatedType == null )
                return null;

            string typeName = originalType.GetReflectionName();

            switch ( originalMember )
            {
                case MethodDefDeclaration method:
                    string methodName = this.Map.GetMemberName( typeName, TokenType.MethodDef, method.Name, GetSignature( method ) );
                    return obfuscatedType.Methods.GetByName( methodName ).FirstOrDefault( m => m.Parameters.Count == method.Parameters.Count &&
                                                                                          this.SameTypes( m, method ) );

                case FieldDefDeclaration field:
                    return obfuscatedType.Fields.GetByName( this.Map.GetMemberName( typeName, TokenType.FieldDef, field.Name, null ) );

                case PropertyDeclaration property:
                    string propertyName = this.Map.GetMemberName( typeName, TokenType.Property, property.Name, null );
                    return obfuscatedType.Properties.GetByName( propertyName ).FirstOrDefault( p => ((IMethodSignature) p).ParameterCount == ((IMethodSignature) property).ParameterCount );

                case EventDeclaration @event:
                    return obfuscatedType.Events.GetByName( this.Map.GetMemberName( typeName, TokenType.Event, @event.Name, null ) );
            }

            return null;
        }

        // The obfuscated name of a type: the new names of the type and of the types enclosing it.
        private string GetObfuscatedTypeName( TypeDefDeclaration type )
        {
            string name = this.Map.GetTypeName( type.GetReflectionName(), type.Name );
            TypeDefDeclaration declaringType = type.DeclaringType as TypeDefDeclaration;
            return declaringType == null ? name : this.GetObfuscatedTypeName( declaringType ) + "+" + name;
        }

        // The parameter types of two overloads name the same types once the obfuscated ones are mapped back.
        private bool SameTypes( MethodDefDeclaration obfuscated, MethodDefDeclaration original )
        {
            for ( int i = 0; i < original.Parameters.Count; i++ )
            {
                string originalTypeName = this.MapTypeName( original.Parameters[i].ParameterType );
                if ( originalTypeName != obfuscated.Parameters[i].ParameterType.GetReflectionName() )
                    return false;
            }

            return true;
        }

        private string MapTypeName( ITypeSignature type )
            => type is TypeDefDeclaration typeDef ? this.GetObfuscatedTypeName( typeDef ) : type.GetReflectionName();

        /// <summary>
        /// Gets the signature that the map gives a method: <c>ReturnType(ParameterType,…)</c>, reflection names.
        /// </summary>
        internal static string GetSignature( MethodDefDeclaration method )
            => ( method.ReturnParameter?.ParameterType?.GetReflectionName() ?? "System.Void" ) + "(" +
               string.Join( ",", method.Parameters.Select( p => p.ParameterType.GetReflectionName() ) ) + ")";
    }
}
