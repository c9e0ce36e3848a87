// The build-time aspect that signs the folder given by the project property SignedDirectory, applied to the checker.
[assembly: PostSharp.IntegrityChecker.InjectSignatureAspect]
