/*
 * A FileCodeModel that carries only its owning project item. Parent is set in the constructor, and
 * DTE is read through it. Every other member, including Language and CodeElements, throws
 * NotSupportedException, so callers can only use it to reach its project item and environment.
 */
using EnvDTE;

namespace PostSharp.VisualStudio.Utils
{
    internal class NewFileCodeModel : FileCodeModel
    {
        /// <summary>
        /// Reads through Parent on every access; the constructor does not check parent, so a null
        /// parent would make this throw.
        /// </summary>
        public DTE DTE { get { return this.Parent.DTE; } }

        public ProjectItem Parent { get; }

        public string Language { get { throw new System.NotSupportedException(); } }

        public CodeElements CodeElements { get { throw new System.NotSupportedException(); }}

        public NewFileCodeModel(ProjectItem parent)
        {
            this.Parent = parent;
    
        }

        public CodeElement CodeElementFromPoint(TextPoint Point, vsCMElement Scope)
        {
            throw new System.NotSupportedException();
        }

        public CodeNamespace AddNamespace(string Name, object Position = null)
        {
            throw new System.NotSupportedException();
        }

        public CodeClass AddClass(string Name, object Position = null, object Bases = null, object ImplementedInterfaces = null,
            vsCMAccess Access = vsCMAccess.vsCMAccessDefault)
        {
            throw new System.NotSupportedException();
        }

        public CodeInterface AddInterface(string Name, object Position = null, object Bases = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault)
        {
            throw new System.NotSupportedException();
        }

        public CodeFunction AddFunction(string Name, vsCMFunction Kind, object Type, object Position = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault)
        {
            throw new System.NotSupportedException();
        }

        public CodeVariable AddVariable(string Name, object Type, object Position = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault)
        {
            throw new System.NotSupportedException();
        }

        public CodeAttribute AddAttribute(string Name, string Value, object Position = null)
        {
            throw new System.NotSupportedException();
        }

        public CodeStruct AddStruct(string Name, object Position = null, object Bases = null, object ImplementedInterfaces = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault)
        {
            throw new System.NotSupportedException();
        }

        public CodeEnum AddEnum(string Name, object Position = null, object Bases = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault)
        {
            throw new System.NotSupportedException();
        }

        public CodeDelegate AddDelegate(string Name, object Type, object Position = null, vsCMAccess Access = vsCMAccess.vsCMAccessDefault)
        {
            throw new System.NotSupportedException();
        }

        public void Remove(object Element)
        {
            throw new System.NotSupportedException();
        }
    }
}
