/*
 * Makes a dynamically advisable dictionary, collection or hash set freezable. Once frozen, it
 * reports itself as read-only, synchronized and sharable. Freezing and every
 * IConcurrencyController access call are forwarded to a ReadOnlyImpl built for the parent
 * collection, so the frozen state lives only there. The nested factory creates one advice per
 * collection kind, and each child the base advice hands to Advise is passed on to
 * FreezableServices.
 */
using PostSharp.Patterns.Collections.Advices;
using PostSharp.Patterns.DynamicAdvising;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading.Models;

namespace PostSharp.Patterns.Threading
{
  internal sealed class FreezableAdvice<T> : ThreadAwareAdvice<T>, IFreezable, IThreadAware, IConcurrencyController
  {
    /// <summary>
    /// The frozen state lives here: IsFrozen reads its IsReadOnly, and Freeze, AcquireAccess,
    /// CheckAccess and RequireAccess all forward to it.
    /// </summary>
    private ReadOnlyImpl impl;

    private FreezableAdvice(IQueryInterface parent)
      : base(parent)
    {
      this.impl = new ReadOnlyImpl(parent);
    }

    /// <summary>
    /// Every Create ignores its payload and makes the advised collection the parent of a new
    /// advice.
    /// </summary>
    internal sealed class Factory : IDictionaryDynamicAdviceFactory<object>,
      ICollectionDynamicAdviceFactory<object>,
      IHashSetDynamicAdviceFactory<object>
    {
      IDynamicAdvice IDictionaryDynamicAdviceFactory<object>.Create(IDynamicallyAdvisableDictionary collection, object payload)
      {
        return new FreezableAdvice<T>(collection);
      }

      IDynamicAdvice ICollectionDynamicAdviceFactory<object>.Create(IDynamicallyAdvisableCollection collection, object payload)
      {
        return new FreezableAdvice<T>(collection);
      }

      IDynamicAdvice IHashSetDynamicAdviceFactory<object>.Create(IDynamicallyAdvisableHashSet collection, object payload)
      {
        return new FreezableAdvice<T>(collection);
      }
    }

    #region IConcurrencyController

    /// <summary>
    /// This reads false until Freeze is called on the advice and true afterwards; IsReadOnly and
    /// IsSynchronized follow the same flag.
    /// </summary>
    bool IConcurrencyController.IsSharable
    {
      get
      {
        return this.IsFrozen;
      }
    }

    bool IConcurrencyController.IsReadOnly
    {
      get
      {
        return this.IsFrozen;
      }
    }

    public override bool IsReadOnly(AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices)
    {
      return this.IsFrozen;
    }

    public override bool IsSynchronized(AdviceEnumerator<ICollectionDynamicAdviceBase> nextAdvices)
    {
      return this.IsFrozen;
    }

    #endregion

    #region IThreadAware

    IConcurrencyController IThreadAware.ConcurrencyController
    {
      get
      {
        return this;
      }
    }

    // The advice is the collection's controller, whatever the collection's parent.
    void IThreadAware.OnParentControllerChanged( IConcurrencyController parentController )
    {
    }

    /// <summary>
    /// The incoming token is ignored and overwritten with the token from the shared ReadOnlyImpl.
    /// </summary>
    void IConcurrencyController.AcquireAccess( ObjectAccessLevel objectAccessLevel,
      ref ConcurrentAccessToken concurrencyAccessToken )
    {
      concurrencyAccessToken = impl.AcquireAccess( objectAccessLevel );
    }

    ConcurrentAccessAwaiter IConcurrencyController.AcquireAccessAsync( ObjectAccessLevel objectAccessLevel )
    {
      return impl.AcquireAccessAsync( objectAccessLevel );
    }

    bool IConcurrencyController.CheckAccess( ObjectAccessLevel objectAccessLevel )
    {
      return impl.CheckAccess( objectAccessLevel );
    }

    void IConcurrencyController.RequireAccess( ObjectAccessLevel objectAccessLevel )
    {
      impl.RequireAccess( objectAccessLevel );
    }

    ThreadingModel IConcurrencyController.ThreadingModel
    {
      get
      {
        return ThreadingModels.Freezable;
      }
    }

    #endregion

    #region IFreezable

    public bool IsFrozen
    {
      get
      {
        return this.impl.IsReadOnly;
      }
    }

    void IFreezable.Freeze()
    {
      this.impl.Freeze();
    }

    #endregion

    public override int Order
    {
      get { return 30; }
    }

    /// <summary>
    /// Only an IFreezable request is answered by this advice itself; any other interface type is
    /// resolved by the base advice.
    /// </summary>
    public override TypeInterface QueryInterface<TypeInterface>()
    {
      if ( typeof(TypeInterface) == typeof(IFreezable) )
      {
        return (TypeInterface) (object) this;
      }
      else
      {
        return base.QueryInterface<TypeInterface>();
      }
    }

    /// <summary>
    /// The child is not frozen or checked here; it is handed to FreezableServices.Advice.
    /// </summary>
    protected override void Advise(T child)
    {
      FreezableServices.Advice(child);
    }
  }
}
