/// <summary>
/// Shared functions the gameplay tools register with the LLM (GameTools imports it statically);
/// the tools themselves live on GameTools.
/// </summary>
public static class GameFunctionsLib
{
}
