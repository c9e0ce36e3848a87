/*
 * A FileCodeModel that only carries its parent ProjectItem: Parent and DTE, read through Parent,
 * are the sole working members. Every other member, Language and CodeElements included, throws
 * NotSupportedException. It can be handed to code that needs a FileCodeModel, but that code may
 * only read Parent or DTE.
 */
using System;
using System.ComponentModel.Design;
using EnvDTE;
using VSLangProj;

namespace PostSharp.VisualStudio.Utils
{
    class NewFileCodeModel : FileCodeModel
    {
        /// <summary>
        /// Read through Parent on each access, so a null parent makes this throw
        /// NullReferenceException.
        /// </summary>
        public DTE DTE => Parent.DTE;

        public ProjectItem Parent { get;}

        public string Language => throw new NotSupportedException();
        
        public CodeElements CodeElements => throw new NotSupportedException();


        /// <summary>
        /// The parent is stored as given, without a null check.
        /// </summary>
        public NewFileCodeModel( ProjectItem parent )
        {
            this.Parent = parent;
        }

        /// <summary>
        /// From here on each method throws NotSupportedException whatever its arguments are;
        /// default positions and access levels are never looked at.
        /// </summary>
        public CodeElement CodeElementFromPoint( TextPoint Point, vsCMElement Scope )
        {
            throw new NotSupportedException();
        }

        public CodeNamespace AddNamespace( string Name, object Position = null )
        {
            throw new NotSupportedException();
        }

        public CodeClass AddClass( string Name, object Position = null, object Bases = null, object ImplementedInterfaces = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault )
        {
            throw new NotSupportedException();
        }

        public CodeInterface AddInterface( string Name, object Position = null, object Bases = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault )
        {
            throw new NotSupportedException();
        }

        public CodeFunction AddFunction( string Name, vsCMFunction Kind, object Type, object Position = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault )
        {
            throw new NotSupportedException();
        }

        public CodeVariable AddVariable( string Name, object Type, object Position = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault )
        {
            throw new NotSupportedException();
        }

        public CodeAttribute AddAttribute( string Name, string Value, object Position = null )
        {
            throw new NotSupportedException();
        }

        public CodeStruct AddStruct( string Name, object Position = null, object Bases = null, object ImplementedInterfaces = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault )
        {
            throw new NotSupportedException();
        }

        public CodeEnum AddEnum( string Name, object Position = null, object Bases = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault )
        {
            throw new NotSupportedException();
        }

        public CodeDelegate AddDelegate( string Name, object Type, object Position = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault )
        {
            throw new NotSupportedException();
        }

        public void Remove( object Element )
        {
            throw new NotSupportedException();
        }
    }
}
