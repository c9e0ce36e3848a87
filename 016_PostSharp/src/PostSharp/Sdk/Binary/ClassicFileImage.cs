/*
 * Loads a whole file into a managed byte array and pins it, so BaseAddress stays valid for
 * unmanaged reads until Dispose frees the pin.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace PostSharp.Sdk.Binary
{
    [Obfuscation( Exclude = true )]
    class ClassicFileImage : FileImage
    {
        GCHandle handle;
        byte[] buffer;

        public ClassicFileImage( string fileName )
        {
            this.buffer = File.ReadAllBytes( fileName );
            this.handle = GCHandle.Alloc(this.Buffer, GCHandleType.Pinned);
            this.BaseAddress = this.handle.AddrOfPinnedObject();
        }

        public byte[] Buffer
        {
            get { return this.buffer; }    
        }
        
        public override void Dispose()
        {

            // unmanaged cpde
            if (this.Buffer != null)
            {
                this.handle.Free();
                // Clearing the buffer makes a repeated Dispose, including the finalizer's, skip
                // freeing the handle again; BaseAddress is not cleared and must not be used
                // afterwards.
                this.buffer = null;
            }
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Finalizer.
        /// </summary>
        ~ClassicFileImage()
        {
            this.Dispose();
        }

    }
}
