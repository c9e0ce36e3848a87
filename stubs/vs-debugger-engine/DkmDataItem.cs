// Stands in for Microsoft.VisualStudio.Debugger.DkmDataItem and DkmDataContainer of the IDE debugger's engine API
// (Concord), which NuGet does not serve: the objects the extension attaches to engine objects, one per type, and the
// engine objects that hold them. Only what the code uses.
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Debugger
{
    public abstract partial class DkmDataItem
    {
        protected virtual void OnClose()
        {
        }

        internal void Close() => this.OnClose();
    }

    public enum DkmDataCreationDisposition
    {
        CreateNew,
        CreateAlways
    }

    public partial class DkmDataContainer
    {
        private readonly Dictionary<Type, DkmDataItem> dataItems = new Dictionary<Type, DkmDataItem>();

        public T GetDataItem<T>() where T : DkmDataItem
        {
            lock ( this.dataItems )
            {
                return this.dataItems.TryGetValue( typeof(T), out var item ) ? (T) item : null;
            }
        }

        /// <summary>
        /// Attaches an item; <see cref="DkmDataCreationDisposition.CreateNew"/> fails when one of its type is attached.
        /// </summary>
        public void SetDataItem<T>( DkmDataCreationDisposition creationDisposition, T item ) where T : DkmDataItem
        {
            lock ( this.dataItems )
            {
                if ( this.dataItems.TryGetValue( typeof(T), out var existing ) )
                {
                    if ( creationDisposition == DkmDataCreationDisposition.CreateNew )
                    {
                        throw new DkmException( DkmExceptionCode.E_XAPI_DATA_ITEM_ALREADY_EXISTS );
                    }

                    existing.Close();
                }

                this.dataItems[typeof(T)] = item;
            }
        }
    }
}
