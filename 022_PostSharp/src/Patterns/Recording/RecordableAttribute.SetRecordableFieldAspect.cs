/*
 * Intercepts writes to instance fields of an aggregatable class that carries RecordableAttribute,
 * and records each real change as a FieldOperation holding the prior and the new value. At build
 * time, SelectFields chooses which declared fields receive the OnFieldSet advice. It reports
 * errors for structs that are neither primitive nor immutable. For child fields whose type might
 * only become recordable later, it hands the check to LateFieldValidation, which runs once aspect
 * discovery has completed. At run time, OnFieldSet gets the instance's IRecordableController and
 * stores the value directly until the object is Constructed and has a recorder. After that, it
 * wraps the store in an implicit scope so the change joins the current operation.
 */
using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Aspects.Dependencies;
using PostSharp.Aspects.Internals;
using PostSharp.Constraints;
using PostSharp.Constraints.Internals;
using PostSharp.Extensibility;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Model.Common;
using PostSharp.Patterns.Model.TypeAdapters;
using PostSharp.Patterns.Recording.Operations;
using PostSharp.Patterns.Utilities;
using PostSharp.Reflection;
using PostSharp.Serialization;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using PostSharp.Patterns.DynamicAdvising;

namespace PostSharp.Patterns.Recording
{
    public sealed partial class RecordableAttribute
    {
        /// <summary>
        /// Type-level aspect that RecordableAttribute.ProvideAspects adds to every recordable type.
        /// Its dependency attributes order it after tracing aspects and before
        /// AggregatableAttribute.
        /// </summary>
        [PSerializable]
        [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.After, "Tracing")]
        [AspectTypeDependency( AspectDependencyAction.Order, AspectDependencyPosition.Before, typeof( AggregatableAttribute ) )]
        public class SetRecordableFieldAspect : TypeLevelAspect
        {
            #region Advices

            /// <summary>
            /// Runs in place of each write to a field selected by SelectFields. The binding
            /// performs the actual store, so every path through this method calls binding.SetValue
            /// exactly once; a path without that call would silently drop the assignment.
            /// </summary>
            [DebuggerAspectMethod(DebuggerStepOverAspectBehavior.RunToTarget)]
            [AspectRoleDependency(AspectDependencyAction.Order, AspectDependencyPosition.Before, "INPC_FieldTracking")]
            [LocationInterceptionAdviceOptimization(
                LocationInterceptionAdviceOptimizations.IgnoreGetLocation |
                LocationInterceptionAdviceOptimizations.IgnoreGetLocationName |
                LocationInterceptionAdviceOptimizations.IgnoreGetLocationFullName |
                LocationInterceptionAdviceOptimizations.IgnoreGetDeclarationIdentifier |
                LocationInterceptionAdviceOptimizations.IgnoreEventArgs
            )]
            [EditorBrowsable(EditorBrowsableState.Never)]
            [OnLocationSetValueAdvice(LinesOfCodeAvoided = 1,
                Description = "Records changes to field.")]
            [MethodPointcut("SelectFields")]
            public void OnFieldSet<T>([Binding] ILocationBinding<T> binding, [This] object instance, [LocationValue] T value)
            {
                // The controller supplies the initialization status and the recorder.
                // RecordableAttribute.QueryInterface answers IRecordableController with the aspect
                // itself.
                IRecordableController recordableController = instance.QueryInterface<IRecordableController>(true);
                
                // Writes made before the status reaches Constructed, and writes on an object with
                // no recorder, are stored without recording. This keeps constructor-time field
                // initialization out of the recorded operations.
                if (recordableController.InitializationStatus != InitializationStatus.Constructed || ((IRecordable)instance).Recorder == null)
                {
                    binding.SetValue(instance, value);
                    return;
                }

                // The old value is read before storing so the operation can hold it. Equality uses
                // the prior value's Equals: for example, writing 5 over 5 in an int field, or null
                // over null, takes the early return and records nothing.
                T priorValue = binding.GetValue(instance);
                if ((priorValue == null && value == null) || (priorValue != null && priorValue.Equals(value)))
                {
                    // No change == no recording.
                    binding.SetValue(instance, value);
                    return;
                }

                // The implicit scope groups this change with the current operation. The using
                // block disposes the scope even if SetValue throws.
                using (ImplicitRecordingScope scope = recordableController.GetRealRecorder().StartImplicitScope())
                {
                    // The operation keeps the instance, both values, the binding and its location
                    // info.
                    FieldOperation<T> operation = new FieldOperation<T>(instance, priorValue, value, binding, binding.LocationInfo);

                    recordableController.GetRealRecorder().AddToCurrentOperation(operation);

                    // When the scope asks for a descriptor, the field operation itself is used as
                    // that descriptor.
                    if (scope.RequiresOperationDescriptor)
                    {
                        scope.SetOperationDescriptor(operation);
                    }

                    // The store happens only after the operation has been added, while the scope
                    // is still open.
                    binding.SetValue( instance, value );
                }
            }

            #endregion

            /// <summary>
            /// Pointcut for OnFieldSet, evaluated at build time for each target type. A type
            /// without an AggregatableAttribute yields no fields, so none of its writes are
            /// intercepted. Only fields declared directly on the type, static ones excluded, are
            /// scanned.
            /// </summary>
            private IEnumerable<FieldInfo> SelectFields(Type type)
            {
                AggregatableAttribute aggregatableAttribute = AggregatableServices.GetAggregatableAspect(type, false) as AggregatableAttribute;
                if (aggregatableAttribute == null)
                {
                    yield break;
                }

                foreach (FieldInfo field in type.GetFields( BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic ))
                {
                    // We ignore delegate fields. Most of the time, the field is readonly and the delegate is defined by the user
                    // (e.g. field in a validable object that validates a dependency).
                    if (typeof(Delegate).IsAssignableFrom(field.FieldType))
                    {
                        continue;
                    }

                    // Fields marked NotRecordedAttribute, on the field or on its property, are
                    // left unintercepted.
                    if (field.IsDefinedOnFieldOrProperty(typeof(NotRecordedAttribute), false))
                    {
                        continue;
                    }

                    // Value types are copied on assignment. Only primitives and structs whose
                    // TypeAnalyzer adapter reports them immutable are returned; any other struct
                    // is reported as an error and is not intercepted.
                    if (field.FieldType.IsValueType)
                    {
                        if (!field.FieldType.IsPrimitive && !TypeAnalyzer.Instance.GetTypeAdapter(field.FieldType).IsImmutable)
                        {
                            ModelMessageSource.Instance.Write(field, SeverityType.Error, "DOM021", field);
                        }
                        else
                        {
                            yield return field;
                        }

                        continue;
                    }

                    // Strings are a special case because they are immutable.
                    if (field.FieldType != typeof(string))
                    {
                        // Non-string reference fields that appear in the aggregatable
                        // ChildrenFields map may need a check that the child type is recordable.
                        // Fields missing from the map, and string fields, are returned without any
                        // check.
                        ChildInfo childInfo;
                        if (aggregatableAttribute.ChildrenFields.TryGetValue(field, out childInfo))
                        {
                            if (childInfo.BuildTimeVerificationDisabled)
                            {
                                // Build-time verification is explicitly disabled for this field. No error or warning is reported,
                                // but the field is tracked.
                            }
                            else if (childInfo.RelationshipInfo.PropagateBehaviors)
                            {
                                // We cannot immediate verify the field type because it might implement IRecordable 
                                // AFTER to be validated.
                                if (!typeof(IRecordable).IsAssignableFrom(field.FieldType) && 
                                    !typeof(IDynamicallyAdvisable).IsAssignableFrom(field.FieldType) && 
                                    !field.FieldType.IsInterface && field.FieldType != typeof(object))
                                {
                                    // Types that already implement IRecordable or
                                    // IDynamicallyAdvisable, interface types and object itself
                                    // skip the check. For any other type, the check waits until
                                    // all aspects are known, because the type may still receive
                                    // RecordableAttribute.
                                    LateFieldValidation.Register(field);
                                }
                            }
                        }
                    }

                    // Every reference-type field that passes the filters is returned, including
                    // fields whose validation was deferred.
                    yield return field;
                }
            }
        }

        /// <summary>
        /// Deferred check that a child field's type ends up carrying a RecordableAttribute. Each
        /// instance holds one field and handles one discovery-completed event.
        /// </summary>
        private sealed class LateFieldValidation
        {
            private readonly FieldInfo field;
            /// <summary>
            /// Shared by all instances. The static constructor sets it only while PostSharp is
            /// running; otherwise it stays null.
            /// </summary>
            private static readonly IAspectRepositoryService aspectRepositoryService;

            static LateFieldValidation()
            {
                if (PostSharpEnvironment.IsPostSharpRunning)
                {
                    aspectRepositoryService = PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>(true);
                }
            }

            private LateFieldValidation( FieldInfo field )
            {
                this.field = field;
            }

            public static void Register( FieldInfo field )
            {
                // Each call creates a new instance and subscribes a new handler, so registering
                // the same field twice produces two checks and possibly two errors.
                aspectRepositoryService.AspectDiscoveryCompleted += new LateFieldValidation( field ).OnAspectsDiscoveryCompleted;
            }

            private void OnAspectsDiscoveryCompleted( object sender, EventArgs eventArgs )
            {
                // If any aspect instance on the field type is a RecordableAttribute, the field is
                // valid and nothing is reported.
                foreach (IAspectInstance aspectInstance in aspectRepositoryService.GetAspectInstances(this.field.FieldType))
                {
                    if (aspectInstance.Aspect is RecordableAttribute)
                    {
                        return;
                    }
                }

                // Otherwise exactly one error is written: one code when TypeCheckHelper classes
                // the type as a non-advisable collection, and another, naming the field and its
                // type, in every other case.
                if (TypeCheckHelper.IsNonAdvisableCollection(this.field.FieldType))
                {
                    CommonMessageSource.Instance.Write( this.field, SeverityType.Error, "COM008", field );
                }
                else
                {
                    ModelMessageSource.Instance.Write( this.field, SeverityType.Error, "DOM022", field, field.FieldType );
                }
            }
        }
    }
}
