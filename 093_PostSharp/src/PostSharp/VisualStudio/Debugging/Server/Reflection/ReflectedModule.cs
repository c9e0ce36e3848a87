/*
 * Represents one loaded CLR module and hands out type, field and method objects for its metadata
 * tokens, creating each on first request and reusing it after that. Each cache is a concurrent
 * dictionary keyed by token, so callers on several threads share entries. Metadata is read through
 * the module instance's metadata import, which FindTypeDef obtains and releases within one call.
 */
using Dia2Lib;
using Microsoft.VisualStudio.Debugger;
using Microsoft.VisualStudio.Debugger.Clr;
using PostSharp.VisualStudio.Debugging.Server.DkmWrappers;
using PostSharp.VisualStudio.Debugging.Server.RuntimeInterfaces;
using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace PostSharp.VisualStudio.Debugging.Server.Reflection
{
    class ReflectedModule : IReflectedModule
    {
        /// <summary>
        /// These caches are keyed by token. GetOrAdd may run a factory more than once under
        /// contention, but only one result is stored and every caller gets that one.
        /// </summary>
        private ConcurrentDictionary<int,ReflectedType> types;
        private ConcurrentDictionary<int, ReflectedField> fields;
        private ConcurrentDictionary<int, ReflectedMethod> methods;
    
        public IReflectionProvider ReflectionProvider { get;}
        public IRuntimeModuleInstance RuntimeModuleInstance { get; }
        public IRuntimeInstance RuntimeInstance => this.ReflectionProvider.RuntimeInstance;
        public string Name => this.RuntimeModuleInstance.Name;

        public ReflectedModule( IReflectionProvider reflectionProvider, IRuntimeModuleInstance moduleInstance )
        {
            this.ReflectionProvider = reflectionProvider;
            this.RuntimeModuleInstance = moduleInstance;
            this.types = new ConcurrentDictionary<int, ReflectedType>();
            this.fields = new ConcurrentDictionary<int, ReflectedField>();
            this.methods = new ConcurrentDictionary<int, ReflectedMethod>();
        }

        /// <summary>
        /// Resolves a name that uses '+' between nesting levels, one segment at a time, each inside
        /// the type found before it, starting with 0 for top level. For example, Ns.Outer+Inner
        /// first finds Ns.Outer with enclosing token 0, then Inner inside it.
        /// </summary>
        public IReflectedType FindTypeDef( string fullName)
        {
            IMetadataImport metaDataImport = null;

            try
            {
                metaDataImport = this.GetMetadataImport();

                // Without a metadata import the lookup returns null instead of throwing.
                if (metaDataImport == null )
                {
                    return null;
                }

                var tokens = fullName.Split( '+' );
                uint type = 0;

                for (int iToken = 0; iToken < tokens.Length; iToken++)
                {
                    metaDataImport.FindTypeDefByName( tokens[iToken], type, out type );
                }

                return this.GetTypeDef( (int) type );
            }
            finally
            {
                if ( metaDataImport != null && Marshal.IsComObject( metaDataImport ) )
                {
                    Marshal.ReleaseComObject( metaDataImport );
                }
            }
            
        }

        /// <summary>
        /// The cast assumes the module instance came from the CLR module wrapper. FindTypeDef
        /// releases the COM object it gets here.
        /// </summary>
        public IMetadataImport GetMetadataImport()
            => (IMetadataImport) ((DkmClrModuleInstanceWrapper) this.RuntimeModuleInstance).DkmModuleInstance.GetMetaDataImport();

        
        public IReflectedType GetTypeDef( int token )
            => this.types.GetOrAdd( token, this.GetTypeDefCore );
        
        private ReflectedType GetTypeDefCore( int token )
            => new ReflectedType( this.ReflectionProvider, this, token );

        public IReflectedField GetFieldDef( int token )
            => this.fields.GetOrAdd( token, this.GetFieldDefCore );

        private ReflectedField GetFieldDefCore( int token )
            => new ReflectedField( this.ReflectionProvider, this, token );

        public IReflectedMethod GetMethodDef( int token )
            => this.methods.GetOrAdd( token, this.GetMethodDefCore );

        /// <summary>
        /// For an unloaded module no method object is built and null is returned. The dictionary
        /// stores that null, so later calls for the same token also get null.
        /// </summary>
        private ReflectedMethod GetMethodDefCore( int token )
        {
            if ( this.RuntimeModuleInstance.IsUnloaded)
            {
                return null;
            }

            return new ReflectedMethod( this.ReflectionProvider, this, token );
        }
           

        public override string ToString()
        {
            // Returns an empty string instead of null when the module has no name.
            return this.Name ?? "";
        }

        
    }
}
