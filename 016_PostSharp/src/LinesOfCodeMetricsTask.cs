/*
 * Computes two line-of-code metrics for the module being processed. It stores them on the module's
 * SymAspectModule and, when user metrics are enabled, on the PostSharp.Sdk.User.Metrics counters.
 * Execute walks type, method, field, property and event definitions in that order, skipping each
 * one for which the AttributeApplicabilityChecker returns a nonzero value. Each remaining
 * declaration adds one line plus one per custom attribute to a declaration total. Each attribute
 * whose type, or an ancestor of it, has a name starting with "PostSharp." adds one to a separate
 * PostSharp total, and methods also add body lines derived from debug sequence points.
 * Attribute-type checks and advice estimates are cached per instance.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.WeavingSymbols;

// ReSharper disable once CheckNamespace
internal sealed class LinesOfCodeMetricsTask : Task
{
    /// <summary>
    /// Set to true, so every branch guarded by it runs and custom attributes on declarations and
    /// parameters are counted as lines.
    /// </summary>
    private static readonly bool includeMetadataDeclarations = true;

    public override bool Execute()
    {
        AttributeApplicabilityChecker applicabilityChecker = new AttributeApplicabilityChecker(Project.Module);

        // postSharpedTypeDuration gathers declaration and attribute lines, linesOfUserCode gathers
        // method body lines, and postSharpedMethodsDuration gathers PostSharp attribute counts;
        // the first two are summed into user code at the end.
        int postSharpedMethodsDuration = 0;
        int postSharpedTypeDuration = 0;
        int linesOfUserCode = 0;

        // Count type definitions.
        IEnumerator<MetadataDeclaration> enumerator = Project.Module.GetDeclarationEnumerator(TokenType.TypeDef);
        while (enumerator.MoveNext())
        {
            TypeDefDeclaration typeDef = (TypeDefDeclaration)enumerator.Current;

            // The module's special type is excluded even when the checker returns zero. Example: a
            // class with two custom attributes, one deriving from a PostSharp type, adds 3 to
            // postSharpedTypeDuration and 1 to postSharpedMethodsDuration.
            if (!typeDef.IsModuleSpecialType
                && applicabilityChecker.GetLinesOfCodeAvoided(enumerator.Current) == 0)
            {
                postSharpedTypeDuration++;

                if (includeMetadataDeclarations)
                {
                    postSharpedTypeDuration += enumerator.Current.CustomAttributes.Count;
                    postSharpedMethodsDuration += CountPostSharpedCustomAttributes(enumerator.Current);
                }
            }
        }

        // Count Methods.
        enumerator = Project.Module.GetDeclarationEnumerator(TokenType.MethodDef);
        while (enumerator.MoveNext())
        {
            MethodDefDeclaration methodDef = (MethodDefDeclaration)enumerator.Current;

            if (applicabilityChecker.GetLinesOfCodeAvoided(methodDef) == 0)
            {
                // The three totals are passed by ref: the method's declaration lines join
                // postSharpedTypeDuration, its body lines join linesOfUserCode, and its PostSharp
                // attributes join postSharpedMethodsDuration.
                AddMethodDurationParts(methodDef, ref postSharpedTypeDuration, ref linesOfUserCode, ref postSharpedMethodsDuration);
            }
        }

        // Count Fields.
        enumerator = Project.Module.GetDeclarationEnumerator(TokenType.FieldDef);
        while (enumerator.MoveNext())
        {
            if (applicabilityChecker.GetLinesOfCodeAvoided(enumerator.Current) == 0)
            {
                FieldDefDeclaration field = (FieldDefDeclaration)enumerator.Current;

                // Don't count backend fields used for events -- we count them as events only.
                if (field.DeclaringType.Events.GetByName(field.Name) == null)
                {
                    postSharpedTypeDuration++;

                    if (includeMetadataDeclarations)
                    {
                        postSharpedTypeDuration += enumerator.Current.CustomAttributes.Count;
                        postSharpedMethodsDuration += CountPostSharpedCustomAttributes(enumerator.Current);
                    }
                }
            }
        }

        // Count Properties.
        enumerator = Project.Module.GetDeclarationEnumerator(TokenType.Property);
        // Properties and events are counted like fields, with one line each plus their attributes.
        while (enumerator.MoveNext())
        {
            if (applicabilityChecker.GetLinesOfCodeAvoided(enumerator.Current) == 0)
            {
                postSharpedTypeDuration++;

                if (includeMetadataDeclarations)
                {
                    postSharpedTypeDuration += enumerator.Current.CustomAttributes.Count;
                    postSharpedMethodsDuration += CountPostSharpedCustomAttributes(enumerator.Current);
                }
            }
        }

        // Count Events.
        enumerator = Project.Module.GetDeclarationEnumerator(TokenType.Event);
        while (enumerator.MoveNext())
        {
            if (applicabilityChecker.GetLinesOfCodeAvoided(enumerator.Current) == 0)
            {
                postSharpedTypeDuration++;

                if (includeMetadataDeclarations)
                {
                    postSharpedTypeDuration += enumerator.Current.CustomAttributes.Count;
                    postSharpedMethodsDuration += CountPostSharpedCustomAttributes(enumerator.Current);
                }
            }
        }

        // User code is reported as body lines plus declaration lines, while lines avoided is only
        // the count of PostSharp attributes found.
        SymAspectModule module = SymAspectModule.GetInstance(Project.Module, true);

        module.LinesOfUserCode = linesOfUserCode + postSharpedTypeDuration;
        module.LinesOfCodeAvoided = postSharpedMethodsDuration;

        // The user metrics counters receive the same two values, but only when metrics are
        // enabled.
        if (PostSharp.Sdk.User.Metrics.Enabled)
        {
            PostSharp.Sdk.User.Metrics.LinesOfCodeCount.Value = linesOfUserCode + postSharpedTypeDuration;
            PostSharp.Sdk.User.Metrics.PostSharpLinesOfCodeCount.Value = postSharpedMethodsDuration;
        }

        return true;
    }

    /// <summary>
    /// Adds contributions of a given method to the declaration, body, or PostSharp parts of the sum.
    /// </summary>
    private void AddMethodDurationParts(MethodDefDeclaration methodDefinition, ref int metadataAvoided, ref int userCode, ref int postsharpCode)
    {
        // X, Y and Z are added to the declaration, body and PostSharp totals respectively,
        // updating the caller's variables in place.
        Vector3 results = GetLinesOfCodeAvoidedInMethod(methodDefinition);
        
        metadataAvoided += results.X;
        userCode += results.Y;
        postsharpCode += results.Z;
    }

    /// <summary>
    /// Returns the number of lines of code estimated to be saved every time a given advice method is applied,
    /// and records this estimate as an annotation of the module.
    /// </summary>
    public Vector3 EstimateLinesAvoided(MethodDefDeclaration adviceMethod)
    {
        Vector3 result;

        // Each advice method gets a fixed estimate of two lines, stored on first request; later
        // calls return the cached vector, so the module receives one annotation per advice method.
        if (!estimatesByMethod.TryGetValue(adviceMethod, out result))
        {
            result = new Vector3 { Y = 2 };
            estimatesByMethod.Add(adviceMethod, result);

            SymAspectModule module = SymAspectModule.GetInstance(Project.Module, true);
            // The annotation carries the estimate as its value text and again inside a message on
            // how to override it.
            module.Annotations.Add(new SymAnnotation(adviceMethod, null, result.Y.ToString(),
                string.Format("PostSharp estimates that {0} line(s) of code are saved every time this advice is applied. Use the [LinesOfCodeAvoided] attribute on the aspect or specify the LinesOfCodeAvoided property on the advice attribute to override this value.", result.Y),
                0));
        }

        return result;
    }

    /// <summary>
    /// Returns a <see cref="Vector3"/> representing the lines of code of the given method in various parts.
    /// </summary>
    private Vector3 GetLinesOfCodeAvoidedInMethod(MethodDefDeclaration methodDefinition)
    {
        // X holds declaration and attribute lines, Y body lines and Z PostSharp attribute counts;
        // all start at zero.
        Vector3 result = new Vector3();

        if (methodDefinition.HasBody)
        {
            // Count the sequence points that are not hidden.
            SymbolSequencePoint[] sequencePoints = methodDefinition.MethodBody.OriginalSymbolSequencePoints;
            if (sequencePoints != null && sequencePoints.Length > 0)
            {
                foreach (SymbolSequencePoint sequencePoint in sequencePoints)
                {
                    if (sequencePoint.StartLine != 0xFEEFEE)
                    {
                        result.Y += 1;
                    }
                }

                // Example: seven visible sequence points give Y = 7 - 2 = 5, and a single visible
                // point gives -1, which the caller adds as it is.
                result.Y -= 2;
            }
            else
            {
                // A method with a body but no sequence points returns the all-zero vector if it
                // has SpecialName or RTSpecialName; a method with sequence points is counted even
                // with those flags.
                bool isAutoGenerated = (methodDefinition.Attributes & (MethodAttributes.SpecialName | MethodAttributes.RTSpecialName)) != 0;
                if (isAutoGenerated)
                {
                    // We don't count several types of methods: auto-generated getters/setters/add/remove, etc. and auto ctors & co.
                    return result;
                }
            }
        }
        else
        {
            // Without a body the same special-name test applies; other bodiless methods, such as
            // abstract or extern ones, still get their declaration line.
            bool isAutoGenerated = (methodDefinition.Attributes & (MethodAttributes.SpecialName | MethodAttributes.RTSpecialName)) != 0;
            if (isAutoGenerated)
            {
                // We don't count several types of methods: auto-generated getters/setters/add/remove, etc. and auto ctors & co.
                return result;
            }
        }

        // We count 1 line for the method.
        result.X += 1;

        // We count 1 line for each attribute on the method or its parameters.
        if (includeMetadataDeclarations)
        {
            // Example: a method with two attributes, one PostSharp-derived, and one parameter
            // carrying one plain attribute ends with X = 1 + 2 + 1 = 4 and Z = 1.
            result.X += methodDefinition.CustomAttributes.Count;
            result.Z += CountPostSharpedCustomAttributes(methodDefinition);
        }

        if (includeMetadataDeclarations)
        {
            foreach (ParameterDeclaration parameter in methodDefinition.Parameters)
            {
                result.X += parameter.CustomAttributes.Count;
                result.Z += CountPostSharpedCustomAttributes(parameter);
            }
        }

        return result;
    }

    // Counts the custom attributes whose type is or derives from a PostSharp type.
    private int CountPostSharpedCustomAttributes(MetadataDeclaration metaDecl)
    {
        int postSharpedAttributeDuration = 0;
        foreach (CustomAttributeDeclaration ca in metaDecl.CustomAttributes)
        {
            // The attribute's type is taken from the declaring type of its constructor.
            if (IsPostsharpedAttribute(ca.Constructor.DeclaringType))
            {
                postSharpedAttributeDuration++;
            }
        }

        return postSharpedAttributeDuration;
    }

    private bool IsPostsharpedAttribute(IType type)
    {
        bool result;
        
        // Results are kept per type, so a base chain is walked once; the recursive call also
        // caches every ancestor it checks.
        if (!isAttributeDictionary.TryGetValue(type, out result))
        {
            // An ordinal prefix test on the type name; failing that, the answer is taken from the
            // base type, and the walk ends at a type with no base type.
            result = ((INamed)type).Name.StartsWith("PostSharp.", StringComparison.Ordinal);

            if ( !result )
            {
                IType baseType = type.GetTypeDefinition().BaseType;

                if ( baseType != null )
                {
                    result = IsPostsharpedAttribute(baseType);
                }
            }

            isAttributeDictionary[type] = result;
        }

        return result;
    }

    /// <summary>
    /// Resolved in Initialize to the type definition of LinesOfCodeAvoidedAttribute.
    /// </summary>
    private TypeDefDeclaration StructAttribute;

    /// <summary>
    /// Cache for IsPostsharpedAttribute, keyed by attribute type.
    /// </summary>
    private readonly Dictionary<IType, bool> isAttributeDictionary = new Dictionary<IType, bool>();

    /// <summary>
    /// Cache for EstimateLinesAvoided, holding one estimate per advice method.
    /// </summary>
    private readonly Dictionary<MethodDefDeclaration, Vector3> estimatesByMethod = new Dictionary<MethodDefDeclaration, Vector3>();

    protected override void Initialize()
    {
        base.Initialize();

        // The attribute type is looked up through the module's type cache and then resolved to its
        // definition, once per task instance.
        StructAttribute = (TypeDefDeclaration) Project.Module.Cache.GetType(typeof(LinesOfCodeAvoidedAttribute))
            .GetTypeDefinition();
    }

}
