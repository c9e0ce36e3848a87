using PostSharp.Sdk.CodeModel;


namespace PostSharp.Sdk.Extensibility.Tasks
{
    /// <summary>
    /// Task that deletes the declarations that have been marked for removal.
    /// </summary>
    public sealed class RemoveTask : Task
    {
        private static readonly TagId TagRemove = TagId.Register("{A21E5845-021A-4ecf-A727-F8F1B358EB77}");
        private static readonly object TagValueTrue = new object();

        private readonly Collections.Set<IRemovable> declarationsToRemove = new Collections.Set<IRemovable>();

        /// <summary>
        /// Gets the <see cref="RemoveTask"/> associated with a given <see cref="Project"/>.
        /// </summary>
        /// <param name="project">Project.</param>
        /// <returns>The <see cref="RemoveTask"/> associated with <paramref name="project"/>.</returns>
        public static RemoveTask GetTask( Project project )
        {
            return project.GetTask<RemoveTask>( true );
        }


        /// <summary>
        /// Marks a declaration for removal.
        /// </summary>
        /// <param name="declaration">Declaration.</param>
        public void MarkForRemoval( IRemovable declaration )
        {
            this.declarationsToRemove.Add( declaration );
            declaration.SetTag( TagRemove, TagValueTrue );
        }


        /// <summary>
        /// Determines if a declaration is marked for removal.
        /// </summary>
        /// <param name="declaration">Declaration.</param>
        /// <returns><c>true</c> if <paramref name="declaration"/> is marked for removal, otherwise <c>false</c>.</returns>
        public static bool IsMarkedForRemoval( IRemovable declaration )
        {
            return declaration.GetTag<object>( TagRemove ) != null;
        }


        /// <summary>
        /// Executes the current stage of processing.
        /// </summary>
        /// <returns>true in case of success, false in case of failure.</returns>
        public override bool Execute()
        {
            foreach ( IRemovable declarationToRemove in this.declarationsToRemove )
            {
                declarationToRemove.Remove();
            }

            return true;
        }
    }
}
