/*
 * Declares that an object provides a named role, which AspectRoleDependencyCondition looks for
 * among the right object's dependencies.
 */
namespace PostSharp.Sdk.AspectInfrastructure.Dependencies
{
    public class ProvideAspectRoleDependency : AspectDependency
    {
        private string role;

        #region Constructors
        public ProvideAspectRoleDependency( string role )
        {
            this.Role = role;
        }

        public string Role
        {
            get { return this.role; }
            private set { this.role = value; }
        }

        /// <summary>
        /// Renders as "Provide Role=name" when dependencies are listed.
        /// </summary>
        public override string ToString()
        {
            return string.Format( "Provide Role={0}", this.Role);
        }
        #endregion
    }
}
