// The step-over behaviour an aspect method declares is the runtime library's enum.
global using PostSharp.Aspects.Internals;
