/*
 * Estimates lines of code per type and for the whole module from metadata and debug sequence
 * points. Separate passes over type, method, field, property and event definitions each add to a
 * per-type tally through the local AddLines, which also updates the module total. The total is
 * then stored on the module's aspect symbol data and, when compiler usage tracking is enabled, in
 * its counters. Execute runs the count and keeps the per-type table that GetLinesOfCodeOfType
 * reads, so that query needs Execute to have run first. GetImplicitSavings reports a fixed saving
 * for each advised method.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using PostSharp.Collections;
using PostSharp.Extensibility;
using PostSharp.Reflection;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.CodeModel.Annotations;
using PostSharp.Sdk.CodeModel.Collections;
using PostSharp.Sdk.CodeModel.Helpers;
using PostSharp.Sdk.CodeModel.Symbols;
using PostSharp.Sdk.Collections;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Compilers;
using PostSharp.Sdk.Extensibility.Licensing;
using PostSharp.Sdk.Extensibility.SymbolLocationDb;
using PostSharp.Sdk.Extensibility.Tasks;
using static PostSharp.Sdk.User.Metrics;
using PostSharp.Sdk.WeavingSymbols;

namespace PostSharp.Sdk.Extensibility.Tasks.CountLinesOfCode
{
    [Obfuscation( Exclude = true )]
    internal sealed class CountLinesOfCodeTask : Task, IGetLinesOfCodePerTypeService
    {
        // Line number of hidden sequence points.
        private const int HiddenLineCode = 0xFEEFEE;

        /// <summary>
        /// Methods that already received the savings annotation, so GetImplicitSavings adds it at
        /// most once per method.
        /// </summary>
        private readonly HashSet<MethodDefDeclaration> methodsImplicitlyCounted = new HashSet<MethodDefDeclaration>();
        /// <summary>
        /// Null until Execute runs.
        /// </summary>
        private MetadataDeclarationDirectory<int>? linesOfCodePerType;

        public override bool Execute()
        {

            this.linesOfCodePerType = CountLinesOfCodePerType( this.Project.Module );
            return true;
        }

        /// <summary>
        /// Each counted type, field, property and event adds 1. Each standard method, and each
        /// local, anonymous or MoveNext method, adds the result of CountLinesOfCodeInMethod. The
        /// latter group is charged to the nearest enclosing type that is not compiler-generated.
        /// </summary>
        public static MetadataDeclarationDirectory<int> CountLinesOfCodePerType( ModuleDeclaration module )
        {
            var linesOfCodePerType = new MetadataDeclarationDirectory<int>( module );
            var projectWideLinesOfCode = 0;

            // Every addition goes to both the type's entry and the module total, so the total
            // always equals the sum of the per-type values.
            void AddLines( TypeDefDeclaration type, int linesOfCode )
            {
                linesOfCodePerType[type] += linesOfCode;                
                projectWideLinesOfCode += linesOfCode;
            }

            using ( CoreBenchmark.CountLinesOfCode?.Measure( "Process Types" ) )
            {
                var typeEnumerator = module.GetDeclarationEnumerator( TokenType.TypeDef );
                while ( typeEnumerator.MoveNext() )
                {
                    var typeDef = (TypeDefDeclaration) typeEnumerator.Current;

                    // The module's special type and types carrying CompilerGeneratedAttribute earn
                    // no line of their own.
                    if ( typeDef.IsModuleSpecialType || SimpleCompilerGeneratedDetectionService.IsCompilerGenerated( typeDef ) )
                    {
                        continue;
                    }

                    
                    LicensingTrace.LinesOfCode?.WriteLine( "Adding {0} lines of code for type {1}", 1, typeDef.Name );
                    AddLines( typeDef , 1 );
                }
            }

            using ( CoreBenchmark.CountLinesOfCode?.Measure( "Process Methods" ) )
            {
                var methodEnumerator = module.GetDeclarationEnumerator( TokenType.MethodDef );
                while ( methodEnumerator.MoveNext() )
                {
                    var methodDef = (MethodDefDeclaration) methodEnumerator.Current;
                    var semantics = SimpleMethodSemanticsDetectionService.GetMethodSemantics( methodDef );
                    int linesOfCode;

                    // Semantics without a case here, such as CompilerGenerated, contribute
                    // nothing.
                    switch ( semantics )
                    {
                        case SimpleMethodSemantics.Standard:

                            linesOfCode = CountLinesOfCodeInMethod( methodDef );
                            LicensingTrace.LinesOfCode?.WriteLine("Adding {0} lines of code for type {1}", linesOfCode, methodDef.DeclaringType.Name );
                            AddLines(methodDef.DeclaringType, linesOfCode);
                            
                            
                            break;
                        case SimpleMethodSemantics.LocalAnonymousOrStateMachine:
                            
                            // We bill the line count of the anonymous method to the first parent generator that is not compiler-generated. 
                            var currentTypeDef = methodDef.DeclaringType;
                            // Climbs out through nested compiler-generated types. For example, a
                            // lambda in a compiler-generated class nested in Outer bills Outer. If
                            // every enclosing type is compiler-generated, the loop ends at null
                            // and the method is not counted.
                            while ( currentTypeDef != null && SimpleCompilerGeneratedDetectionService.IsCompilerGenerated( currentTypeDef ) )
                            {
                                currentTypeDef = currentTypeDef.DeclaringType;
                            }

                            if ( currentTypeDef != null )
                            {
                                linesOfCode = CountLinesOfCodeInMethod( methodDef );

                                LicensingTrace.LinesOfCode?.WriteLine("Adding {0} lines of code for type {1}", linesOfCode, methodDef.DeclaringType.Name );
                                AddLines(currentTypeDef, linesOfCode);

                            
                            }
                            
                            break;
                    }
                }
            }

            using ( CoreBenchmark.CountLinesOfCode?.Measure( "Process Fields" ) )
            {
                var fieldEnumerator = module.GetDeclarationEnumerator( TokenType.FieldDef );
                while ( fieldEnumerator.MoveNext() )
                {
                    var fieldDef = (FieldDefDeclaration) fieldEnumerator.Current;

                    if ( SimpleCompilerGeneratedDetectionService.IsCompilerGenerated( fieldDef ) )
                    {
                        continue;
                    }

                    // A field that shares its name with an event on the same type is skipped, so a
                    // field-like event is counted only once, in the event pass.
                    if ( fieldDef.DeclaringType.Events.GetByName( fieldDef.Name ) != null )
                    {
                        // This a field generated by an event.
                        continue;
                    }

                    
                    LicensingTrace.LinesOfCode?.WriteLine( "Adding {0} lines of code for type {1}", 1, fieldDef.DeclaringType.Name );
                    AddLines( fieldDef.DeclaringType, 1 );

                }
            }

            using ( CoreBenchmark.CountLinesOfCode?.Measure( "Process Properties" ) )
            {
                var propertyEnumerator = module.GetDeclarationEnumerator( TokenType.Property );
                while ( propertyEnumerator.MoveNext() )
                {
                    var propertyDef = (PropertyDeclaration) propertyEnumerator.Current;

                    // Accessor methods are scored separately in the method pass; this pass adds
                    // only 1 per property.
                    if ( SimpleCompilerGeneratedDetectionService.IsCompilerGenerated( propertyDef ) )
                    {
                        continue;
                    }

                    
                    LicensingTrace.LinesOfCode?.WriteLine( "Adding {0} lines of code for type {1}", 1, propertyDef.DeclaringType.Name );
                    AddLines( propertyDef.DeclaringType, 1 );

                }
            }

            using ( CoreBenchmark.CountLinesOfCode?.Measure( "Process Events" ) )
            {
                var eventEnumerator = module.GetDeclarationEnumerator( TokenType.Event );
                while ( eventEnumerator.MoveNext() )
                {
                    var eventDef = (EventDeclaration) eventEnumerator.Current;

                    if ( SimpleCompilerGeneratedDetectionService.IsCompilerGenerated( eventDef ) )
                    {
                        continue;
                    }

                    
                    LicensingTrace.LinesOfCode?.WriteLine( "Adding {0} lines of code for type {1}", 1, eventDef.DeclaringType.Name );
                    AddLines( eventDef.DeclaringType, 1 );

                }
            }

            // The total is written to the module's aspect symbol data, created if absent, and the
            // second counter is set to 0.
            var aspectModule = SymAspectModule.GetInstance( module, true );
            aspectModule.LinesOfCodeCount = projectWideLinesOfCode;
            aspectModule.PostSharpLinesOfCodeCount = 0;

            if ( CompilerUsage.Enabled )
            {
                CompilerUsage.LinesOfCodeCount.Value = projectWideLinesOfCode;
                CompilerUsage.PostSharpLinesOfCodeCount.Value = 0;
            }

            return linesOfCodePerType;
        }
        
        /// <summary>
        /// Counts sequence points that are neither hidden nor special, then applies count - 2 + 1,
        /// floored at 1. For example, 5 visible points give 4, while 0, 1 or 2 give 1. A body with
        /// no sequence points at all scores 0.
        /// </summary>
        private static int CountLinesOfCodeInMethod( MethodDefDeclaration methodDef )
        {
            var linesOfCode = 0;
            if ( methodDef.HasBody )
            {
                var sequencePoints = methodDef.MethodBody.OriginalSymbolSequencePoints;

                if ( sequencePoints != null && sequencePoints.Length > 0 )
                {
                    LicensingTrace.LinesOfCode?.WriteLine( "Method {0} of type {1} has a body with {2} sequence points",  methodDef.Name,  methodDef.DeclaringType.Name, sequencePoints.Length );

                    foreach ( var point in sequencePoints )
                    {
                        if ( point.StartLine != HiddenLineCode && !point.IsSpecial )
                        {
                            linesOfCode++;
                        }
                    }

                    // In the average code, when we arrive here, there is the attribute and the statement itself, 
                    // which is to be decreased by 2. So maximally, we return 0... but in this case 
                    // we want the method to be at least worth 1 line line of code.

                    linesOfCode -= 2;
                    linesOfCode ++;
                    linesOfCode = Math.Max( linesOfCode, 1 );
                    LicensingTrace.LinesOfCode?.WriteLine( "Method {0} of type {1} reports {2} lines of code after adjustment",  methodDef.Name,  methodDef.DeclaringType.Name, linesOfCode );
                }
                else
                {
                    // This branch only logs; linesOfCode stays 0.
                    if ( (methodDef.Attributes & ( MethodAttributes.RTSpecialName | MethodAttributes.SpecialName ) ) != 0 )
                    {
                        LicensingTrace.LinesOfCode?.WriteLine( "Method {0} of type {1} has a body but does not have sequence points",  methodDef.Name,  methodDef.DeclaringType.Name );
                    }
                }
            }
            else
            {
                // Body-less methods score 0 if they have SpecialName or RTSpecialName, and 1
                // otherwise.
                if ( (methodDef.Attributes & ( MethodAttributes.RTSpecialName | MethodAttributes.SpecialName ) ) != 0 )
                {
                    LicensingTrace.LinesOfCode?.WriteLine( "Method {0} of type {1} does not have a body (is abstract)",  methodDef.Name,  methodDef.DeclaringType.Name );
                }
                else
                {
                    LicensingTrace.LinesOfCode?.WriteLine( "Method {0} of type {1} does not have a body",  methodDef.Name,  methodDef.DeclaringType.Name );
                    linesOfCode = 1;
                }
            }

            return linesOfCode;
        }

        /// <summary>
        /// Always returns 2. Only the first call for a given method adds an explanatory annotation
        /// to the module's aspect symbol data.
        /// </summary>
        public int GetImplicitSavings( MethodDefDeclaration method )
        {
            if ( !this.methodsImplicitlyCounted.Contains( method ) )
            {
                this.methodsImplicitlyCounted.Add( method );
                var aspectModule = SymAspectModule.GetInstance( this.Project.Module, true );
                aspectModule.Annotations.Add( new SymAnnotation( method, null, @"2", string.Format( CultureInfo.InvariantCulture, @"PostSharp estimates that 2 lines of code are saved every time this advice is applied. Use the [LinesOfCodeAvoided] attribute on the aspect or specify the LinesOfCodeAvoided property on the advice attribute to override this value." ) ) );
            }

            return 2;
        }

        /// <summary>
        /// Requires Execute to have filled linesOfCodePerType.
        /// </summary>
        public int GetLinesOfCodeOfType( TypeDefDeclaration typeDefDeclaration )
        {
            var linesOfCode = linesOfCodePerType![typeDefDeclaration];
            if ( linesOfCode == 0 )
                return 0;
            else
                return linesOfCode;

        }

    }
}
