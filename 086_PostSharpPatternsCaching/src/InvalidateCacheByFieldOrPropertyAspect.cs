/*
 * Intercepts reads and writes of a field or property and, as the invalidation configuration
 * dictates, invalidates cached results that depend on the owning instance, the location's value,
 * or both, before or after the access. The cache profile is looked up and applied on first access,
 * and a disabled profile makes the aspect a plain pass-through. Invalidation goes through
 * CacheController, so it also reaches any configured broker.
 */
#region

using System;
using PostSharp.Aspects;
using PostSharp.Serialization;
using PostSharp.Patterns.Caching.ConfigurationModel;
using PostSharp.Patterns.Caching.Helpers;

#endregion

namespace PostSharp.Patterns.Caching
{
	/// <summary>
	/// The container for the implementation of the <see cref="InvalidateCacheAttribute"/> attribute for fields and properties.
	/// </summary>
	[Serializer(typeof(InvalidateCacheByFieldOrPropertyAspect.Serializer))]
	public sealed class InvalidateCacheByFieldOrPropertyAspect : LocationInterceptionAspect
	{
		/// <summary>
		/// Set at construction or deserialization; decides which of instance and value are
		/// invalidated, and when.
		/// </summary>
		private CacheInvalidationConfiguration configuration;
		/// <summary>
		/// Null until the first get or set fetches it, then reused for every later access.
		/// </summary>
		private CacheProfileConfiguration profile;

		public InvalidateCacheByFieldOrPropertyAspect(CacheInvalidationConfiguration configuration)
		{
			this.configuration = configuration;
		}

		protected InvalidateCacheByFieldOrPropertyAspect(PortableFormatterConstructorContext context)
		{
		}

		/// <summary>
		/// A null dependency, such as the instance of a static location, is skipped when
		/// IgnoreNullDependency is true and otherwise throws; IgnoreNullDependency must have a
		/// value since .Value is read.
		/// </summary>
		public void Invalidate(object dependency)
		{
			if (dependency == null)
			{
				if (this.configuration.IgnoreNullDependency.Value)
				{
					return;
				}
				else
				{
					throw new ArgumentException();
				}
			}
			CacheController.InvalidateObjectDependency(dependency);
		}

		/// <summary>
		/// Reading by value is a flag, not a timing: the current value is read, becomes the
		/// getter's result through args.Value, and is invalidated before the after-instance step.
		/// </summary>
		public override void OnGetValue(LocationInterceptionArgs args)
		{
			if (this.profile == null)
			{
				this.profile = CacheHelper.GetProfileAndApplyIt(this.configuration);
			}

			if (!this.profile.Enabled)
			{
				args.ProceedGetValue();
				return;
			}

			if (configuration.OnGetByCurrentInstance == LocationInterceptionBehavior.BeforeInvocation)
			{
				Invalidate(args.Instance);
			}
			if (configuration.OnGetByValue)
			{
				args.Value = args.GetCurrentValue();
				Invalidate(args.Value);
			} else
			{
				args.ProceedGetValue();
			}
			if (configuration.OnGetByCurrentInstance == LocationInterceptionBehavior.AfterInvocation)
			{
				Invalidate(args.Instance);
			}
		}

		/// <summary>
		/// Steps run in a fixed order: instance before, replaced value, the write, new value,
		/// instance after.
		/// </summary>
		public override void OnSetValue(LocationInterceptionArgs args)
		{
			if (this.profile == null)
			{
				this.profile = CacheHelper.GetProfileAndApplyIt(this.configuration);
			}

			if (!this.profile.Enabled)
			{
				args.ProceedSetValue();
				return;
			}

			if (configuration.OnSetByCurrentInstance == LocationInterceptionBehavior.BeforeInvocation)
			{
				Invalidate(args.Instance);
			}

			// args.Value is the incoming value here, not the one being replaced. The before option
			// reads the stored value and invalidates dependents of the replaced value; the after
			// option invalidates dependents of the new value.
			if (configuration.OnSetByValue == LocationInterceptionBehavior.BeforeInvocation)
			{
				Invalidate(args.GetCurrentValue());
			}

			args.ProceedSetValue();

			if (configuration.OnSetByValue == LocationInterceptionBehavior.AfterInvocation)
			{
				Invalidate(args.Value);
			}

			if (configuration.OnSetByCurrentInstance == LocationInterceptionBehavior.AfterInvocation)
			{
				Invalidate(args.Instance);
			}
		}

		/// <summary>
		/// Customized serializer for run-time serialization.
		/// </summary>
		public class Serializer : ReferenceTypeSerializer
		{
			/// <summary>
			/// The profile is written with the configuration, so whatever it holds at serialization
			/// comes back on deserialization.
			/// </summary>
			public override void SerializeObject(object obj, IArgumentsWriter constructorArguments, IArgumentsWriter initializationArguments)
			{
				var objTyped = (InvalidateCacheByFieldOrPropertyAspect)obj;
				initializationArguments.SetValue("configuration", objTyped.configuration, "PostSharp.Patterns.Caching.InvalidateCacheByFieldOrPropertyAspect");
				initializationArguments.SetValue("profile", objTyped.profile, "PostSharp.Patterns.Caching.InvalidateCacheByFieldOrPropertyAspect");
			}

			public override void DeserializeFields(object obj, IArgumentsReader initializationArguments)
			{
				var objTyped = (InvalidateCacheByFieldOrPropertyAspect)obj;
				objTyped.configuration = initializationArguments.GetValue<CacheInvalidationConfiguration>("configuration", "PostSharp.Patterns.Caching.InvalidateCacheByFieldOrPropertyAspect");
				objTyped.profile = initializationArguments.GetValue<CacheProfileConfiguration>("profile", "PostSharp.Patterns.Caching.InvalidateCacheByFieldOrPropertyAspect");
			}

			/// <summary>
			/// Uses the protected constructor, leaving both fields unset until DeserializeFields
			/// fills them.
			/// </summary>
			public override object CreateInstance(Type type, IArgumentsReader constructorArguments)
			{
				var result = new InvalidateCacheByFieldOrPropertyAspect((PortableFormatterConstructorContext)null);
				return (object)result;
			}
		}
	}
}
