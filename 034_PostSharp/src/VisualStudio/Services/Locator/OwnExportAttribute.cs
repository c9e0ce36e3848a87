/*
 * Build-time aspect that checks a class can be exported as a service, then records it in
 * OwnServiceRepository.BuildTimeInstance under each contract type. CompileTimeValidate reports
 * MY006 errors, and for an attribute built without arguments it fills ContractTypes with the class
 * itself. ProvideAspects reads ContractTypes, so with the parameterless constructor it needs
 * validation to have run first. It adds no aspects, and registration is its only effect.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using PostSharp.Patterns.Threading;

namespace PostSharp.VisualStudio.Services.Locator
{
  [AttributeUsage( AttributeTargets.Class )]
  public class OwnExportAttribute : TypeLevelAspect, IAspectProvider, IService
  {
    public OwnExportAttribute( params Type[] contractTypes )
    {
      this.ContractTypes = contractTypes;
    }

    public OwnExportAttribute()
    {
    }

    public override bool CompileTimeValidate( Type type )
    {
      bool success = true;

      // Calling the params constructor with no arguments gives an empty array rather than null, so
      // the class is then registered under no contract.
      if ( this.ContractTypes == null )
        this.ContractTypes = new[] {type};

      foreach ( var contractType in this.ContractTypes )
      {
        // Only an async-initialized implementation behind a plain contract is flagged; a plain
        // implementation behind an async-initialized contract passes.
        if ( ( !typeof(IAsyncInitializedService).IsAssignableFrom( contractType ) ) &&
             ( typeof(IAsyncInitializedService).IsAssignableFrom( type ) ) )
        {
          Message.Write(
            contractType, SeverityType.Error, "MY006",
            "{0} must derive from IAsyncInitializedService because the implementation {1} does.", contractType, type );
          success = false;
        }
      }

      if ( !typeof(IThreadAffineService).IsAssignableFrom( type ) )
      {
        var aspectRepository =
          PostSharpEnvironment.CurrentProject.GetService<IAspectRepositoryService>( false );
        // The check waits until discovery completes, so HasAspect sees the ThreadAffine aspects
        // found across the project.
        aspectRepository.AspectDiscoveryCompleted += ( sender, args ) =>
        {
          if ( aspectRepository.HasAspect( type, typeof(ThreadAffineAttribute ) ) )
          {
            Message.Write( type, SeverityType.Error, "MY006", "{0} must implement IThreadAffine.", type, type );
          }
        };
      }

      if (
        !type.GetConstructors( BindingFlags.Public | BindingFlags.Instance )
          .Any( constructor => constructor.GetParameters().Length == 0 && constructor.IsPublic ) )
      {
        Message.Write(
          type, SeverityType.Error, "MY006", "{0} must have a public default constructor.", type );
        success = false;
      }


      return success;
    }

    public Type[] ContractTypes { get; private set; }

    IEnumerable<AspectInstance> IAspectProvider.ProvideAspects( object targetElement )
    {
      var targetType = (Type) targetElement;

      foreach ( var contractType in this.ContractTypes )
      {
        // A null contract entry falls back to registering the class under itself.
        OwnServiceRepository.BuildTimeInstance.RegisterService( contractType ?? targetType, targetType );
      }

      yield break;
    }
  }
}
