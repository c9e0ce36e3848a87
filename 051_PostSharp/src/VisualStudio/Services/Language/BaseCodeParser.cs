namespace PostSharp.VisualStudio.Services.Language
{
  internal abstract class BaseCodeParser
  {
    #region Methods

    public abstract TextToken GetLastKeyword(string header, int line, int column);

      /// <summary>
      ///     Gets the token that represents the method name from a method header declaration.
      /// </summary>
      /// <param name="header">The declaration string of the specified method.</param>
      /// <param name="line">
      ///     The first line of the method definition
      ///     in the input <paramref name="header" />.</param>
      /// <param name="column">
      ///     Column of the first character of the
      ///     method definition.</param>
      /// <returns>The text token that represents the method name.</returns>
    public abstract TextToken GetMethodName( string header, int line, int column );

    public abstract TextToken GetPropertyName(string header, int line, int column);

    /// <summary>
    ///     Gets the token that represents the <b>operator</b> keyword in an operator declaration.
    /// </summary>
    /// <param name="header">The declaration string of the specified method.</param>
    /// <param name="line">
    ///     The first line of the method definition
    ///     in the input <paramref name="header" />.</param>
    /// <param name="column">
    ///     Column of the first character of the
    ///     method definition.</param>
    /// <returns>The text token that represents the <b>operator</b> keyword.</returns>
    public abstract TextToken GetOperatorKeyword( string header, int line, int column );

    #endregion
  }
}
