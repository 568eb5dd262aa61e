namespace StubServer;

// SKELETON: the AI helper writes the AI routes here.
public static class Ai
{
    public static bool Handle(System.Net.HttpListenerContext context, IReadOnlyDictionary<string, string> options) => false;
}
