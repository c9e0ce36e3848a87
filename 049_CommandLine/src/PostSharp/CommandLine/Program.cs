/*
 * Entry point that passes the raw arguments to ConsoleProgram and returns its execution result,
 * cast to int, as the exit code.
 */
namespace PostSharp.CommandLine
{
  using PostSharp.Hosting;
  using System;

  public static class Program
  {
    /// <summary>
    /// Tells the runtime loader to optimize for a single application domain.
    /// </summary>
    [LoaderOptimization(LoaderOptimization.SingleDomain)]
    public static int Main( string[] args )
    {
      ConsoleProgram program = new ConsoleProgram(args);
      return (int)program.Execute();
    }
  }
}
