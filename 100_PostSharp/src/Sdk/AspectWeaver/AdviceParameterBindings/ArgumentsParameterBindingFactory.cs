/*
 * Binds an advice parameter of type Arguments to the argument values of the target method. The
 * factory resolves the Arguments type once in Initialize. CreateGroup gives each advice group a
 * Group, which creates one binding per advice parameter, and every binding reads that resolved
 * type back through the factory. Matching accepts a parameter only when its type is Arguments.
 * Emission writes IL that builds an Arguments object for the mapped method and leaves it on the
 * stack as the advice argument.
 */
#region

using PostSharp.Aspects;
using PostSharp.Aspects.Advices;
using PostSharp.Sdk.AspectInfrastructure;
using PostSharp.Sdk.AspectWeaver.Transformations;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Utilities;

#endregion

namespace PostSharp.Sdk.AspectWeaver.AdviceParameterBindings
{
    internal class ArgumentsParameterBindingFactory : AdviceParameterBindingFactory
    {
        /// <summary>
        /// Set only by Initialize, so Initialize has to run before any binding calls
        /// MatchTargetContext; until then it is null.
        /// </summary>
        private ITypeSignature argumentsType;

        public override void Initialize(Project project)
        {
            base.Initialize(project);
            this.argumentsType = project.Module.Cache.GetType(typeof(Arguments));
        }

        public override AdviceParameterBindingGroup CreateGroup(AdviceGroup adviceGroup)
        {
            return new Group(this, adviceGroup);
        }

        private sealed class Group : AdviceParameterBindingGroup
        {
            public Group(AdviceParameterBindingFactory parent, AdviceGroup adviceGroup)
                : base(parent, adviceGroup)
            {
            }

            public override AdviceParameterBinding CreateInstance(AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
            {
                return new ArgumentsAdviceParameterBinding(this, adviceInfo, parameter, attribute);
            }
        }

        private class ArgumentsAdviceParameterBinding : AdviceParameterBinding
        {
            private ArgumentsParameterBindingFactory factory;

            public ArgumentsAdviceParameterBinding(AdviceParameterBindingGroup parent, AdviceInfo adviceInfo, ParameterDeclaration parameter, AdviceParameterAttribute attribute)
                : base(parent, adviceInfo, parameter, attribute)
            {
                // Works because Group instances are only created by CreateGroup with this factory
                // as their parent.
                this.factory = (ArgumentsParameterBindingFactory)parent.Parent;
            }

            public override AdviceParameterBindingMatch MatchTargetContext(ref AdviceParameterBindingInstanceContext context)
            {
                var match = base.MatchTargetContext(ref context);
                // Any non-match from the base check is passed back unchanged, so the type test
                // below runs only when the base accepts the context.
                if (match != AdviceParameterBindingMatch.Match)
                {
                    return match;
                }

                // A wrong type counts as an advice-side mismatch because the required type does
                // not depend on the target; the empty generic map suffices because Arguments is
                // used as a non-generic type.
                if (!context.RequireParameterType(this.Parameter, this.factory.argumentsType, GenericMap.Empty))
                {
                    return AdviceParameterBindingMatch.AdviceSignatureMismatch;
                }

                return AdviceParameterBindingMatch.Match;
            }

            public override void EmitLoadParameter(ref AdviceParameterBindingEmitContext context)
            {
                // Takes the arguments writer for the mapped method, passing 0 for both extra
                // arguments; creating and then loading the object leaves one Arguments reference
                // on the evaluation stack.
                ArgumentsWriter writer = ArgumentsWriter.GetArgumentsWriter(context.MethodMappingWriter.MethodMapping, 0, 0);
                writer.EmitCreateArguments(context.MethodMappingWriter, context.InstructionWriter);
                writer.EmitLoadArguments(context.InstructionWriter);
            }
        }
    }
}
