// Namespaces that 100's binding and platform files import and in which no type of this build stands: declared empty so
// that the imports resolve.
namespace PostSharp.Sdk.CodeModel.MetadataImplementation { }
