/*
 * Presents an index model to a grid as display text and a count.
 */
using PostSharp.Frigate.FileFormat.Model;

namespace PostSharp.Frigate.Viewer.Indexes
{
    public class IndexViewModel
    {
        /// <summary>
        /// The list view reads this back to navigate to the index.
        /// </summary>
        public IndexModel IndexModel { get; }


        public IndexViewModel( IndexModel indexModel )
        {
            this.IndexModel = indexModel;
        }

        public string Name => this.IndexModel.Name.ToString();

        public int Count => IndexModel.Count;
    }
}
