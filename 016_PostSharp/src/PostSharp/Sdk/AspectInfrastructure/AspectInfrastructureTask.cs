using System;
using System.Reflection;
using PostSharp.Extensibility;
using PostSharp.Sdk.CodeWeaver;
using PostSharp.Sdk.CodeModel;
using PostSharp.Sdk.Extensibility;
using PostSharp.Sdk.Extensibility.Tasks;
using PostSharp.Sdk.Utilities;
using PostSharp.Sdk.WeavingSymbols;
using TypeAttributes = System.Reflection.TypeAttributes;

namespace PostSharp.Sdk.AspectInfrastructure
{
   /// <summary>
   /// The main tasks of the aspect engine. This task is automatically executed by PostSharp. 
   /// </summary>
   public sealed class AspectInfrastructureTask : Task
   {
     private static readonly TagId RevisedImplementationTag = TagId.Register( "FD22F69E-FB5E-4580-8C09-3731B21FD1C8" );
     private readonly TagCollection scratchPad = new TagCollection();

     private Weaver codeWeaver;
     private TypeDefDeclaration implementationTypeDef;
     private ITypeInitializationService typeInitializationService;
     private TransformationInstanceCollection transformationInstances;
     private WeavingHelper weavingHelper;
     private string frameworkVariant;
     private SymAspectModule symAspectModule;

     /// <summary>
     /// Gets the collection of <see cref="AspectTransformationInstance"/>
     /// from the current module. 
     /// </summary>
     public TransformationInstanceCollection TransformationInstances
     {
       get { return this.transformationInstances; }
       private set { this.transformationInstances = value; }

     }

     protected override void Initialize()
     {
       base.Initialize();

       transformationInstances = new TransformationInstanceCollection(Project.Module);

       this.typeInitializationService = Project.GetService<ITypeInitializationService>(true);
       this.codeWeaver = new Weaver(Project);

       this.weavingHelper = new WeavingHelper(Project.Module);

       this.FrameworkVariant = this.Project.Module.GetFrameworkVariant();

     }

     
     /// <summary>
     /// Returns the implementation type definition, i.e. a specific <see cref="TypeDefDeclaration"/>
     /// where .NET framework signatures are copied in order to be accessible to <b>PostSharp</b>.
     /// </summary>
     public TypeDefDeclaration GetImplementationDetailsType()
     {
         if (implementationTypeDef == null)
         {
             implementationTypeDef = new TypeDefDeclaration();

             implementationTypeDef.Name =
                 ImplementationNameGenerator.GetImplementationTypeName( this.Project.Module, "Aspects" );

             implementationTypeDef.Attributes = TypeAttributes.BeforeFieldInit;
             Project.Module.Types.Add(implementationTypeDef);
         }

         return implementationTypeDef;

     }


     /// <summary>
     /// Gets a reference to the current <see cref="Weaver"/>.
     /// </summary>
     [Obsolete]
     public Weaver CodeWeaver
     {
       get { return this.codeWeaver; }
     }

     internal Weaver GetWeaver()
     {
       return this.codeWeaver;
     }

     internal TagCollection GetTags()
     {
       return this.scratchPad;
     }


    /// <summary>
    /// Gets a reference to the weaving helper, which allows the generation and insertion
    /// of code in an already compiled assembly.
    /// </summary>
     [ Obsolete ]
     public WeavingHelper WeavingHelper
     {
       get { return this.weavingHelper; }
     }

     internal WeavingHelper GetWeavingHelper()
     {
       return this.weavingHelper;
     }


     public TypeInitializationManager TypeInitializationManager
     {
       get { return this.typeInitializationService.TypeInitializationManager; }
     }


     [ Obsolete ]
     public string FrameworkVariant
     {
       get { return frameworkVariant; }
       private set { this.frameworkVariant = value; }
     }

     public SymAspectModule SymAspectModule
     {
       get { return this.symAspectModule; }
       private set { this.symAspectModule = value; }
     }


     public override bool Execute()
     {
       ModuleDeclaration module = this.Project.Module;
       this.SymAspectModule = SymAspectModule.GetInstance( module, true );

       // Transform declarations.
       if (!this.TransformationInstances.ExecuteForEach(
           delegate( IMetadataDeclaration declaration )
             {
               return TransformDeclaration(
                 declaration,
                 new PipelineTransversalState(),
                 MethodSemantics.None );
             }
           )
           )
       {
           return false;
       }

       // Update the error count.
       if ( Messenger.Current.ErrorCount > 0 )
         return false;


       // Call the code weaver to apply modifications.
       this.codeWeaver.Weave();

       // Update the error count.
       if ( Messenger.Current.ErrorCount > 0 )
         return false;

       // We are done.
       return true;

     }

      internal static void ApplyEventTransformation(EventDeclaration declaration, MethodDefDeclaration originalMethod)
      {
          EventTransformation.AssociateFireMethod(declaration, originalMethod);
      }

      internal bool TransformDeclaration(
       IMetadataDeclaration declaration,
       PipelineTransversalState state,
       MethodSemantics semantics)
      {
          return TransformDeclaration((MetadataDeclaration) declaration, state, semantics, false);
      }

      internal bool TransformDeclaration(
     MetadataDeclaration declaration,
     PipelineTransversalState state,
     MethodSemantics semantics,
       bool combine
       )
      {
       TokenType tokenType = declaration.GetTokenType();

       // Get all dependency transformation instances that concern the current node.
       IDependencyTransformationInstance[] declarationInstances =
         this.TransformationInstances.GetInstances( declaration );

       if (declarationInstances == null || declarationInstances.Length == 0)
           return true;

      int nullInstances = 0;
         foreach (IDependencyTransformationInstance instance in declarationInstances)
         {
           if (instance is NullTransformationInstance && instance.Dependencies == null)
             nullInstances++;
         }
         
         if (nullInstances > 0)
         {
           IDependencyTransformationInstance[] newArray = 
               new IDependencyTransformationInstance[declarationInstances.Length - nullInstances];
           if ( newArray.Length > 0 )
           {
               int m = 0;
               foreach (IDependencyTransformationInstance item in declarationInstances)
               {
                   if (!(item is NullTransformationInstance) || item.Dependencies != null)
                   {
                       newArray[m] = item;
                       m++;
                   }
               }
           }

           declarationInstances = newArray;
         }

        // Reorder aspects taking into account aspect dependencies.
        if ( declarationInstances.Length > 0 && 
             !AspectDependencyResolver.OrderDependencies<IDependencyTransformationInstance>(
             declaration,
             true,
             ref declarationInstances) )
         return false;

       if (combine)
           Array.Reverse(declarationInstances);

       // We create a specialized transformation for each token type.
       DependencyTransformationBase weaver;
       switch ( tokenType )
       {
         case TokenType.MethodDef:
           weaver = MethodTransformationFactory.Create( this, declaration,
                                                        declarationInstances, semantics );
           break;

         case TokenType.Property:
           weaver = new PropertyAccessorRemover( this );
           break;

         case TokenType.FieldDef:
           weaver = new FieldTransformation( this );
           break;

         case TokenType.Event:
           weaver = new EventTransformation( this );
           break;
         default:
           weaver = new GenericDependencyTransformation( this );
           break;
       }

       // We weave the element.
       weaver.ApplyDeclarationTransformations( declaration,
                                               declarationInstances,
                                               state,
                                               semantics );
       return true;
     }

      /// <summary>
     /// Sets the declaration that replaces a given declaration.
     /// </summary>
     /// <param name="originalDeclaration">Original declaration.</param>
     /// <param name="revisedDeclaration">Revized declaration (can be null).</param>
     internal static void SetRedirectedDeclaration(
         MetadataDeclaration originalDeclaration,
         MetadataDeclaration revisedDeclaration)
     {
         originalDeclaration.SetTag(RevisedImplementationTag, revisedDeclaration);
     }


     /// <summary>
     /// Gets an instance of the current <see cref="AspectInfrastructureTask"/> executed by a
     /// given <see cref="Project"/>.
     /// </summary>
     /// <param name="project"><see cref="Project"/> in which the task is running.</param>
     /// <returns>Instance of the current <see cref="AspectInfrastructureTask"/>.</returns>
     public static AspectInfrastructureTask GetTask(Project project)
     {
       return (AspectInfrastructureTask) project.Tasks[ "AspectInfrastructure" ];
     }


     /// <summary>
     /// Determines if a declaration has been duplicated, and returns the new declaration.
     /// </summary>
     /// <param name="originalDeclaration">Original declaration</param>
     /// <param name="recursive">True to determine the duplicated declaration recursively.</param>
     /// <returns>Duplicated declaration, or the original declaration if there is no duplicated declaration.</returns>
     public static IMetadataDeclaration GetRedirectedDeclaration(
         IMetadataDeclaration originalDeclaration,
         bool recursive)
     {
         IMetadataDeclaration newDeclaration =
             (IMetadataDeclaration)originalDeclaration.GetTag(RevisedImplementationTag);

       if (newDeclaration == null)
           return originalDeclaration;

       if (recursive)
           return GetRedirectedDeclaration(newDeclaration, true);

       return newDeclaration;
     }
   }
}
