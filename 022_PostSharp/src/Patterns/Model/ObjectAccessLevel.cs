namespace PostSharp.Patterns.Model
{
    public enum ObjectAccessLevel
    {
        None,

        /// <summary>
        /// A pseudo-level understood by <see cref="ConcurrentAccessAspect"/>, indicating
        /// that the aspect should query the object's concurrency controller to determine
        /// the strength of access needed.
        /// </summary>
        Unknown = 1,

        /// <summary>
        /// Shared read level.
        /// </summary>
        Read = 2,

        /// <summary>
        /// Exclusive write level.
        /// </summary>
        Write = 3,

        /// <summary>
        /// Exclusive read level.
        /// </summary>
        UpgradeableRead = 4,

        /// <summary>
        /// No locking.
        /// </summary>
        Unchecked = 5,

        /// <summary>
        /// Special value of the distributed model indicating that the semantic depends on the threading model of the instance.
        /// </summary>
        Yield = 6,

        /// <summary>
        /// Meta value inherited from the parent instance.
        /// </summary>
        Inherit = 7,

        /// <summary>
        /// The level is given by the method itself (a property getter reads, a setter writes).
        /// </summary>
        Implicit = 8,

        /// <summary>
        /// The level of an asynchronous method that is not an entry point.
        /// </summary>
        AsyncImplicit = 9,

        /// <summary>
        /// The method does not need access to the object.
        /// </summary>
        NotApplicable = 10,

        /// <summary>
        /// The method must not access the object.
        /// </summary>
        NoAccess = 11,

        // Names of the same levels in later versions.
        Reader = Read,
        Writer = Write,
        UpgradeableReader = UpgradeableRead,
        UpgradableReader = UpgradeableRead,
        Yielder = Yield,
        Observer = Yield,
        Inherited = Inherit
    }
}
