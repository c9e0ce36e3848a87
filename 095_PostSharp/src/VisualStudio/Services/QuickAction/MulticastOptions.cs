/*
 * Holds settings that pick which types and methods a multicast targets: a namespace, flags for
 * kinds of types and methods, and two nested visibility objects. The class is a mutable settings
 * object, and its attributes apply PostSharp aspects for property-change notification and
 * reader-writer locking. The constructor fills in the defaults, and setting ContextNamespace fills
 * TargetNamespace only while it is still empty, so a target that was already set is not
 * overwritten.
 */
using PostSharp.Extensibility;
using PostSharp.Patterns.Collections;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;
using PostSharp.Reflection;

namespace PostSharp.VisualStudio.Services.QuickAction
{
    [NotifyPropertyChanged]
    [ReaderWriterSynchronized]
    public sealed partial class MulticastOptions
    {
        /// <summary>
        /// Only struct inclusion gets its default from this initializer. The constructor sets
        /// class, enum, delegate, normal methods and both kinds of constructor to true, and the
        /// other method kinds start false.
        /// </summary>
        private bool includeStruct = true;
        private string contextNamespace;
        private string includeNamespaceInput;
        private bool includeClass;
        private bool includeEnum;
        private bool includeDelegate;
        private MemberVisibility includeTypeVisibility;
        private MemberVisibility includeMethodVisibility;
        private bool includeNormalMethod;
        private bool includeInstanceConstructor;
        private bool includeStaticConstructor;
        private bool includeDestructor;
        private bool includePropertyGetter;
        private bool includePropertySetter;
        private bool includeEventAdder;
        private bool includeEventRemover;
        private bool includeOperator;

        public MulticastOptions()
        {
            // Both visibility objects are created first, so IncludeAnyMethodVisibility does not
            // read a null MethodVisibility on a newly built instance.
            MethodVisibility = new MemberVisibility();
            TypeVisibility = new MemberVisibility();
            IncludeStaticConstructor = true;
            IncludeInstanceConstructor = true;
            IncludeNormalMethod = true;
            IncludeDelegate = true;
            IncludeEnum = true;
            IncludeClass = true;
        }

        public string ContextNamespace
        {
            get { return contextNamespace; }
            set
            {
                contextNamespace = value;
                // The value is copied only while no target is set, so setting ContextNamespace to
                // "A" and then "B" leaves TargetNamespace at "A".
                if (TargetNamespace == null)
                {
                    TargetNamespace = value;
                }
            }
        }
		/// <summary>
		/// Backed by includeNamespaceInput, the same field that ContextNamespace fills when it is
		/// still null.
		/// </summary>
		public string TargetNamespace { get { return includeNamespaceInput; } set { includeNamespaceInput = value; } }
		public bool IncludeClass { get { return includeClass; } set { includeClass = value; } }
		public bool IncludeStruct { get { return includeStruct; } set { includeStruct = value; } }
		public bool IncludeEnum { get { return includeEnum; } set { includeEnum = value; } }
		public bool IncludeDelegate { get { return includeDelegate; } set { includeDelegate = value; } }
        [Child]
        public MemberVisibility TypeVisibility
        {
            get { return includeTypeVisibility; }
            set { includeTypeVisibility = value; }
        }

        [Child]
        public MemberVisibility MethodVisibility { get { return includeMethodVisibility; } set { includeMethodVisibility = value; } }

		/// <summary>
		/// Read-only and computed from the current MethodVisibility on every read, with no field of
		/// its own.
		/// </summary>
		public bool IncludeAnyMethodVisibility { get { return MethodVisibility.IncludeAny; } }
        public bool IncludeNormalMethod { get { return includeNormalMethod; } set { includeNormalMethod = value; } }
		public bool IncludeInstanceConstructor { get { return includeInstanceConstructor; } set { includeInstanceConstructor = value; } }
		public bool IncludeStaticConstructor { get { return includeStaticConstructor; } set { includeStaticConstructor = value; } }
		public bool IncludeDestructor { get { return includeDestructor; } set { includeDestructor = value; } }
		public bool IncludePropertyGetter { get { return includePropertyGetter; } set { includePropertyGetter = value; } }
		public bool IncludePropertySetter { get { return includePropertySetter; } set { includePropertySetter = value; } }
		public bool IncludeEventAdder { get { return includeEventAdder; } set { includeEventAdder = value; } }
		public bool IncludeEventRemover { get { return includeEventRemover; } set { includeEventRemover = value; } }
		public bool IncludeOperator { get { return includeOperator; } set { includeOperator = value; } }
	}
}
