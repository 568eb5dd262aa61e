namespace StubServer;

// SKELETON: the account/update helper writes the website's routes here.
public static class Website
{
    public static bool Handle(System.Net.HttpListenerContext context, IReadOnlyDictionary<string, string> options) => false;
}
