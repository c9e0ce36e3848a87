/*
 * Base for assistant entries carrying an id, a title and an optional description, all set once by
 * the constructor and kept behind private setters.
 */
using System.Runtime.InteropServices;
using PostSharp.Patterns.Model;
using PostSharp.Patterns.Threading;


namespace PostSharp.VisualStudio.Services.Assistant
{
    [Immutable]
    public abstract class AssistantItem
    {
        public string Id { get; private set; }

        public string Title { get; private set; }

        public string Description { get; private set; }

        /// <summary>
        /// Because of [Optional], callers may leave out description, and it is then null.
        /// </summary>
        protected AssistantItem(string id, string title, [Optional] string description)
        {
            this.Title = title;
            this.Id = id;
            this.Description = description;
        }
    }
}
