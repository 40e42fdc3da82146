namespace UpdateClient
{
  /// <summary>
  /// Verificação do proxy: só os argumentos dos eventos, lidos pelos tratadores da UpdateMachine.
  /// </summary>
  public class ProxyVerifier
  {
    public class ProxyConfigArgs : EventArgs
    {
      public string ErrorMessage { get; set; }
    }
  }
}
