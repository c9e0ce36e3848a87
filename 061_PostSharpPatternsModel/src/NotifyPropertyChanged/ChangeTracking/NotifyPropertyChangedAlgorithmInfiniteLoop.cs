using System;

namespace PostSharp.Patterns.Model.NotifyPropertyChanged.ChangeTracking
{
  /// <summary>
  /// Exception raised by the change-tracking algorithm, usually when user code does something wrong.
  /// </summary>
  public class NotifyPropertyChangedAlgorithmInfiniteLoop : Exception
  {
    /// <summary>
    /// Initializes a new <see cref="NotifyPropertyChangedAlgorithmInfiniteLoop"/>.
    /// </summary>
    public NotifyPropertyChangedAlgorithmInfiniteLoop()
    {
    }

    /// <summary>
    /// Initializes a new <see cref="NotifyPropertyChangedAlgorithmInfiniteLoop"/> with a 
    /// specified message.
    /// </summary>
    /// <param name="message">Exception message.</param>
    public NotifyPropertyChangedAlgorithmInfiniteLoop( string message) : base(message)
    {
    }
    
    /// <summary>
    /// Initializes a new <see cref="NotifyPropertyChangedAlgorithmInfiniteLoop"/> with a 
    /// specified message and a specified inner exception.
    /// </summary>
    /// <param name="message">Exception message.</param>
    /// <param name="innerException">Inner exception.</param>
    public NotifyPropertyChangedAlgorithmInfiniteLoop(string message, Exception innerException) : base( message, innerException )
    {
    }
  }
}
