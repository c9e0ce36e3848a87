/*
 * Holds a recording scope's settings — whether it is atomic, the operation name and the method
 * name — so the portable serializer can persist them. The nested Serializer writes the three
 * values under keys named after each property's backing field. On read it creates an empty
 * instance through the protected constructor and then assigns the properties from those same keys.
 * The keys and type name used for writing and reading must therefore stay identical.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Serialization;

namespace PostSharp.Patterns.Recording
{
    /// <summary>
    /// Customizable information about a composite operation.
    /// </summary>
    [Serializer( typeof(Serializer) )]
    internal sealed class RecordingScopeInfo
    {
        /// <summary>
        /// Read back by DeserializeFields, which is why the setter is private and not removed.
        /// </summary>
        public RecordingScopeOption RecordingScopeOption { get; private set; }


        public string OperationName { get; private set; }

        public string MethodName { get; private set; }



        /// <summary>
        /// Initializes a new <see cref="RecordingScopeInfo"/>.
        /// </summary>
        /// <param name="recordingScopeOption">The <see cref="RecordingScopeOption"/> indicating
        /// whether the composite operation should be atomic.</param>
        /// <param name="operationName">The name of the custom operation, which can be passed as the
        /// <c>Name</c> parameter to methods <see cref="Recorder.StartOperation(string,bool)"/>,
        /// <see cref="AdvisableCollection{T}.StartOperation(string,bool)"/> and
        /// <see cref="AdvisableDictionary{TKey,TValue}.StartOperation(string,bool)"/>.</param>
        public RecordingScopeInfo( RecordingScopeOption recordingScopeOption, string operationName, string methodName )
        {
            // The constructor stores its three arguments as given, with no checks.
            this.RecordingScopeOption = recordingScopeOption;
            this.OperationName = operationName;
            this.MethodName = methodName;
        }

        // Constructor for deserialization.
        protected RecordingScopeInfo( PortableFormatterConstructorContext context ) { }

        /// <summary>
        /// Every key is paired with this class's full type name, given as a literal string.
        /// </summary>
        public class Serializer : ReferenceTypeSerializer
        {
            public override void SerializeObject( object obj, IArgumentsWriter constructorArguments,
                                                  IArgumentsWriter initializationArguments )
            {
                var info = (RecordingScopeInfo) obj;
                // Values go into the initialization arguments rather than the constructor
                // arguments, because CreateInstance builds the object without any.
                initializationArguments.SetValue( "<RecordingScopeOption>k__BackingField", info.RecordingScopeOption,
                                                  "PostSharp.Patterns.Recording.RecordingScopeInfo" );
                initializationArguments.SetValue( "<OperationName>k__BackingField", info.OperationName,
                                                  "PostSharp.Patterns.Recording.RecordingScopeInfo" );
                initializationArguments.SetValue( "<MethodName>k__BackingField", info.MethodName,
                                                  "PostSharp.Patterns.Recording.RecordingScopeInfo" );
            }


            /// <summary>
            /// Runs after CreateInstance; each key here must match, character for character, the
            /// one written in SerializeObject.
            /// </summary>
            public override void DeserializeFields( object obj, IArgumentsReader initializationArguments )
            {
                var info = (RecordingScopeInfo) obj;
                info.RecordingScopeOption =
                    initializationArguments.GetValue<RecordingScopeOption>( "<RecordingScopeOption>k__BackingField",
                                                                           "PostSharp.Patterns.Recording.RecordingScopeInfo" );
                info.OperationName = initializationArguments.GetValue<string>( "<OperationName>k__BackingField",
                                                                            "PostSharp.Patterns.Recording.RecordingScopeInfo" );
                info.MethodName = initializationArguments.GetValue<string>( "<MethodName>k__BackingField",
                                                                            "PostSharp.Patterns.Recording.RecordingScopeInfo" );
            }


            /// <summary>
            /// Passes null as the context to the deserialization constructor, which ignores it. The
            /// properties stay at their defaults until DeserializeFields fills them.
            /// </summary>
            public override object CreateInstance( Type type, IArgumentsReader constructorArguments )
            {
                return new RecordingScopeInfo( null );
            }
        }
    }
}
