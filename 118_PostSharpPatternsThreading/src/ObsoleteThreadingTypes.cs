using System;
using System.Runtime.Serialization;
using PostSharp.Extensibility;
using MD = PostSharp.Patterns.Model;
using System.Runtime.Serialization.Formatters;
using System.Linq.Expressions;

namespace PostSharp.Patterns.Threading
{
    [Serializable()]	
    [Obsolete( "Use ThreadAccessException")]
	public class LockNotHeldException : ThreadingException
	{
		public LockNotHeldException()
			:base()
		{
		}


		public LockNotHeldException(string message)
			:base(message)
		{
		}


		public LockNotHeldException(string message, Exception inner)
			:base(message, inner)
		{
		}


		protected LockNotHeldException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}

    [MulticastAttributeUsage(MulticastTargets.Method | MulticastTargets.Event, TargetMemberAttributes = MulticastAttributes.Instance, AllowMultiple = false)]
    [Obsolete("Use YieldAttribute.")]
    public sealed class ObserverLockAttribute : ReaderWriterLockAttribute, IValidableAnnotation
    {
        /// <summary>
        /// Checks whether the attribute can be applied on a given target provided as argument. This method
        /// is executed at compile time.
        /// </summary>
        /// <returns><c>false</c> if the target is an event, otherwise <c>true</c>.</returns>
        public bool CompileTimeValidate(object target)
        {
            if (target is System.Reflection.EventInfo)
            {
                ThreadingMessageSource.Instance.Write(
                  MessageLocation.Of(target), SeverityType.Error, "THR015", target);


                return false;
            }
            return true;
        }

        internal override PostSharp.Patterns.Model.ObjectAccessLevel AccessLevel
        {
            get
            {
                return MD.ObjectAccessLevel.Observer;
            }
        }
    }

    [Obsolete("Use ReaderAttribute.")]
    public sealed class ReaderLockAttribute : ReaderAttribute
	{		
		
	}

    /// <summary>
    /// Aspect whose semantic is to declare that a given field or property supports concurrent access
    /// according to the multiple-reader single-writer pattern.
    /// </summary>
    [Obsolete("Use AccessLevelAttribute.")]
    public abstract class ReaderWriterLockAttribute : AccessLevelAttribute
	{
		
	}

    [Obsolete("Use UpgradeableReaderAttribute.")]
    public sealed class UpgradeableReaderLockAttribute : UpgradeableReaderAttribute
    {
        
    }


    [AttributeUsage(AttributeTargets.Method)]
    [Obsolete("Use [EntryPoint]")]
    public sealed class VerifyCallingThreadAttribute : Attribute
    {
    }

    [Obsolete("Use WriterAttribute.")]
    public sealed class WriterLockAttribute : WriterAttribute
    {
      
    }
}
